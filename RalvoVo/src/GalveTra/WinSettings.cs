/*
 * Copies values from AppSettings into the application's user settings and the current user's
 * registry, then writes the settings out. SaveSettings works in three stages, each in its own try
 * block: registry writes of the database location, the DG login, and the A, F, G, M and T logins.
 * An exception stops only the rest of its own stage, and the later stages still run. For each
 * account, if its remember flag is set, the username and password are stored as
 * Crypto.EncryptStringAES output under Crypto.Passphrase; if not, they are stored as empty
 * strings.
 */
using RalvoVo;
using Microsoft.Win32;
using System;
using System.IO;

using Newtonsoft.Json;

namespace GalveTra
{
    class WinSettings
    {

        public static void SaveSettings()
        {
            // These settings are assigned outside any try block, so they are kept even when the
            // registry writes below fail.
            Properties.Settings.Default.DBFolderPath = AppSettings.DBFolder;
            Properties.Settings.Default.DBName = AppSettings.DBName;

            try
            {
                RegistryKey reg;
                reg = Registry.CurrentUser;
                // The true argument opens Software writable, which the CreateSubKey and SetValue
                // calls need. If this returns null, the next call throws and the catch skips every
                // remaining registry write.
                reg = reg.OpenSubKey("Software", true);

                // CreateSubKey opens the key if it already exists and creates it otherwise, so
                // repeated saves overwrite the same values.
                RegistryKey alnotro = reg.CreateSubKey("AlnoTro");
                alnotro.SetValue("SaveFolder", AppSettings.DBFolder);
                alnotro.SetValue("DBName", AppSettings.DBName);

                // Each CreateSubKey returns the child key, and tamg is reassigned to it, building
                // Software\VB and VBA Program Settings\AlnoTro\Config one level at a time.
                RegistryKey tamg = reg.CreateSubKey("VB and VBA Program Settings");
                tamg = tamg.CreateSubKey("AlnoTro");
                tamg = tamg.CreateSubKey("Config");
                // For example, a folder of C:\Data and a name of app.db are stored as
                // C:\Data\app.db.
                tamg.SetValue("dblocation", Path.Combine(AppSettings.DBFolder, AppSettings.DBName));
            }
            catch(Exception ex)
            {
            }

            try
            {
                Properties.Settings.Default.DGRemember = AppSettings.RememberMe;
                // When remembering is off, the stored values are blanked, so credentials from an
                // earlier save are overwritten.
                if(AppSettings.RememberMe)
                {
                    Properties.Settings.Default.DGUsername = Crypto.EncryptStringAES(AppSettings.DGUser, Crypto.Passphrase);
                    Properties.Settings.Default.DGPassword = Crypto.EncryptStringAES(AppSettings.DGPass, Crypto.Passphrase);
                }
                else
                {
                    Properties.Settings.Default.DGUsername = "";
                    Properties.Settings.Default.DGPassword = "";
                }
            }
            catch (Exception ex)
            {
            }

            // One try block covers five accounts, so an exception on one account skips the
            // accounts after it.
            try
            {
                Properties.Settings.Default.ARemember = AppSettings.ARememberMe;
                if (AppSettings.ARememberMe)
                {
                    Properties.Settings.Default.AUsername = Crypto.EncryptStringAES(AppSettings.AUsername, Crypto.Passphrase);
                    Properties.Settings.Default.APassword = Crypto.EncryptStringAES(AppSettings.APassword, Crypto.Passphrase);
                }
                else
                {
                    Properties.Settings.Default.AUsername = "";
                    Properties.Settings.Default.APassword = "";
                }

                Properties.Settings.Default.FRemember = AppSettings.FRememberMe;
                if (AppSettings.FRememberMe)
                {
                    Properties.Settings.Default.FUsername = Crypto.EncryptStringAES(AppSettings.FUsername, Crypto.Passphrase);
                    Properties.Settings.Default.FPassword = Crypto.EncryptStringAES(AppSettings.FPassword, Crypto.Passphrase);
                }
                else
                {
                    Properties.Settings.Default.FUsername = "";
                    Properties.Settings.Default.FPassword = "";
                }

                Properties.Settings.Default.GRemember = AppSettings.GRememberMe;
                if (AppSettings.GRememberMe)
                {
                    Properties.Settings.Default.GUsername = Crypto.EncryptStringAES(AppSettings.GUsername, Crypto.Passphrase);
                    Properties.Settings.Default.GPassword = Crypto.EncryptStringAES(AppSettings.GPassword, Crypto.Passphrase);
                    // GKit is written only in this branch.
                    Properties.Settings.Default.GKit = AppSettings.GKit;
                }
                else
                {
                    Properties.Settings.Default.GUsername = "";
                    Properties.Settings.Default.GPassword = "";
                }

                Properties.Settings.Default.MRemember = AppSettings.MRememberMe;
                if (AppSettings.MRememberMe)
                {
                    Properties.Settings.Default.MUsername = Crypto.EncryptStringAES(AppSettings.MUsername, Crypto.Passphrase);
                    Properties.Settings.Default.MPassword = Crypto.EncryptStringAES(AppSettings.MPassword, Crypto.Passphrase);
                }
                else
                {
                    Properties.Settings.Default.MUsername = "";
                    Properties.Settings.Default.MPassword = "";
                }

                Properties.Settings.Default.TRemember = AppSettings.TRememberMe;
                if (AppSettings.TRememberMe)
                {
                    Properties.Settings.Default.TUsername = Crypto.EncryptStringAES(AppSettings.TUsername, Crypto.Passphrase);
                    Properties.Settings.Default.TPassword = Crypto.EncryptStringAES(AppSettings.TPassword, Crypto.Passphrase);
                }
                else
                {
                    Properties.Settings.Default.TUsername = "";
                    Properties.Settings.Default.TPassword = "";
                }
            }
            catch (Exception ex)
            {
            }

            // This step has no try block, so a serialization exception reaches the caller and the
            // Save call below is not reached.
            Properties.Settings.Default.Credentails = JsonConvert.SerializeObject(AppSettings.Credentials);

            // Every assignment above stays in memory until this call persists it.
            Properties.Settings.Default.Save();
        }
    }
}
