/*
 * Downloads a match's linked family tree for a test kit, retrying with growing random delays, and
 * passes the tree's root person to SavePerson with the value 1 and the match GUID. The match is
 * then marked as having its tree updated, under the shared database mutex. Any exception is
 * written to an error log instead of being rethrown.
 */
using System.IO;
using System;
using Newtonsoft.Json;
using System.Threading;
using DatabaseCore;
using DNAParse;


namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        public void GatherTree(string testGuid, string matchGuid)
        {
            try
            {
                // Returns without a request when eh reports that this match needs no tree.
                if (!eh.AncestryNeedTree(matchGuid))
                    return;
                   dynamic jKit;
                int retryCount = 1;
                do
                {
                    try
                    {
                        // A reply of exactly "500" ends the method without marking the tree
                        // updated.
                        string response = doRequest(AncestryResource.A2Tree.Replace("TESTKITGUID", testGuid).Replace("MATCHKITGUID", matchGuid).Replace("DGGENERATIONS", "10"), true);
                        if (response.Equals("500"))
                            return;
                        jKit = JsonConvert.DeserializeObject(response);
                    }
                    catch (Exception)
                    {
                        jKit = null;
                    }
                    // Delay grows with each try: after the third failure it is 3 to 6 seconds, and
                    // there are at most five requests.
                    if (jKit == null) Thread.Sleep(rdm.Next(1000 * retryCount, 2000 * retryCount));
                } while (jKit == null && retryCount++ < 5);
                        if (jKit == null)
                            throw new Exception($"Couldnt Parse tree ");


                    jKit = jKit.match;
                    jKit = jKit.linkedTree;
                // A match without a linked tree still gets marked as updated below.
                if (jKit != null)
                {

                    if (jKit.pedigree != null && jKit.pedigree.rootPerson != null)
                    {
                        SavePerson(jKit.pedigree.rootPerson, 1, matchGuid);
                    }
                }
                // The database update is serialized through the shared mutex.
                WithDbMutex(() => eh.UpdateAncestryTree(matchGuid));
            }
            catch (Exception ex)
            {
                // The log file is opened in append mode, so earlier errors are kept.
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    sw.WriteLine("Error Gathering Ancestry Trees / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                }
            }
        }
    }
}
