/*
 * Holds a kit's name, size and source as plain text properties.
 */
namespace DNAParse
{
    public class KitStat
    {
        public string name { get; set; }
        public string size { get; set; }
        public string source { get; set; }
    } 
}
