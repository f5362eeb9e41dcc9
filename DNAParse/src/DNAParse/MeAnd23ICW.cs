/*
 * Stores one in-common-with record from 23andMe data as settable string properties, with no
 * parsing or checks.
 */
namespace DNAParse
{
    using DatabaseCore;

    /// <summary>
    /// Hold values specific to a 23andMe ICW format
    /// </summary>
    public class MeAnd23ICW
    {
        public string Person1 { get; set; }
        public string Person2 { get; set; }
        /// <summary>
        /// Chromosome, positions, genetic distance and SNP count are all strings, so they must be
        /// parsed before any numeric comparison or arithmetic.
        /// </summary>
        public string Chromosome { get; set; }
        public string StartPoint { get; set; }
        public string EndPoint { get; set; }
        public string GeneticDistance { get; set; }
        public string SNPs { get; set; }
        public string ShareID1 { get; set; }
        public string ShareID2 { get; set; }
   }
}
