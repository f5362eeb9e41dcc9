/*
 * SQLite row describing a recurring gather job: how it recurs and at what time, the company and
 * kit, login details, which data to gather (ICW, chromosome, tree), and the whole-number cM range.
 */
namespace DatabaseCore
{
    public class DNA_Schedule
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string recurType { get; set; }
        public string recurValue { get; set; }
        public string runTime { get; set; }
        public string company { get; set; }
        public string kitIdentifier { get; set; }
        public string kitDescription { get; set; }
        public string userID { get; set; }
        public string password { get; set; }
        public bool gatherICW { get; set; }
        public bool gatherChromo { get; set; }
        public bool gatherTree { get; set; }
        public int minCM { get; set; }
        public int maxCM { get; set; }
    }
}
