/*
 * SQLite row linking a tag name to a match guid under a test guid for a company.
 */
namespace DatabaseCore
{
    public class DNA_Tag
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string company { get; set; }
        public string testguid { get; set; }
        public string matchguid { get; set; }
        public string name { get; set; }
        public string created_date { get; set; }
    }
}
