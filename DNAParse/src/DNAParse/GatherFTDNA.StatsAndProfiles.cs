/*
 * Adds stats-gathering and profile-gathering members to the partial GatherFTDNA class, which
 * derives from GatherBase.
 */
using System.Collections.Generic;
using System.Web;


namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        public List<KitStat> GatherStats(string guid)
        {
            {
                List<KitStat> stats = new List<KitStat>();

                return stats;
            }
        }
        public void GatherProfiles()
        {

        }
    }
}
