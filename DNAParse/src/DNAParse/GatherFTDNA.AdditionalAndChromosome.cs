/*
 * Prepares progress entries and then, for one match record, fetches chromosome segments, ICW data
 * and family-tree data, each only when its Run flag is set and the store reports nothing saved
 * yet. GatherAdditionalStat has to run first, because GatherAdditional and GatherChromosome index
 * PCValues by key and would throw if the entry were missing. Chromosome data arrives as a JSON
 * array from a retried request, and each element is saved as one segment row through eh. Failures
 * are appended to an error file in ExportDir, while cancellation is rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;

using CsvHelper;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DatabaseCore;
using HtmlAgilityPack;

namespace DNAParse
{
    public partial class GatherFTDNA: GatherBase
    {
 
        /// <summary>
        /// Adds a progress entry only when its key is absent, so calling this again keeps the
        /// counts already gathered.
        /// </summary>
        public void GatherAdditionalStat()
        {
            ProgressClass ps;
            if (RunChromo)
            {
                string chromo = "Chromosome";
                if (!PCValues.TryGetValue(chromo, out ps))
                {
                    ps = new ProgressClass();
                    ps.type= chromo;
                    ps.message = "";
                    ps.tot = 0;
                    PCValues.Add(chromo, ps);
                }
            }
            if (RunICW)
            {
                string icw = "ICW";
                if (!PCValues.TryGetValue(icw, out ps))
                {
                    ps = new ProgressClass();
                    ps.type = icw;
                    ps.message = "";
                    ps.tot = 0;
                    PCValues.Add(icw, ps);

                }
            }
            if (RunTree)
            {
                string strTree = "Tree";
                if (!PCValues.TryGetValue(strTree, out ps))
                {
                    ps = new ProgressClass();
                    ps.type = strTree;
                    // Unlike the other two entries, message and tot are left at their defaults
                    // here.
                    PCValues.Add(strTree, ps);
                }
            }
        }

        public async Task GatherAdditionalAsync(string testGuid, FTDNA_Matches2 dbItem)
        {
            GatherAdditional(testGuid, dbItem);
        }
            public void GatherAdditional(string testGuid, FTDNA_Matches2 rl)
        {
            // Cancellation is checked before each of the three stages, so a cancel stops the next
            // stage but never interrupts a stage already running.
            if (token.IsCancellationRequested== true)
                return;


            if (RunChromo)
            {
                if (!eh.FTDNA_HasChromo2(rl))
                {
                    GatherChromosome(testGuid, rl);
                    // The counter moves only when a fetch was attempted, not when data already
                    // existed or the fetch failed and was logged.
                    PCValues["Chromosome"].cnt++;
                }
            }

            if (token.IsCancellationRequested == true)
                return;


            if (RunICW)
            {
                if (!eh.FTDNA_HasICW(rl))
                {
                    GatherICW(testGuid, rl);
                    PCValues["ICW"].cnt++;
                }
            }

            if (token.IsCancellationRequested == true)
                return;

          
            if (RunTree)
            {
                // A set treeProblem flag or an empty familyTreeUrl skips the tree for this match.
                if (!treeProblem && (!rl.familyTreeUrl.Equals("")))
                {
                    if (!eh.FTDNA_HasTree(rl))
                    {
                        PCValues["Tree"].message = "Tree Running";
                        // Progress is set to 0 of 1 for the duration of the tree walk and cleared
                        // afterwards. personList is replaced first so people gathered for an
                        // earlier match are not carried over.
                        PCValues["Tree"].cnt = 0;
                        PCValues["Tree"].tot = 1;
                        personList = new List<string>();
                        GatherTree(testGuid, rl, "", 1);
                        PCValues["Tree"].cnt = 0;
                        PCValues["Tree"].tot = 0;
                        PCValues["Tree"].message = "";
                    }
                }
            }
        }

        public void GatherChromosome(string testGuid, FTDNA_Matches2 rl)
        {
            try
            {
                string sUrl = FTDNAResource.ChromoNew.Replace("FTDNA_EKIT", testGuid).Replace("XREQUESTID",
                    "|J6L4j.z3aRa");
                PCValues["Chromosome"].message = "Chromosome Running";
                int loop = 0;
                string sJson = string.Empty;
                dynamic Json = null;
                // The exit test increments loop after comparing it, so the checks run from 0
                // through 6 and the request is tried at most seven times.
                do
                {
                    try
                    {
                        sJson = doRequest(sUrl.Replace("XKITIDS", "\"" + System.Web.HttpUtility.UrlEncode(rl.eKit2) + "\""), true);
                        if (sJson.Equals("404"))
                        {
                            Thread.Sleep(60000);
                        }

                        // An empty body becomes null so that DeserializeObject throws. The catch
                        // then turns that into a null Json, which triggers the 5–10 second random
                        // wait before the next try.
                        if (sJson.Equals(string.Empty))
                            sJson = null;
                        Json = JsonConvert.DeserializeObject<dynamic>(sJson);
                    }
                    catch (Exception)
                    {
                        sJson = null;
                        Json = null;
                    }

                    if (sJson == null)
                        Thread.Sleep(rdm.Next(5000, 10000));
                } while (loop++ < 6 && Json == null);

                // The exception is raised after all tries fail, and the general catch below logs
                // it.
                if (Json == null)
                    throw new Exception("Error gathering data");

                foreach (var js in Json)
                {
                    FTDNA_Chromo2 ic1 = new FTDNA_Chromo2();
                    ic1.eKit1 = rl.eKit1;
                    ic1.eKit2 = rl.eKit2;
                    ic1.chromosome = (int) js.chromosome;
                    ic1.p1 = (int) js.startPosition;
                    ic1.p2 = (int) js.endPosition;
                    string sSNPs = ((string) js.numberOfSnps);
                    int iSNPs = 0;
                    // A value that fails to parse is stored as 0, because TryParse sets the out
                    // value to 0 on failure.
                    int.TryParse(sSNPs, out iSNPs);
                    ic1.snpsI = iSNPs;
                    string sCM = (string) js.centimorgans;
                    float flCM = 0;
                    // float.TryParse uses the current culture, so the decimal separator follows
                    // the machine's settings.
                    float.TryParse(sCM, out flCM);
                    ic1.cmfloat = flCM;
                    ic1.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                    eh.AddFTDNA_Chromo2(ic1);
                }
            }
            catch (OperationCanceledException lo)
            {
                // Rethrowing keeps cancellation from being swallowed and logged by the general
                // handler below.
                throw lo;
            }
            catch (Exception ex)
            {
                using (StreamWriter output = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                {
                    output.WriteLine("Error " + ex.Message + " - " + ex.StackTrace);
                }
            }
            finally
            {
                // Runs on every exit, so the running message is cleared even after an error or a
                // cancellation.
                PCValues["Chromosome"].message = "";
            }
        }
    }
}
