/*
 * SQLite row holding a company's login username and password, keyed by a guid.
 */
namespace DatabaseCore
{
    public class DNA_Login
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string company { get; set; }
        public string guid { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string created_date { get; set; }
    }
}
