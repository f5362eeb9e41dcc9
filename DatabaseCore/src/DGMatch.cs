/*
 * SQLite row for one DNA match of a test. It stores the match's names, estimated relationship,
 * total and largest shared cM, percent shared and segment count.
 */
namespace DatabaseCore
{
    public class DGMatch
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public int testid { get; set; }
        public string matchid { get; set; }
        public string name { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string estimated_relationship { get; set; }
        public float totalCM { get; set; }
        public float percent_shared { get; set; }
        public int num_segments { get; set; }
        public float largestCM { get; set; }
    }
}
