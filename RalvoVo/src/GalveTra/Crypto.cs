using System;
using System.Security.Cryptography;
using System.Text;

namespace GalveTra
{
    /// <summary>
    /// AES for the remembered logins in the settings: the key is derived from a passphrase, the
    /// result is Base64 of the random IV followed by the cipher text.
    /// </summary>
    public static class Crypto
    {
        /// <summary>The one passphrase the settings are encrypted and decrypted with.</summary>
        public const string Passphrase = "AlnoTro settings passphrase";

        private static readonly byte[] salt = Encoding.ASCII.GetBytes("AlnoTro.Crypto.Salt");

        private static Aes CreateAes(string sharedSecret)
        {
            Aes aes = Aes.Create();
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(sharedSecret, salt, 10000, HashAlgorithmName.SHA256, 32);
            return aes;
        }

        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            using (Aes aes = CreateAes(sharedSecret))
            {
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(plainText ?? "");
                byte[] cipher = aes.EncryptCbc(plain, aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = CreateAes(sharedSecret))
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                return Encoding.UTF8.GetString(aes.DecryptCbc(new ReadOnlySpan<byte>(data, iv.Length, data.Length - iv.Length), iv));
            }
        }
    }
}
