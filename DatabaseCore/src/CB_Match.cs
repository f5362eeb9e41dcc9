using System.Collections.Generic;

namespace DatabaseCore
{
    /// <summary>
    /// Chromosome browser match, holding the shared total and the list of segments shared with one
    /// kit.
    /// </summary>
    public class CB_Match
    {
        /// <summary>
        /// Chromom Browser Match 
        /// </summary>
        public CB_Match()
        {
            // Start with an empty segment list so callers can add to Chromo without a null check.
            Chromo = new List<CB_Chromo>();
        }
        public string KitID { get; set; }     // Chromo Browser Kit ID
        public string Name { get; set; }      // Name
        public decimal SharedcM { get; set; } // Shared cM

        public string TreeURL { get; set; }   // Tree URL
        public string MatchURL { get; set; }  // Match URL

        public List<CB_Chromo> Chromo { get; set; }  // Chromosome information
        public string Admin { get; set; }


        private string _adminName;
        public string AdminName
        {
            get
            {
                // Rebuilt on every read, so changes to Name or Admin show at once; a null Name
                // throws here.
                BuildAdminName();
                return _adminName;
            }
        }

        public void BuildAdminName()
        {
            // Short names get the admin appended, e.g. "Ann" with admin "Bob" gives "Ann(m:Bob)";
            // names of 10 or more characters stay as they are.
            _adminName = (Name.Length < 10 && !string.IsNullOrEmpty(Admin)) ? Name + "(m:" + Admin + ")" : Name;
        }
    }

    public class CB_Chromo
    {
        public int Chromosome { get; set; }  // Actual Chromosome Number
        public decimal Start { get; set; }
        public decimal End { get; set; }     
        public decimal cM { get; set; }      // Size in cM
        public decimal SNPs { get; set; }    // # of SNPs in the region.
    }
}
