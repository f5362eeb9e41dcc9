/*
 * Keeps the user's settings as one JSON object in a file under local application data. The first
 * read of Default builds the instance and loads the file into it. Later reads return that same
 * instance, and nothing reaches the file until Save writes every property back.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace GalveTra.Properties
{
    /// <summary>
    /// The user's settings, kept between runs in one file under the user's local application data.
    /// Values change in memory; Save writes them all.
    /// </summary>
    public sealed class Settings
    {
        /// <summary>
        /// DoNotVerify returns the path even when the folder does not exist yet; Save creates it.
        /// </summary>
        public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "AlnoTro", "user.config");

        private static Settings defaultInstance;

        public static Settings Default
        {
            get
            {
                if (defaultInstance == null)
                {
                    // This is built once per process, and the file is read only here, so later
                    // outside edits to it are not seen until the next run.
                    defaultInstance = new Settings();
                    defaultInstance.Upgrade();
                }
                return defaultInstance;
            }
        }

        public string DBFolderPath { get; set; } = "";
        public string DBName { get; set; } = "";

        public bool DGRemember { get; set; }
        public string DGUsername { get; set; } = "";
        public string DGPassword { get; set; } = "";

        public bool ARemember { get; set; }
        public string AUsername { get; set; } = "";
        public string APassword { get; set; } = "";

        public bool FRemember { get; set; }
        public string FUsername { get; set; } = "";
        public string FPassword { get; set; } = "";

        public bool GRemember { get; set; }
        public string GUsername { get; set; } = "";
        public string GPassword { get; set; } = "";
        public string GKit { get; set; } = "";

        public bool MRemember { get; set; }
        public string MUsername { get; set; } = "";
        public string MPassword { get; set; } = "";

        public bool TRemember { get; set; }
        public string TUsername { get; set; } = "";
        public string TPassword { get; set; } = "";

        public string Credentails { get; set; } = "";

        /// <summary>
        /// Starts true and stays so unless the loaded file sets it otherwise.
        /// </summary>
        public bool UpdateRequired { get; set; } = true;

        /// <summary>
        /// Takes the stored values over. Every version shares one file, so the stored values are the
        /// previous version's.
        /// </summary>
        public void Upgrade()
        {
            // PopulateObject sets only the properties the file names, so a setting absent from an
            // older file keeps its default from the initialisers above.
            if (File.Exists(FilePath))
                JsonConvert.PopulateObject(File.ReadAllText(FilePath), this);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Public instance properties are written; the static FilePath and Default are not.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
