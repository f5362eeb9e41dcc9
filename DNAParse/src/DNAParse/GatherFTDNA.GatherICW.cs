/*
 * Downloads, page by page, the matches a kit shares with one of its matches and records each
 * shared match as two rows, one per ordering of the pair. It then stores the rows and stamps the
 * match with the gather date. Requests go through doRequest with retries, and an HTML reply is
 * logged and reported as an expired login. Progress is published through the "ICW" entry of
 * PCValues. Cancellation passes to the caller, while other failures are appended to FTDNAError.txt
 * and swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DatabaseCore;
using Newtonsoft.Json;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        /// <summary>
        /// rl supplies the kit (eKit1) and the match (eKit2) whose shared matches are fetched; it
        /// is updated only after every page is read.
        /// </summary>
        public void GatherICW(string testGuid, FTDNA_Matches2 rl)
        {
            string url = FTDNAResource.ICW;
            // Page size; icwTotal is the offset of the next page and grows by this amount on each
            // pass.
            int take = 100;

            try
            {
                PCValues["ICW"].cnt = 0;
                int icwTotal = 0; int icw = 0;
                List<FTDNA_ICW2> icw2list = new List<FTDNA_ICW2>();
                do
                {
                    // Returning here discards the rows gathered so far, and nothing is saved.
                    if (token.IsCancellationRequested)
                        return;

                    PCValues["ICW"].message = "ICW Running";
                    PCValues["ICW"].cnt = 0;
                    PCValues["ICW"].tot = 1;

                    string content = null;

                    int gtries = 0;
                    dynamic results = new object();
                    // Sends the request once and repeats while content is null, for at most six
                    // attempts, because gtries is compared before each increment from 0 to 5.
                    do
                    {
                        try
                        {
                            // The DGPAGE, DGSIZE and DGEKIT placeholders receive the offset, the
                            // page size and the URL-encoded match kit.
                            content = doRequest(url.Replace("DGPAGE", icwTotal.ToString()).Replace("DGSIZE", take.ToString()).Replace( "DGEKIT", System.Web.HttpUtility.UrlEncode(rl.eKit2) ), true);
                        }
                        catch { content = null; }

                        try
                        {
                            results = JsonConvert.DeserializeObject(content);
                        }
                        catch
                        {
                            // An HTML page is kept for the expired-session check below.
                            if (content != null && content.Contains("<!doctype html>")) break;
                            // A reply that is not JSON is dropped, and the next try waits a random
                            // 5 to 10 seconds.
                            content = null; Thread.Sleep( rdm.Next ( 5000,10000));
                        }
                    } while (content == null && gtries++ < 5);

                    // A page that could not be read after every try ends this match without
                    // marking it, so its shared matches are gathered on a later run.
                    if (content == null)
                        throw new Exception("Error gathering ICW");

                    if (content.Contains("<!doctype html>"))
                    {
                        using (StreamWriter ofile = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                        {
                            ofile.Write("ICW Response error / " + content );
                        }
                        throw new Exception("Need to login again.  Please click your login information");
                    }

                    dynamic matches = results.matches;
                    // totalCount is read again from every page and decides when paging stops.
                    icw = results.totalCount;
                    PCValues["ICW"].cnt = 0;
                    PCValues["ICW"].tot = icw;

                    string dt = DateTime.Now.ToString("yyyy-MM-dd");

                    foreach (var item in matches)
                    {
                        // For kit K, match M and shared match S, the rows are (K, M, S) and (K, S,
                        // M).
                        FTDNA_ICW2 gg = new FTDNA_ICW2
                        {
                            eKitKit = rl.eKit1,
                            eKitMatch1 = rl.eKit2,
                            eKitMatch2 = item.eKit,
                            created_date = dt
                        };
                        icw2list.Add(gg);

                        gg = new FTDNA_ICW2
                        {
                            eKitKit = rl.eKit1,
                            eKitMatch1 = item.eKit,
                            eKitMatch2 = rl.eKit2,
                            created_date = dt
                        };
                        icw2list.Add(gg);
                    }
                    // With totalCount 250, offsets 0, 100 and 200 are fetched, and 300 ends the
                    // loop.
                    icwTotal += take;
                    PCValues["ICW"].cnt = icwTotal;
                    PCValues["ICW"].tot = icw;
                } while (icwTotal < icw);

                // date match record last icw was updated
                rl.icw_date = DateTime.Now;

                // Rows are saved only after the last page, then rl is saved with its new icw_date.
                eh.AddFTDNA_icw2(icw2list);
                eh.UpdateFTDNAMatch2(rl);

                // A cancel that arrives after saving still reaches the caller.
                token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                using (StreamWriter ofile = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                {
                    ofile.WriteLine("Error " + e.Message + " - " + e.StackTrace);
                }
            }

            // Runs after success or a logged error, but not after a cancellation or the early
            // return.
            subtot = 0;
            PCValues["ICW"].cnt = 0;
            PCValues["ICW"].tot = 0;
            PCValues["ICW"].message = "";
        }
    }
}
