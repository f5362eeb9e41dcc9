/*
 * Logs any failure of GatherTree for one test/match pair to AncestryError.txt in ExportDir instead
 * of letting it propagate.
 */
using GeneGenie.Gedcom;
using GeneGenie.Gedcom.Enums;
using GeneGenie.Gedcom.Parser;
using DatabaseCore;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        
        /// <summary>
        /// GatherTree runs synchronously inside this method. Exception details are appended to the
        /// log file, and the caller sees a task that completes normally.
        /// </summary>
        public async Task GatherTreeAsync( string testGuid, string matchGuid)
        {
            try
            {
                GatherTree(testGuid, matchGuid);
            }
            catch (Exception ex) {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    sw.WriteLine("Error Gathering Ancestry Tree / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                }
            }
        }

    }
}
