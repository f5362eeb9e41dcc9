/*
 * SQLite row for one DNA kit at a company, identified by a guid and a name, with two more id
 * columns.
 */
namespace DatabaseCore
{
    public class DNA_Kits
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string company { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
        public string id2 { get; set; }
        public string id3 { get; set; }
        public string created_date { get; set; }
    }    
}
