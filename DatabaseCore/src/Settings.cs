/*
 * SQLite key/value row for storing application settings.
 */
namespace DatabaseCore
{
    public class Settings
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string key { get; set; }
        public string val { get; set; }
    }
}
