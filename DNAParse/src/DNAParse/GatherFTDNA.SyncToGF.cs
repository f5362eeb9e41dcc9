/*
 * Uploads the stored FTDNA data for one kit to a remote service in batches of 200 records. After
 * each batch is accepted, each record's Id in it is passed back to eh. SyncToGF looks up the kit
 * name from the guid and opens a remote session. It then sends the matches, followed by ICW rows
 * and chromosome rows only when their flags are set, and closes the session. Cancellation is
 * checked before each batch, and progress is reported after each one.
 */
using ElvoNo.CLM3D;
using DatabaseCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        public void SyncToGF(string guid, string GFToken, CancellationToken token, IProgress<ProgressClass> progressReport, float mincM, float maxcM, bool includeICW , bool includeChromo)
        {
            eh.ResetDB();


            string treeName = eh.getFTDNAeKitForGuid(guid);


            // The returned tree value identifies the open remote session and is passed to every
            // later SyncToGF and EndSynctoGF call.
            string tree = GFDirect.BeginSynctoGF(GFToken, "AlnoTro FTDNA", treeName);

            List<FTDNA_Matches2> allfrom = eh.getFTDNAMatchDataForGuid(treeName);
            // Ceiling division sets the page count. For example, 450 matches gives 2.25, rounded
            // up to 3 pages of 200, 200 and 50 records; zero records gives zero pages and skips
            // the loop.
            int pages = (int)Math.Ceiling( allfrom.Count / (double)200);
             
            for (int p = 0; p < pages; p++)
            {
                // If cancelled here, earlier batches stay uploaded and marked, but EndSynctoGF is
                // never called for the session.
                token.ThrowIfCancellationRequested();
                // Percent is computed from pages already finished, so with 3 pages the reports
                // read 0%, 33.3% and 66.7%; only the final report reaches 100%.
                ProgressClass pc = new ProgressClass()
                {
                    percent = (float)p / pages * 100f,
                    message = " Match Pages ",
                    cnt = p+1,
                    tot = pages
                };

                List<object> tmp = new List<object>();

                for(int pc2=0;pc2  < 200;pc2++)
                    {
                    // This bound trims the last page: on page 2 of 450 records the indexes run
                    // from 400 to 449 only.
                    if (p * 200 + pc2 < allfrom.Count)
                        tmp.Add(allfrom[p * 200 + pc2]);
                }

                GFDirect.SyncToGF(GFToken, tree, tmp);

                // Records are marked only after the upload call returns, so if it throws, that
                // batch stays unmarked.
                for (int pc2 = 0; pc2 < 200; pc2++)
                {
                    if (p * 200 + pc2 < allfrom.Count)
                    {
                        eh.FTDNAMatchGF_Sync(allfrom[p * 200 + pc2].Id);
                    }
                }

                progressReport.Report(pc);

            }

            // ICW rows reuse the same paging, with pages recomputed from the ICW count.
            if (includeICW)
            {
                List<FTDNA_ICW2> icw = eh.getFTDNAICWDataForGuid(treeName);
                pages = (int)Math.Ceiling(icw.Count / (double)200);

                for (int p = 0; p < pages; p++)
                {
                    token.ThrowIfCancellationRequested();
                    ProgressClass pc = new ProgressClass()
                    {
                        percent = (float)p / pages * 100f,
                        message = " ICW Pages ",
                        cnt = p + 1,
                        tot = pages
                    };

                    List<object> tmp = new List<object>();

                    for (int pc2 = 0; pc2 < 200; pc2++)
                    {
                        if (p * 200 + pc2 < icw.Count)
                            tmp.Add(icw[p * 200 + pc2]);
                    }

                    GFDirect.SyncToGF(GFToken, tree, tmp);

                    for (int pc2 = 0; pc2 < 200; pc2++)
                    {
                        if (p * 200 + pc2 < icw.Count)
                        {
                            eh.FTDNAICWGF_Sync(icw[p * 200 + pc2].Id);
                        }
                    }

                    progressReport.Report(pc);

                }


            }
            // Chromosome rows are paged the same way, after matches and any ICW rows.
            if (includeChromo)
            {
                List<FTDNA_Chromo2> chromo = eh.getFTDNAChromoDataForGuid(treeName);
                pages = (int)Math.Ceiling(chromo.Count / (double)200);

                for (int p = 0; p < pages; p++)
                {
                    token.ThrowIfCancellationRequested();
                    ProgressClass pc = new ProgressClass()
                    {
                        percent = (float)p / pages * 100f,
                        message = " Chromo Pages ",
                        cnt = p + 1,
                        tot = pages
                    };

                    List<object> tmp = new List<object>();

                    for (int pc2 = 0; pc2 < 200; pc2++)
                    {
                        if (p * 200 + pc2 < chromo.Count)
                            tmp.Add(chromo[p * 200 + pc2]);
                    }

                    GFDirect.SyncToGF(GFToken, tree, tmp);

                    for (int pc2 = 0; pc2 < 200; pc2++)
                    {
                        if (p * 200 + pc2 < chromo.Count)
                        {
                            eh.FTDNAChromoGF_Sync(chromo[p * 200 + pc2].Id);
                        }
                    }

                    progressReport.Report(pc);

                }


            }

            // The session is closed only when every enabled section finishes without an exception
            // or cancellation.
            GFDirect.EndSynctoGF(GFToken, tree);

            ProgressClass pcc = new ProgressClass()
            {
                percent = 100f,
                message = " Sync Complete ",
                cnt = 1,
                tot = 1
            };

            // This report always reads 100%, even when no records were sent.
            progressReport.Report(pcc);

        }

    }
}
