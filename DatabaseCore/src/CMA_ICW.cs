namespace DatabaseCore
{
    /// <summary>
    /// One in-common row: the match and its ; separated list of shared match IDs.
    /// </summary>
    public class CMA_ICW
    {
        public string MatchID { get; set; }          // GeneGedcom Match ID
        public string ICWID { get; set; }            // Match In Common IDList is ; separated 
    }
}
