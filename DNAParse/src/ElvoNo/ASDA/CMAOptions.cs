using System.Linq;
using System.Text;
using System.Web;
using ElvoNo.CLM3D;

namespace ElvoNo.ASDA
{
    /// <summary>
    /// Report settings for a chromosome matrix run. KitID, the cM range, Company and the tag lists
    /// come from the cluster report's MetaData.
    /// </summary>
    public class CMAOptions : MetaData
    {
        /// <summary>
        /// Segments with fewer SNPs are left out; 0 keeps every segment.
        /// </summary>
        public int minSNPs = 0;

        /// <summary>
        /// Keeps matches that share no match (ICW) with any other match in the report.
        /// </summary>
        public bool IncludeNonICW = false;

        /// <summary>
        /// The one chromosome to lay out (X is 23); 0, the default, means all chromosomes.
        /// </summary>
        public int Chromosome = 0;

        /// <summary>
        /// "X" for 23, otherwise the number.
        /// </summary>
        public static string ChromosomeName(int chromosome)
        {
            return chromosome == 23 ? "X" : chromosome.ToString();
        }

        /// <summary>
        /// Builds text such as "cM: 7 - 400.  Min SNPs: 500.  Chromosome: X.&lt;br/&gt;" followed
        /// by the non-ICW and tag notes, in the same form as the cluster report's header.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("cM: " + mincM.ToString() + " - " + maxcM.ToString() + ".  Min SNPs: " + minSNPs.ToString() + ".  ");
            sb.Append("Chromosome: " + (Chromosome > 0 ? ChromosomeName(Chromosome) : "All") + ".<br/>");

            if (IncludeNonICW)
                sb.Append("Matches Without Shared Matches Included.  ");

            if (IncludeTags.Count > 0)
                sb.Append("Included Tags:" + string.Join(", ", IncludeTags.Select(HttpUtility.HtmlEncode)) + "  ");

            if (ExcludeTags.Count > 0)
                sb.Append("Excluded Tags:" + string.Join(", ", ExcludeTags.Select(HttpUtility.HtmlEncode)));

            return sb.ToString();
        }
    }
}
