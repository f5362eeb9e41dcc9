using System.Security.Cryptography;

namespace DatabaseCore
{
    /// <summary>
    /// Links a match ID to its kit, kept in encrypted form.
    /// </summary>
    public class CMA_KitMap
    {
        public string MatchID { get; set; }          // GeneGedcom Match ID
        public string EncryptedKit { get; set; }     // Encrypted Kit
    }
}
