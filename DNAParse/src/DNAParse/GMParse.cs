/*
 * Pulls a kit's match list, segment data, in-common matches and linked WikiTree trees from
 * GEDmatch over HTTP, stores them through one DBManager and writes them out as CSV files.
 * GatherMatches is the main path. After Login has run, it pages through the match list as JSON and
 * saves each kit and match. For each match it can also fetch segments, a tree and in-common
 * matches, and it then exports three CSV files. GatherICW and GatherSegment are bulk alternatives
 * that build their requests from the kit number GatherMatches stores, so that method must run
 * first. The methods share the database handle, the progress entries and an error log in the
 * export folder; most failures are appended to that log rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Security.Cryptography;
using DatabaseCore;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;

namespace DNAParse
{
    public partial class GMParse : GatherBase
    {
        public string ExportDir { get; set; }
        public string dbName { get; set; }
        public bool Quick { get; set; }
        public double MinCM { get; set; }
        public string Filter { get; set; }

        /// <summary>
        /// Progress entries keyed by type such as "Chromosome", "Tree" and "ICW". GatherMatches
        /// adds the first two if they are missing. GatherICW and GatherSegment index the dictionary
        /// directly, so they throw if their key is absent.
        /// </summary>
        public Dictionary<string, ProgressClass> PCValues = new Dictionary<string, ProgressClass>();
        public List<ProfileItem> pil = new List<ProfileItem>();
        public List<MatchItem> mil = new List<MatchItem>();

        private CookieContainer cookies;
        private CookieContainer cookie = new CookieContainer();

        /// <summary>
        /// Count and total of in-common pairs handled by GatherICW, copied into the "ICW" progress
        /// entry.
        /// </summary>
        private int totICW = 0;
        private int cntICW = 0;
        /// <summary>
        /// Count and total of CSV segment lines handled by GatherSegment, shown in the "Chromosome"
        /// progress message.
        /// </summary>
        private int totSeg = 0;
        private int cntSeg = 0;
        /// <summary>
        /// Credentials kept after Login so the match retry loops can log in again when the server
        /// answers with an error status.
        /// </summary>
        private string m_username = string.Empty;
        private string m_password = string.Empty;
        private List<string> lstMatch = new List<string>();
        private List<string> icwMatch = new List<string>();
        private Hashtable hshMatch = new Hashtable();
        private Hashtable hshGedcom = new Hashtable();

        private int curstep = 0;
        public int webCalls = 0;
        private string ekit = string.Empty;
        private string siteAddress = "https://app.gedmatch.com";
        /// <summary>
        /// Trimmed kit set by GatherMatches. GatherICW and GatherSegment build their requests from
        /// it, and GatherMatchICW uses it as the owner when it marks a match's in-common list as
        /// done.
        /// </summary>
        private string m_kitNumber = string.Empty;
        private string m_resultId1 = "0";
        private string m_profileName = "Unknown";
        private string strRVT = null;
        /// <summary>
        /// Starts true, so GatherMatchICW checks the cancellation token after each row.
        /// </summary>
        private bool doCancel = true;
        public string resultId1 = string.Empty;
        /// <summary>
        /// Single database handle used by every method; writes made while matches are processed are
        /// wrapped in _dbLock.
        /// </summary>
        private DBManager dbAdmin = new DBManager();

        public GMParse()
        {
            try
            {
                if (!Directory.Exists(ExportDir))
                    Directory.CreateDirectory(ExportDir);
                cookies = new CookieContainer();
                Quick = true;
                MinCM = 0;
                dbAdmin.ExportDir = ExportDir;
                dbAdmin.initDB(dbName, false);
                try
                {
                    // A log left by an earlier run is removed; a failed delete is ignored.
                    File.Delete(Path.Combine(ExportDir, "GEDmatchError.txt"));
                }
                catch
                {
                }
            }
            catch
            {
                // Whatever fails above, the cookie container is still created.
                cookies = new CookieContainer();
            }
        }


        public void syncData(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
        }
        /// <summary>
        /// Ends whatever transaction dbAdmin has open; call it once gathering is done.
        /// </summary>
        public void Close()
        {
            dbAdmin.EndTransaction();
        }

        /// <summary>
        /// Normalises the export path, makes sure the folder exists, opens the named database and
        /// records the server address and user on the database manager. A failure anywhere leaves
        /// the rest of the setup undone, but the cookie container is still created.
        /// </summary>
        public GMParse(string exportDir, string dbName, string serverURL, string loginUser)
        {
            try
            {
                exportDir = exportDir.Replace("file://", "");
                ExportDir = exportDir;
                if (!Directory.Exists(ExportDir))
                    Directory.CreateDirectory(ExportDir);
                cookies = new CookieContainer();
                dbAdmin.ExportDir = exportDir;

                this.dbName = dbName;
                dbAdmin.initDB(dbName, false);
                dbAdmin.ServerURL = serverURL;
                dbAdmin.Username = loginUser;
            }
            catch (Exception)
            {
                cookies = new CookieContainer();
            }
        }

        public void Reset()
        {

        }

        /// <summary>
        /// Makes three requests in order: the start page, the login page, then the login URL with
        /// the credentials filled into its placeholders. Only the password is percent-encoded, so
        /// "a&amp;b" is sent as "a%26b". It returns false when the reply contains the invalid-login
        /// text or any request throws, and true otherwise.
        /// </summary>
        public bool Login(string userName, string passWord)
        {
            string results;
            string url;
            try
            {
                // Stored before the requests so the retry loops can call Login again with the same
                // values.
                m_username = userName;
                m_password = passWord;
                results = doRequest(GMResource.Start, true);
                results = doRequest(GMResource.LoginStart, true);
                url = GMResource.Login.Replace("GMUSER", userName).Replace("GMPASSWORD", Uri.EscapeDataString(passWord));
                results = doRequest(url, true);
                if (results.Contains("Invalid log in."))
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. Errors while gathering are
        /// logged to GEDmatchError.txt, not thrown, and the CSV export below still runs afterwards.
        /// Only a failure in the export itself reaches the caller.
        /// </summary>
        public System.Threading.Tasks.Task GatherMatches(CancellationToken token, IProgress<ProgressClass> progressReport, string kitNumber)
        {
            int cnt;
            int tot;
            int page;
            int fullTot;
            int offset;
            try
            {
                string keyChromo = "Chromosome";

                // Progress entries are created once and reused on later calls.
                if (!PCValues.TryGetValue(keyChromo, out ProgressClass pcChromo))
                {
                    pcChromo = new ProgressClass();
                    pcChromo.type = keyChromo;
                    pcChromo.message = "";
                    pcChromo.tot = 0;
                    PCValues.Add(keyChromo, pcChromo);
                }
                string keyTrees = "Tree";
                if (!PCValues.TryGetValue(keyTrees, out ProgressClass pcTree))
                {
                    pcTree = new ProgressClass();
                    pcTree.type = keyTrees;
                    PCValues.Add(keyTrees, pcTree);
                }

                // Raises the process-wide default number of connections per endpoint to ten.
                ServicePointManager.DefaultConnectionLimit = 10;
                dbAdmin.ResetDB();
                Random rdm = new Random();

                // Stored trimmed; GatherICW and GatherSegment read this field instead of taking a
                // kit number.
                m_kitNumber = kitNumber.Trim();

                string dsResponse = doRequest(GMResource.Match.Replace("GMKIT", kitNumber), true);

                cnt = 0;

                string json = "";
                int cntRequest = 0;
                JObject jMatch = null;
                int limit = 5000;
                offset = 0;
                tot = 0;
                page = 0;
                fullTot = 100;
                // The gathered kit is recorded as a DNA kit; an error from Add_DNAKit is ignored
                // so gathering continues.
                DNA_Kits dk = new DNA_Kits();
                dk.company = "Gedmatch";
                dk.guid = kitNumber;
                dk.name = kitNumber;
                try
                {
                    dbAdmin.Add_DNAKit(dk);
                }
                catch
                {

                }
                // One pass per page of up to 5000 matches.
                do
                {

                    page++;
                    // Each page gets its own tries.
                    cntRequest = 0;
                    // This estimates the total for the progress bar before the real count is
                    // known. It assumes at least one more full page and never goes below 2000. For
                    // example, page 1 gives 10000 and page 2 gives 15000. The short-page check below puts the exact
                    // figure in its place once a short page arrives.
                    fullTot = limit * (page +1);
                    if (fullTot < 2000) fullTot = 2000;
                    // Page 1 starts at offset 0, page 2 at 5000 and page 3 at 10000.
                    offset = limit * (page - 1);
                    // Up to six tries, because the loop runs while cntRequest is at most 5. A
                    // "(408)" text ends the whole gather at once. An empty reply becomes null, so
                    // parsing throws and the try is repeated after a random wait of 5 to 10
                    // seconds.
                    do
                    {
                        try
                        {
                            json = doRequest(GMResource.MatchJSON.Replace("GMKIT", kitNumber).Replace("GMLIMIT", limit.ToString()).Replace("GMOFFSET", offset.ToString()), true);
                            if (json.Contains("(408)")) throw new Exception("Timed out.  Please retry later");
                            if (json.Equals(string.Empty)) json = null;
                            jMatch = Newtonsoft.Json.Linq.JObject.Parse(json);
                            // An error status is treated as a lost session: log in again and retry
                            // this page.
                            if (jMatch["Status"].ToString().Equals("Error"))
                            { 
                                Login(m_username, m_password);
                                jMatch = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (json == null) json = "";
                            if (json.Contains("(408)")) throw new Exception("Timed out.  Please retry later");
                            json = null;
                            jMatch = null;
                        }
                        if (jMatch == null)
                            Thread.Sleep(rdm.Next(5000, 10000));
                        cntRequest++;
                    } while ((cntRequest <= 5) && (jMatch == null));
                    // After six failed tries cntRequest is 6, so this throws to the outer handler,
                    // which logs it.
                    if (cntRequest >= 5 && jMatch == null) throw new Exception("Error gathering data");
                    if (jMatch["Status"].ToString().Equals("Error"))
                    {
                        throw new Exception("Error Gathering Data in response");
                    }
                    else
                    {
                        cnt = 0;
                        tot = jMatch["Data"].Count();
                        // A short page is the last one, so the real total replaces the estimate;
                        // 1200 rows on page 2 give 5000 + 1200 = 6200.
                        if(tot < limit) fullTot = (limit * (page-1)) + tot;
                        // Each row yields a GM_Kit and a GM_Match. A value that int.Parse or
                        // float.Parse can't read throws out of the page loop to the outer handler,
                        // which ends the gather but not the export.
                        foreach (JObject jm in jMatch["Data"])
                        {
                            GM_Kit gk = new GM_Kit();
                            gk.email = jm["email"].ToString();
                            gk.k2 = int.Parse(jm["k2"].ToString());
                            gk.kit_num = jm["kit_num"].ToString();
                            gk.mtHaplo = jm["MT_haplo"].ToString();
                            gk.name = jm["name"].ToString().Trim();
                            // A kit with a blank name falls back to its email, so exported names
                            // aren't empty.
                            if (gk.name.Length == 0) gk.name = gk.email;
                            gk.sex = jm["sex"].ToString();
                            gk.Source = jm["source"].ToString();
                            gk.WTId = int.Parse(jm["WikiTreeID"].ToString());
                            gk.WTNameID = jm["WikiTreeNameID"].ToString();
                            gk.YHaplo = jm["Y_haplo"].ToString();
                            // Writes go through _dbLock so they don't interleave with other writes
                            // on the shared database handle.
                            lock(_dbLock)
                               dbAdmin.AddGM_Kit(gk);
                            GM_Match gm = new GM_Match();
                            // The kit number is stored with spaces removed. The trimmed
                            // m_kitNumber is used as the ICW owner in GatherMatchICW.
                            gm.kita = kitNumber.Replace(" ", "");
                            gm.kitb = jm["kit_num"].ToString();
                            gm.shared = float.Parse(jm["shared_cm"].ToString());
                            gm.largest = float.Parse(jm["largest"].ToString());
                            gm.x_largest = float.Parse(jm["x_largest"].ToString());
                            gm.x_shared = float.Parse(jm["x_shared_cm"].ToString());
                            gm.gen = float.Parse(jm["gen"].ToString());
                            gm.matchdate = DateTime.Now;
                            lock (_dbLock)
                                dbAdmin.AddGM_Match(gm);
                            // Segments are fetched only for pairs that have none stored yet; any
                            // error is dropped so one match can't stop the rest.
                            if (RunChromo)
                            {
                                try
                                {
                                    if (!dbAdmin.GM_HasSegment(gm))
                                        GatherMatchSegment(token, progressReport, gm.kita, gk.kit_num);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            if (RunTree)
                            {
                                try
                                {
                                    // Only matches linked to a WikiTree profile id get a tree
                                    // load.
                                    if (gk.WTNameID.Length > 0)
                                    {
                                        GatherWikiTree(gk.WTNameID);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            if (RunICW)
                            {
                                try {
                                    // In-common matches are fetched once per match. GatherMatchICW marks
                                    // the pair as done so that later runs skip it.
                                    if (!dbAdmin.GM_HasICW(gm))
                                        GatherMatchICW(token, progressReport, gk.kit_num);
                                } catch (Exception) {
                                }
                            }
                            // The count runs across pages, so the third row of page 2 reports 5000
                            // + 2 = 5002 of fullTot.
                            UpdateProgress(token, progressReport, ((page-1) * limit) + cnt++, fullTot, "Retrieving GEDmatch Match Data");
                        }
                    }
                } while (tot >=limit);
                lock (_dbLock)
                {
                    dbAdmin.ResetDB();
                }
            }
            catch (OperationCanceledException)
            {
                // The page is told about the cancel, and the files are still written from what was
                // already stored.
                FinishProgress(progressReport, "Canceling Gathering Matches");
            }
            catch (Exception ex)
            {
                using (var sw = new StreamWriter(Path.Combine(ExportDir, "GEDmatchError.txt"), true))
                {
                    sw.WriteLine("Error gathering matches – " + ex.Message + " / " + ex.InnerException?.Message + " / " + ex.StackTrace);
                }
            }
            try
            {
                // Single quotes are doubled because the kit number is placed directly inside the
                // SQL text of the three export queries. Spaces are removed as they were when the
                // matches were stored.
                string sqlKit = (kitNumber ?? string.Empty).Replace(" ", "").Replace("'", "''");
                FinishProgress(progressReport, "Writing Match Files to " + ExportDir);
                // Exports this kit's matches sorted by gen descending. The nested replace
                // collapses spaces in names: four spaces become two after the first replace and
                // one after the second. A missing match date gets a fixed default.
                dbAdmin.exportToCSVfile<FTDNAMatch>(Path.Combine(ExportDir, kitNumber + "_GEDmatch_Matches.csv"), "select replace(replace(k.name,'   ',' '),'  ',' ') as \"Full_Name\", ifnull(strftime('%Y-%m-%d',matchdate / 10000000 - 62135596800,'unixepoch'),'2019-01-01') as \"Match_Date\", m.gen as \"Relationship_Range\",'' as \"Suggested_Relationship\", shared as \"Shared_cM\", largest as Longest_Block, '' as Known_Relationship, k.eMAIL as Email, '' as \"Ancestral\", k.yHAPLO as \"YDNA_Haplogroup\",  k.MtHAPLO as \"mtDNA_Haplogroup\", kitb as \"ResultID2\", '' as \"Notes\", k.name as \"Name\" from GM_Match m INNER JOIN GM_Kit k on m.kitb=k.kit_num LEFT JOIN GM_Kit k2 on k2.kit_num='" + sqlKit + "' where m.kita='" + sqlKit + "' order by m.gen desc");
                FinishProgress(progressReport, "Writing Chromosome Files to " + ExportDir);
                dbAdmin.ResetDB();
                // Segments are stored in both directions, so filtering on kita alone finds every
                // segment of this kit; trim on both kit columns lets padded kit numbers still
                // join.
                dbAdmin.exportToCSVfile<FTDNAChromo>(Path.Combine(ExportDir, kitNumber + "_ChromosomeBrowser.csv"), "select distinct ifnull(k2.name,s.kita) as Profile_Name, k.name as Full_Name, s.Chromosome, s.p1 as Start, s.p2 as End, s.cM, s.snps, k.kit_num as KitID from GM_Segment s INNER join gm_kit k on trim(s.kitb) = k.kit_num LEFT JOIN gm_kit k2 on trim(s.kita) = k2.kit_num where s.kita='" + sqlKit + "' order by chromosome, start, end");
                FinishProgress(progressReport, "Writing ICWFiles to " + ExportDir);
                dbAdmin.ResetDB();
                // The two joins to gm_match keep only in-common pairs where both kits are matches
                // of the exported kit; the cM totals are written as zero.
                dbAdmin.exportToCSVfile<FTDNAICW>(Path.Combine(ExportDir, kitNumber + "_ICW.csv"), "select distinct ifnull(k2.name,i.kita) as Profile_Name, ifnull(k.name, i.kitb) as Full_Name, 0 as Total_cM, 0 as Max_cM, k.email, i.kita as Profile_KitID, trim(i.kitb) as Match_KitID from GM_ICW i INNER join gm_kit k on trim(i.kitb) = k.kit_num INNER JOIN gm_kit k2 on trim(i.kita) = k2.kit_num INNER JOIN gm_match m on i.kita = m.kitb and m.kita='" + sqlKit + "' INNER JOIN gm_match m2 on i.kitb = m2.kitb and m2.kita='" + sqlKit + "'");
            }
            catch (Exception ex)
            {
                // The page shows the last progress message, so the failure is reported there
                // before the caller logs the exception.
                FinishProgress(progressReport, "Error Writing Files to " + ExportDir);
                throw ex;
            }
            FinishProgress(progressReport, "Finished Gathering Matches / Chromosomes / ICW and Writing Files to " + ExportDir);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Fetches the segment list for one kit pair and stores each segment twice with the kits
        /// swapped, so lookups by either kit find it. It uses the same six-try loop with a random
        /// pause of 5 to 10 seconds. A not-logged-in reply ends the call with nothing stored, and
        /// six failures throw to the caller.
        /// </summary>
        public void GatherMatchSegment(CancellationToken token, IProgress<ProgressClass> progressReport, string kitNumber, string matchNumber)
        {
            int step = 0;
            JObject jMatch;
            do
            {
                string json;
                try
                {
                    json = doRequest(GMResource.SegmentMatchJSON.Replace("GMKIT", kitNumber).Replace("GMMATCH", matchNumber), true);
                    if (json.Equals(string.Empty)) json = null;
                    // An empty reply was set to null above, so Contains throws here and the catch
                    // counts it as a failed try.
                    if (json.Contains("not logged in")) return;
                    jMatch = Newtonsoft.Json.Linq.JObject.Parse(json);
                }
                catch (Exception wex)
                {
                    json = null;
                    jMatch = null;
                }
                if (jMatch == null)
                    Thread.Sleep(rdm.Next(5000, 10000));
                step++;
            } while ((step <= 5) && (jMatch == null));
            if (step >= 5 && jMatch == null) throw new Exception("Error gathering data");
            JToken segs = jMatch["data"];
            // Each element of data holds one chromosome number in chr and a list of its segments;
            // positions come from the b37start and b37end fields.
            foreach (JObject o in segs)
            {
                foreach (JObject o1 in o["segments"])
                {
                    DatabaseCore.GM_Segment fs = new GM_Segment();
                    fs.chromosome = int.Parse(o["chr"].ToString());
                    fs.p1 = int.Parse(o1["b37start"].ToString());
                    fs.p2 = int.Parse(o1["b37end"].ToString());
                    fs.cm = float.Parse(o1["cM"].ToString());
                    fs.snps = int.Parse(o1["snps"].ToString());
                    fs.kita = kitNumber;
                    fs.kitb = matchNumber;
                    lock (_dbLock)
                        dbAdmin.AddGM_Segment(fs);
                    // The second row swaps kita and kitb on the same segment values.
                    fs.kita = matchNumber;
                    fs.kitb = kitNumber;
                    lock (_dbLock)
                        dbAdmin.AddGM_Segment(fs);
                }
            }
        }

        /// <summary>
        /// Treats the match list of one matched kit as that kit's in-common list. The first page of
        /// up to 5000 of its matches is read, each becomes a GM_ICW row with the matched kit as
        /// kita, and the rows are inserted in one batch. The pair of m_kitNumber and the matched
        /// kit is then marked through GM_UpdateICW, so GatherMatches skips it on later runs. All of
        /// this runs inside a transaction that the finally block always ends; cancellation is
        /// swallowed and other errors are appended to the log.
        /// </summary>
        public void GatherMatchICW(CancellationToken token, IProgress<ProgressClass> progressReport, string kitNumber)
        {
            try
            {
                dbAdmin.StartTransaction();
                string dsResponse = doRequest(GMResource.Match.Replace("GMKIT", kitNumber), true);

                int cnt = 0;
                string json = "";
                int cntRequest = 0;
                JObject jMatch = null;
                int limit = 5000;
                int offset = 0;
                int tot = 0;
                int page = 0;
                int fullTot = 100;
                // Only page 1 is requested here, so offset stays 0 and a kit with more than 5000
                // matches contributes its first 5000.
                page++;
                fullTot = limit * (page + 1);
                if (fullTot < 2000) fullTot = 2000;
                offset = limit * (page - 1);
                do
                {
                    try
                    {
                        json = doRequest(GMResource.MatchJSON.Replace("GMKIT", kitNumber).Replace("GMLIMIT", limit.ToString()).Replace("GMOFFSET", offset.ToString()), true);
                        if (json.Equals(string.Empty)) json = null;
                        jMatch = Newtonsoft.Json.Linq.JObject.Parse(json);
                        if (jMatch["Status"].ToString().Equals("Error"))
                        {
                            Login(m_username, m_password);
                            jMatch = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        json = null;
                        jMatch = null;
                    }
                    if (jMatch == null)
                        Thread.Sleep(rdm.Next(5000, 10000));
                    cntRequest++;
                } while ((cntRequest <= 5) && (jMatch == null));
                if (cntRequest >= 5 && jMatch == null) throw new Exception("Error gathering data");
                if (jMatch["Status"].ToString().Equals("Error"))
                {
                    throw new Exception("Error Gathering Data in response");
                }
                else
                {
                    cnt = 0;
                    tot = jMatch["Data"].Count();
                    if (tot < limit) fullTot = (limit * (page - 1)) + tot;
                    List<GM_ICW> ak = new List<GM_ICW>();
                    foreach (JObject jm in jMatch["Data"])
                    {
                        cnt++;
                        GM_ICW gk = new GM_ICW();
                        gk.kita = kitNumber;
                        gk.kitb = jm["kit_num"].ToString();
                        try
                        {
                            // A missing or unreadable shared_cm value is stored as 0 rather than
                            // dropping the row.
                            gk.totalCM = float.Parse(jm["shared_cm"].ToString());
                        }
                        catch
                        {
                            gk.totalCM = 0;
                        }
                        lock(_dbLock)
                            ak.Add(gk);
                        // The token is checked on each row so a cancel is seen during long lists.
                        // The exception is caught below, so the insert and the done mark are
                        // skipped.
                        if (this.doCancel) token.ThrowIfCancellationRequested();
                    }
                    dbAdmin.AddGM_ICW(ak);
                    GM_Match gm = new GM_Match();
                    gm.kita = m_kitNumber;
                    gm.kitb = kitNumber;
                    // The pair is marked only after the batch insert, so a failure above leaves it
                    // unmarked and it is fetched again on a later run.
                    dbAdmin.GM_UpdateICW(gm);
                }
            }
            catch (OperationCanceledException wex)
            {
            }
            catch (Exception wex)
            {
                using (var sw = new StreamWriter(Path.Combine(ExportDir, "GEDmatchError.txt"), true))
                {
                    sw.Write("Error Gathering GEDmatch ICW / " + wex.Message + wex.InnerException?.ToString() + " - " + wex.StackTrace);
                }
            }
            finally
            {
                dbAdmin.EndTransaction();
            }
            return;
        }

        /// <summary>
        /// Loads one WikiTree profile's tree by id and saves it. It does nothing once cancellation
        /// is requested on the class's token, and any error is swallowed so one bad tree doesn't
        /// stop the match loop.
        /// </summary>
        public void GatherWikiTree(string id)
        {
            if (token.IsCancellationRequested)
                return;

            try
            {
                // Each tree uses its own DGedcom, which saves into the same export folder and
                // database through its own connection, so the open batch is committed first.
                dbAdmin.EndTransaction();
                DGedcom dg = new DGedcom(ExportDir, dbName);
                dg.LoadWikiTree(id, "", "");
                dg.DGSaveToDB();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Bulk alternative to the per-match in-common fetch: it asks GEDmatch for an in-common
        /// report on m_kitNumber, so GatherMatches must have set that kit first. The "ICW" progress
        /// entry must already exist, because it is indexed before the try and a missing key throws
        /// to the caller.
        /// </summary>
        public void GatherICW(CancellationToken toke, IProgress<ProgressClass> progressReport)
        {
            PCValues["ICW"].cnt = 0;
            PCValues["ICW"].tot = 2;
            PCValues["ICW"].message = "Requesting ICW from GEDmatch";
            try
            {
                Random rdm = new Random();
                // Fixed nine-second pause before the report requests.
                Thread.Sleep(9000);
                string res = string.Empty;
                string ue = string.Empty;
                int step = 0;
                int limit = 25000;
                res = doRequest(GMResource.ICWStart, true);
                res = doRequest(GMResource.ICWStart2.Replace("GMKit", m_kitNumber).Replace("GMLIMIT", limit.ToString()), true);
                string statusRnd = string.Empty;
                // The status token is cut from the reply: from "statusRnd", past the next "=", up
                // to the following ";", then trimmed, so "statusRnd = 42;" gives "42". A reply
                // without these markers makes Substring throw, and the outer handler logs it.
                statusRnd = res.Substring(res.IndexOf("statusRnd"));
                statusRnd = statusRnd.Substring(statusRnd.IndexOf("="));
                statusRnd = statusRnd.Substring(1, statusRnd.IndexOf(";") - 1).Trim();
                // Up to six tries; an empty reply or an exception counts as a failure and waits 5
                // to 10 seconds.
                do
                {
                    try
                    {
                        ue = GMResource.ICWJSON.Replace("GMKit", m_kitNumber).Replace("GMLIMIT", limit.ToString()).Replace("GMSTATRND", statusRnd);
                        res = doRequest(ue, true);
                        if (res.Equals(string.Empty))
                            res = null;
                    }
                    catch (Exception ex)
                    {
                        res = null;
                    }
                    if (res == null)
                        Thread.Sleep(rdm.Next(5000, 10000));
                    step++;
                } while ((step <= 5) && (res == null));
                if ((step >= 5) && (res == null)) throw new Exception("Error gathering data");

                // Report text instead of JSON means the report failed; the progress shows the
                // failure and nothing is stored.
                if (res.StartsWith("Unable to read data"))
                {
                    PCValues["ICW"].cnt = 0;
                    PCValues["ICW"].tot = 0;
                    PCValues["ICW"].message = "Failure Getting ICW.  Please try again.";
                    return;
                }
                JObject jM = Newtonsoft.Json.Linq.JObject.Parse(res);
                JToken jA2 = jM["matchData"];
                totICW = jM["matchData"].Count();
                PCValues["ICW"].tot = totICW;
                cntICW = 0;
                // Each matchData entry names a pair of kits through kit1.ref_num and kit2.ref_num,
                // stored as one row in that direction. The progress count is set before the
                // increment, so it shows rows already stored.
                foreach (dynamic jt in jA2)
                {
                    PCValues["ICW"].cnt = cntICW;
                    DatabaseCore.GM_ICW gm = new GM_ICW();
                    gm.kita = (string)jt.kit1.ref_num;
                    gm.kitb = (string)jt.kit2.ref_num;
                    dbAdmin.AddGM_ICW(gm);
                    cntICW++;
                }
            }
            catch (Exception ex)
            {
                PCValues["ICW"].cnt = 0;
                PCValues["ICW"].tot = 2;
                PCValues["ICW"].message = "Failure Getting ICW.  Please try again.";
                using (var sw = new StreamWriter(Path.Combine(ExportDir, "GEDmatchError.txt"), true))
                {
                    sw.Write("Error Gathering GEDmatch ICW / " + ex.Message + ex.InnerException?.ToString() + " - " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Downloads the segment CSV for m_kitNumber as one file instead of making per-match calls.
        /// It waits, opens the segment page, polls for a download link, fetches the CSV that link
        /// points to and stores each row in both kit directions. It needs the "Chromosome" progress
        /// entry and the kit number, both set by GatherMatches.
        /// </summary>
        public void GatherSegment(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            PCValues["Chromosome"].cnt = 0;
            PCValues["Chromosome"].tot = 2;
            PCValues["Chromosome"].message = "Requesting Segments from GEDmatch";
            string crun = string.Empty;
            string res = string.Empty;
            try
            {
                Random rdm = new Random();
                Thread.Sleep(4000);
                int step = 0;
                int limit = 10000;
                res = doRequest(GMResource.SegmentStart, true);
                do
                {
                    try
                    {
                        res = doRequest(GMResource.SegmentJSON.Replace("GMKit", m_kitNumber).Replace("GMLIMIT", limit.ToString()), true);
                        if (res.Equals(string.Empty)) res = null;
                        // A reply starting with this text is treated as a failed try.
                        if (res.StartsWith("The remote server")) res = null;
                        else
                        {
                            int crunI = res.IndexOf("'/downloads/csvsegmatch");
                            // Without the link the page is not ready yet, so the try is retried.
                            if (crunI < 0) throw new Exception("No segment download link yet");
                            // The link runs from just after its opening quote to the closing
                            // quote, so "'/downloads/csvsegmatchX'" yields
                            // "/downloads/csvsegmatchX".
                            crun = res.Substring(crunI+1);
                            crun = crun.Substring(0, crun.IndexOf("'"));                          

                        }
                    }
                    catch(Exception ex)
                    {
                        res = null;
                    }
                    if (res == null)
                        Thread.Sleep(rdm.Next(5000, 10000));
                    step++;
                } while ((step <= 5) && (res == null));
                if ((step >= 5) && (res == null)) throw new Exception("Error gathering data");

                PCValues["Chromosome"].message = "Downloading Segments from GEDmatch";
                res = doRequest(GMResource.SegmentCSV.Replace("GMHTTPV", crun), true);
                // Drops the header row before the first newline; the empty entry left by that
                // newline is removed by the split.
                res = res.Substring(res.IndexOf("\n"));
                string[] lines = res.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                totSeg = lines.Length;
                PCValues["Chromosome"].tot = lines.Length;
                cntSeg = 0;
                PCValues["Chromosome"].message = "Processing Segments from GEDmatch";
                foreach (string s in lines)
                {
                    PCValues["Chromosome"].cnt = cntSeg;
                    try
                    {
                        // The columns used are 4 for the match kit, 5 chromosome, 6 start, 7 end,
                        // 8 cM and 9 SNPs. A short or unparsable line throws into the inner catch,
                        // which changes the message and moves on, so cntSeg can end below totSeg.
                        string[] a = s.Split(',');
                        GM_Segment fs = new GM_Segment();
                        fs.chromosome = int.Parse(a[5]);
                        fs.p1 = int.Parse(a[6]);
                        fs.p2 = int.Parse(a[7]);
                        fs.cm = float.Parse(a[8]);
                        fs.snps = int.Parse(a[9]);
                        fs.kita = m_kitNumber.Trim();
                        fs.kitb = a[4].Trim();
                        lock (_dbLock)
                            dbAdmin.AddGM_Segment(fs);
                        fs.kita = a[4].Trim();
                        fs.kitb = m_kitNumber;
                        lock (_dbLock)
                            dbAdmin.AddGM_Segment(fs);
                        cntSeg++;
                        PCValues["Chromosome"].cnt = cntSeg;
                        PCValues["Chromosome"].message = "Processing Segments from GEDmatch (" + cntSeg.ToString() + " of " + totSeg.ToString() + ")";
                    }
                    catch (Exception)
                    {
                        PCValues["Chromosome"].message = "Failed getting Segments.  Please retry again.";
                    }
                }
                PCValues["Chromosome"].message = "Finished Segments from GEDmatch";
            }
            catch (Exception ex)
            {
                using (var sw = new StreamWriter(Path.Combine(ExportDir, "GEDmatchError.txt"), true))
                {
                    // On a fatal error the progress is reset to 0 of 2 with a retry message before
                    // the details are appended to the log.
                    PCValues["Chromosome"].cnt = 0;
                    PCValues["Chromosome"].tot = 2;
                    PCValues["Chromosome"].message = "Failed getting Segments.  Please retry again.";
                    sw.Write("Error Gathering GEDmatch Segment / " + ex.Message + ex.InnerException?.ToString() + " - " + ex.StackTrace);
                }
            }
        }
    }
}
