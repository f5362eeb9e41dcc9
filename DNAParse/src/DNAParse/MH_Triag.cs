/*
 * Holds one record that ties a kit id to two matches on a chromosome, with float start, end and
 * centimorgan values, start and end RSIDs, and separate integer Start and End fields.
 */
namespace DNAParse
{
    class MH_Triag
    {
        public string KitId { get; set; }
        public string Match1 { get; set; }
        public string Match2 { get; set; }
        public int Chromosome { get; set; }
        public float StartLocation { get; set; }
        public float EndLocation { get; set; }
        public float Centimorgans { get; set; }
        public string StartRSID { get; set; }
        public string EndRSID { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
    }
}
