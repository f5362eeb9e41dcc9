namespace DatabaseCore
{
    /// <summary>
    /// One shared segment; KitID ties it to the match, unlike CB_Chromo which sits inside its
    /// match.
    /// </summary>
    public class CMA_Chromo
    {
        public string KitID { get; set; }        // Unique ID of the chromosome brower test
        public int Chromosome { get; set; }  // Actual Chromosome Number
        public decimal Start { get; set; }
        public decimal End { get; set; }
        public decimal cM { get; set; }      // Size in cM
        public decimal SNPS { get; set; }    // # of SNPs in the region.
    }
}
