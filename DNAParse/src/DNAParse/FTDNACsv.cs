namespace DNAParse
{
    /// <summary>
    /// Match report row; the property names are the SQL aliases that fill them and the CSV
    /// header, in column order.
    /// </summary>
    public class FTDNAMatch
    {
        public string Full_Name { get; set; }
        public string Match_Date { get; set; }
        public string Relationship_Range { get; set; }
        public string Suggested_Relationship { get; set; }
        public string Shared_cM { get; set; }
        public string Longest_Block { get; set; }
        public string Known_Relationship { get; set; }
        public string Email { get; set; }
        public string Ancestral { get; set; }
        public string YDNA_Haplogroup { get; set; }
        public string mtDNA_Haplogroup { get; set; }
        public string ResultID2 { get; set; }
        public string Notes { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Chromosome browser report row, one segment per row.
    /// </summary>
    public class FTDNAChromo
    {
        public string Profile_Name { get; set; }
        public string Full_Name { get; set; }
        public string Chromosome { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
        public string cM { get; set; }
        public string SNPS { get; set; }
        public string KitID { get; set; }
    }

    /// <summary>
    /// In-common-with report row: Profile_KitID and Match_KitID are the two matches of the pair.
    /// </summary>
    public class FTDNAICW
    {
        public string Profile_Name { get; set; }
        public string Full_Name { get; set; }
        public string Total_cM { get; set; }
        public string Max_cM { get; set; }
        public string EMail { get; set; }
        public string Profile_KitID { get; set; }
        public string Match_KitID { get; set; }
    }

    /// <summary>
    /// Tree report row of the older FTDNA tree export (RunReportTreeOld).
    /// </summary>
    public class FTDNATree
    {
        public string Match_Name { get; set; }
        public string Resultid { get; set; }
        public string TreeId { get; set; }
        public string Kit_Number { get; set; }
        public string ContactId { get; set; }
        public string First_Name { get; set; }
        public string Middle_Name { get; set; }
        public string Last_Name { get; set; }
        public string image_url { get; set; }
        public string Mother_Id { get; set; }
        public string Father_Id { get; set; }
        public string Generation { get; set; }
        public string Gender { get; set; }
        public string Birth_Date { get; set; }
        public string Birth_Place { get; set; }
        public string Death_Date { get; set; }
        public string Death_Place { get; set; }
    }
}
