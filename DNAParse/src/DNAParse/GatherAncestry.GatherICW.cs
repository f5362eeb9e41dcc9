/*
 * Fetches the list of tests that a kit shares with one of its matches (in-common-with matches)
 * page by page and records each pairing in both directions. GatherICW fills the A2Shared URL
 * template, requests up to 500 pages with retries, and hands each page's rows to eh.AddICWtem.
 * Each request after the first carries a bookmark taken from the previous response. Paging stops
 * when the response reports no more matches. Only after paging ends without error is
 * eh.UpdateAncestryICW called, and that call runs inside WithDbMutex.
 */
using DatabaseCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DNAParse
{
    public partial class GatherAncestry :GatherBase
    {
        /// <summary>
        /// Runs GatherICW synchronously on the caller's thread and appends any escaping exception
        /// to AncestryError.txt in ExportDir instead of rethrowing it.
        /// </summary>
        public async Task GatherICWAsync(string testGuid, string matchGuid)
        {
            try
            {
                GatherICW(testGuid, matchGuid);
            }
            catch (Exception ex) {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    sw.WriteLine("Error Gathering Ancestry ICW / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                }
            }
        }

        public void GatherICW(string testGuid,string matchGuid)
        {
            // Only the two kit placeholders are filled here; PAGENUM and BOOKMARKDATA remain in
            // url and are substituted for each page request.
            string url = AncestryResource.A2Shared.Replace("TESTKITGUID", testGuid).Replace("MATCHKITGUID", matchGuid);

            JObject ret = null;
            dynamic oj = null ;
            int tryint = 0;
            // Empty for the first page, so the BOOKMARKDATA placeholder simply disappears; after
            // that it holds the query fragment built from the previous page's bookmarkData.
            string oldBookmark = string.Empty;
            try
            {
                for (int y = 1; y <= 500; y++)
                {
                    ret = null;
                    tryint = 1;
                    // Up to five attempts per page, with the sleep growing on each failure: tryint
                    // 1 waits 1000–2000 ms, tryint 2 waits 2000–4000 ms, and so on. The fifth
                    // failure still sleeps, then the condition 5 < 5 ends the loop with ret null.
                    do
                    {
                        try {
                            string json = doRequest(url.Replace("PAGENUM", y.ToString()).Replace("BOOKMARKDATA", oldBookmark), true);
                            ret = JObject.Parse(json);
                            // The same JSON is parsed twice: ret is used for indexed bookmark
                            // reads, and oj for dynamic traversal of matchGroups.
                            oj = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                        }
                        catch (Exception) {
                            ret = null;
                        }

                        if (ret == null)
                            System.Threading.Thread.Sleep(rdm.Next(1000 * tryint, 2000 * tryint));

                    } while (ret == null && tryint++ < 5);
                    // This throw is caught by the outer handler, so the remaining pages are
                    // skipped and UpdateAncestryICW is not called.
                    if (ret == null)
                    {
                        throw new Exception("Couldn't Parse shared data on page " + y + this.ToString());
                    }

                    // Quotes become %22, and line breaks and spaces are stripped, so the
                    // serialized bookmark object can be embedded in the next URL.
                    oldBookmark = "&bookmarkdata=" + ret["bookmarkData"].ToString().Replace("\"", "%22").Replace("\r", "").Replace("\n", "").Replace(" ", "");

                    List<Ancestry_ICW> ltada = new List<Ancestry_ICW>();

                    // Each shared match yields two rows, match→shared and shared→match, so the
                    // pairing can be found from either side.
                    foreach (var x in oj.matchGroups)
                    {
                        if (x.matches!=null && x.matches!=null)
                            foreach (var z in x.matches)
                            {
                                Ancestry_ICW tada = new Ancestry_ICW();
                                tada.matchid = matchGuid;
                                tada.icwid = z.testGuid;
                                tada.source = "";
                                tada.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                                ltada.Add(tada);

                                tada = new Ancestry_ICW();
                                tada.icwid = matchGuid;
                                tada.matchid = z.testGuid;
                                tada.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                                ltada.Add(tada);

                            }//end foreach

                    }
                    // Rows are stored page by page, so pages already stored remain even if a later
                    // page fails.
                    eh.AddICWtem(ltada);
                    // JToken.ToString renders a JSON false as "False", which ends paging early.
                    if (ret["bookmarkData"]["moreMatchesAvailable"].ToString().Equals("False"))
                    {
                        break;
                    }

                }
                // Reached only when no exception occurred, whether paging stopped on
                // moreMatchesAvailable or at the 500-page cap.
                WithDbMutex(() => eh.UpdateAncestryICW( testGuid, matchGuid));
            } catch (Exception ex) {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true)) {
                    sw.WriteLine("Error Gathering Ancestry ICW / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                }
            }

        }


    }
}
