/*
 * SQLite row for a place name with latitude and longitude columns; the column names are used
 * exactly as spelled.
 */
namespace DatabaseCore
{
    public class DGPlace
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string place { get; set; }
        public double latitutde { get; set; }
        public double birthlongitutde { get; set; }
        public double deathlatitutde { get; set; }
        public double deathlongitutde { get; set; }
    }
}
