/*
 * Pulls one user's DNA kits, matches, shared segments, in-common matches and linked tree persons
 * from a genealogy site into a local database through DBManager, then exports them as CSV reports.
 * Login must run first: it fills SiteID, KitID, the shared cookie jar and the pil kit list, and
 * GatherMatches and RunReport depend on all of them. GatherMatches pages through one kit's match
 * list and stores each match with its optional extra data. UpdateProgress commits the writes in
 * batches of transactions. RunReport later selects the stored rows by the kit's source id. Every
 * web call goes through doRequest, which turns a text request template into arguments for http,
 * and http shares the cookie jar and the adaptive Sleep delay across calls.
 */
using CsvHelper;
using DatabaseCore;
using HtmlAgilityPack;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace DNAParse
{
    /// <summary>
    /// Holds the per-session state (cookies, site id, kit list, throttle counters, database handle)
    /// in instance members that all methods read and write without locking, so one instance serves
    /// one sequence of Login, GatherMatches and RunReport.
    /// </summary>
    public class MHParse
    {
        private string dnaversion = "4.3.21";
        /// <summary>
        /// Base address for the kit upload call inside GatherMatches, resolved once when the
        /// instance is created.
        /// </summary>
        private string baseUrl = ElvoNo.CLM3D.ServiceAddress.Resolve("https://new.alnotro.example/");
        /// <summary>
        /// Kits found by Login. GatherMatches and RunReport look up the requested guid here, so a
        /// guid that Login did not list makes Find return null and the name lookup throw.
        /// GatherMatches also writes each kit's source id back onto its entry.
        /// </summary>
        public List<ProfileItem> pil = new List<ProfileItem>();
        /// <summary>
        /// Milliseconds paused before each in-common page request. http raises it after 429
        /// responses and lowers it again after runs of successful requests.
        /// </summary>
        public int Sleep { get; set; }
        /// <summary>
        /// Countdown of successful requests before http may shrink Sleep by 500 ms. It starts at
        /// 100 and is reset to 10 after every increase or decrease.
        /// </summary>
        public int sleepCnt = 100;

        public string ExportDir { get; set; }
        public string dbName { get; set; }
        public string CacheDir { get; set; }
        public bool Quick { get; set; }
        public string Filter { get; set; }
        public bool Skip { get; set; }
        /// <summary>
        /// Minimum shared cM applied in RunReport to the match, ancestor and in-common exports.
        /// With 0, the filters keep every row with a non-negative total.
        /// </summary>
        public float cM { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Site id read from the page shown after sign-in. It is substituted into the kit list,
        /// match, segment, in-common and tree request templates.
        /// </summary>
        public string SiteID { get; set; }
        /// <summary>
        /// A single jar used by every request, so cookies set during login carry into all later
        /// calls.
        /// </summary>
        private CookieContainer cookies;
        private string dnaAjaxAws = string.Empty;
        /// <summary>
        /// Row id returned when the login record is stored. Every match saved by GatherMatches is
        /// stamped with it.
        /// </summary>
        public int KitID { get; set; }
        
        private DBManager dbAdmin = new DBManager();
        private Random rdm = new Random();

        /// <summary>
        /// Cleared at the start of GatherMatches. The kit upload there runs only while it is
        /// non-empty.
        /// </summary>
        public string Token { get; set; }
        public string gmpId { get; set; }
        
        /// <summary>
        /// Offset and total of the current in-common page walk. GatherMatches sets them per match
        /// and resets the total after each one.
        /// </summary>
        private int subcnt = 0;
        private int subtot = 0;

        /// <summary>
        /// These flags select which per-match fetches GatherMatches performs. The two-argument
        /// constructor turns on in-common matches and segments and leaves trees off.
        /// </summary>
        public bool RunICW { get; set; }
        public bool RunChromo { get; set; }
        public bool RunTree { get; set; }
        public bool RunTriangulation { get; set; }
        /// <summary>
        /// Uses a fixed export folder and loads saved cookies from it, but never calls initDB. Any
        /// exception in the try block leaves an empty cookie jar, and Sleep starts at 10 ms either
        /// way.
        /// </summary>
        public MHParse()
        {
            try
            {
                ExportDir = "C:\\AlnoTro";
                if (!Directory.Exists(ExportDir)) Directory.CreateDirectory(ExportDir);
                // ReadCookiesFromDisk returns an empty jar when the file is missing, unreadable or
                // holds a disallowed type, so a first run still gets a usable container.
                cookies = ReadCookiesFromDisk(ExportDir + "Cookie.txt");
                Quick = false;
                Skip = false;
                cM = 0;
            }
            catch
            {
                cookies = new CookieContainer();
            }
            Sleep = 10;
            // Removes the old error log so the run starts with a fresh one. A failed delete, such
            // as a missing file, is ignored.
            try { System.IO.File.Delete(Path.Combine(ExportDir, "MHError.txt")); } catch { }
        }

        public void syncData(System.Threading.CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            try
            {

            }
            catch (Exception ex)
            {
            }
        }
        public void Close()
        {
        }

        /// <summary>
        /// Opens the named database under exportDir. A failure there is only recorded in Error and
        /// appended to the log, without throwing, so a caller must check Error to know the database
        /// is usable.
        /// </summary>
        public MHParse(string exportDir, string dbName)
        {
            cM = 0;
            try
            {
                cookies = new CookieContainer();
                // Accepts a file URI form of the folder by dropping its scheme prefix before the
                // directory is created.
                exportDir = exportDir.Replace("file://", "");
                ExportDir = exportDir;
                if (!Directory.Exists(ExportDir)) Directory.CreateDirectory(ExportDir);
            } catch { }

            try
            {
                dbAdmin.ExportDir = exportDir;
                dbAdmin.initDB(dbName, false);
                this.dbName = dbName;
            }
            catch (Exception ex)
            {
                Error = "Can't access database";
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "MHError.txt"), true)) { sw.Write("Can't access database"); }
            }
            // Unlike the parameterless constructor, this one sets Quick to true.
            Quick = true;
            Skip = false;
            RunICW = true;
            RunChromo = true;
            RunTree = false; //currently disabled
        }
        /// <summary>
        /// Imports shared segments from two exported CSV files. The match file first builds a
        /// name-to-id map. Then each chromosome row is tied to a match id and stored through
        /// AddMH_Chromo. Rows that fail to parse or cannot be mapped are skipped silently.
        /// Cancellation ends the import quietly, so the caller sees a normal return.
        /// </summary>
        public void LoadFiles(string fileMatch, string fileChromo, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            ProgressClass pc = new ProgressClass();
            pc.message = "Loading Match";
            progressReport.Report(pc);

            // Maps match name to the first column of its row. A name seen twice keeps the id from
            // its first row.
            Dictionary<string, string> Matches = new Dictionary<string, string>();

            using (var sr = new StreamReader(fileMatch))
            {
                using (var csv = new CsvReader(sr))
                {
                    // With the callback set to null, CsvHelper ignores malformed fields instead of
                    // throwing on them.
                    csv.Configuration.BadDataFound = null;
                    var records = csv.GetRecords<dynamic>();
                    int AddCnt = 0;
                    foreach (var record in records)
                    {
                        try
                        {
                            MH_Match m = new MH_Match();
                            // record.Name reads the Name column through the dynamic record. A row
                            // without that column throws and is dropped by the empty catch.
                            if (Matches.ContainsKey(record.Name))
                            {

                            }
                            else
                            {
                                Matches.Add(record.Name, csv.GetField(0).ToString());
                            }
                        } catch
                        {

                        }
                    }
                }
            }
            pc = new ProgressClass();
            pc.message = "Loading Chromo";
            progressReport.Report(pc);
            int cnt = 0;
            using (var sr = new StreamReader(fileChromo))
            {
                using (var csv = new CsvReader(sr))
                {
                    csv.Configuration.BadDataFound = null;
                    var records = csv.GetRecords<dynamic>();
                    foreach (var record in records)
                    {
                        // Cancellation is turned into a plain return, so already stored segments
                        // stay and no exception reaches the caller.
                        try
                        {
                            token.ThrowIfCancellationRequested();
                        } catch (Exception ex)
                        {
                            return;
                        }
                        try
                        {
                            MH_Chromo m = new MH_Chromo();
                            string dnamatchid;
                            try
                            {
                                // Prefers the file's own match id column. When it is empty or
                                // missing, the id comes from the match-file map by name, and an
                                // unknown name throws there and drops the row.
                                dnamatchid = csv.GetField<string>("DNA Match ID");
                                if (dnamatchid.Length <= 0) dnamatchid = Matches[csv.GetField("Match name")].ToString();
                            } catch 
                            {
                                dnamatchid = Matches[csv.GetField("Match name")].ToString();
                            }

                            if (dnamatchid.Length == 0)
                            {
                                continue;
                            }

                            // The dnamatch- prefix is nine characters long, which is the layout
                            // the substring offsets in GatherMatches and RunReport expect for
                            // stored guids.
                            m.guid = "dnamatch-" + dnamatchid;
                            m.chromosome = csv.GetField<int>("Chromosome");
                            m.cm = csv.GetField<float>("Centimorgans");
                            m.start = csv.GetField<int>("Start Location");
                            m.end = csv.GetField<int>("End Location");
                            m.snps = csv.GetField<int>("SNPs");
                            m.startrs = csv.GetField<string>("Start RSID");
                            m.endrs = csv.GetField<string>("End RSID");

                            dbAdmin.AddMH_Chromo(m);
                            pc = new ProgressClass();
                            // Counts only stored rows, because the increment happens after
                            // AddMH_Chromo has succeeded.
                            pc.message = "Loading Chromo " + (cnt+=1).ToString();
                            progressReport.Report(pc);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Signs in, reads the site id and the kit list, and records the kits and the login in the
        /// database. It returns true only when the sign-in JSON reports success. Any exception is
        /// written to the log with its stack trace and yields false. The calls share the cookie
        /// jar, so the steps must run in this order.
        /// </summary>
        public bool Login(string userName, string passWord)
        {
            try
            {
                dbAdmin.ResetDB();
                // Fetches the start page first, so the jar holds the site's initial cookies before
                // the credentials are posted.
                string html = doRequest(MHResource.Start, true);

                // Credentials
                Cookie cookie = new Cookie("loginFormCheckCookie", "1", "/", "www.myheritage.com");
                cookies.Add(cookie);

                // Both credentials are URL-escaped before substitution, so characters such as & or
                // = in a password cannot split the form body.
                string signInPostData = MHResource.Login.Replace("MHLOGIN", Uri.EscapeDataString(userName)).Replace("MHPASSWORD", Uri.EscapeDataString(passWord).Trim());

                html = doRequest(signInPostData, true);
                Newtonsoft.Json.Linq.JObject retJSON = Newtonsoft.Json.Linq.JObject.Parse(html);
                // Compares the success field as lower-case text, so both a JSON true and the
                // string True pass.
                if (retJSON["success"].ToString().ToLower().Equals("true"))
                {
                    html = doRequest(MHResource.LoginNext.Replace("MHNEXT", retJSON["url"].ToString()), true);
                    string userId = string.Empty;
                    // Takes the text between the first pair of quotes after the marker. id + 4
                    // only steps past the marker's first letters, so the value must not be
                    // preceded by another quote. For example, currentSiteId: "abc" yields abc. The
                    // same rule applies to the siteID fallback.
                    int id = html.IndexOf("currentSiteId");
                    if (id > 0)
                    {
                        userId = html.Substring(id + 4);
                        userId = userId.Substring(userId.IndexOf("\"") + 1);
                        userId = userId.Substring(0, userId.IndexOf("\""));
                    }
                    else
                    {
                        int id2 = html.IndexOf("siteID");
                        userId = html.Substring(id2 + 4);
                        userId = userId.Substring(userId.IndexOf("\"") + 1);
                        userId = userId.Substring(0, userId.IndexOf("\""));
                    }
                    SiteID = userId;


                    html = doRequest(MHResource.GetKits, true);
                    // "fg_token": is 11 characters long, so adding 12 also skips the value's
                    // opening quote. For example, "fg_token":"t1" yields t1. The token is needed
                    // for the kit-list request.
                    string fg_token = html.Substring(html.IndexOf("\"fg_token\":") + 12);
                    fg_token = fg_token.Substring(0, fg_token.IndexOf("\""));
                    html = doRequest(MHResource.GetKitList.Replace("MHFG_TOKEN", fg_token), true);
                    Newtonsoft.Json.Linq.JObject joMembers = Newtonsoft.Json.Linq.JObject.Parse(html);
                    // $..dna_kits searches the response recursively, so the kit list is found at
                    // whatever depth it is nested.
                    Newtonsoft.Json.Linq.JToken dnaMatches = joMembers.SelectToken("$..dna_kits");

                    // The list is rebuilt on every successful sign-in. A kit whose id is missing,
                    // or whose individual and member name are both missing, is skipped by the
                    // inner catch.
                    pil.Clear();
                    try
                    {
                        foreach (Newtonsoft.Json.Linq.JToken t in dnaMatches["data"])
                        {
                            try
                            {
                                ProfileItem pi = new ProfileItem();
                                pi.guid = t["id"].ToString();
                                try
                                {
                                    pi.name = t["individual"]["name"].ToString();
                                } catch
                                {
                                    // Falls back to the member's name when the kit has no
                                    // individual attached.
                                    pi.name = t["member"]["name"].ToString();
                                }
                                pil.Add(pi);
                                DNA_Kits kit = new DNA_Kits();
                                kit.company = "MyHeritage";
                                kit.guid = pi.guid;
                                kit.name = pi.name;
                                // Insert errors are ignored, so one kit that cannot be stored
                                // still stays in pil and does not stop the rest.
                                try { dbAdmin.Add_DNAKit(kit); } catch { }
                            }
                            catch
                            {

                            }
                        }

                    } catch
                    {

                    }

                    try
                    {
                        // Stores the login row. Its returned id becomes KitID for every match
                        // saved later. If the insert fails, KitID keeps its previous value.
                        DNA_Login dnaLog = new DNA_Login();
                        dnaLog.username = userName;
                        dnaLog.password = passWord;
                        dnaLog.company = "MyHeritage";
                        dnaLog.guid = SiteID;
                        dnaLog.created_date = DateTime.Now.ToString("MM/dd/yyyy");
                        KitID = dbAdmin.Add_DNALogin(dnaLog);
                    }
                    catch { }



                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message + " - " + ex.StackTrace;
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "MHError.txt"), true)) { sw.Write("Login Error - " + Error); }
                return false;
            }
        }
        /// <summary>
        /// Downloads every match of one kit page by page and stores each one with its optional
        /// segments, in-common matches and tree persons. It needs Login first for SiteID, KitID and
        /// the kit's entry in pil. Cancellation ends the run with a final progress message. Any
        /// other error on a match is logged and rethrown, which stops the whole run, and the
        /// finally block always ends the open transaction.
        /// </summary>
        public void GatherMatches(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            Token = "";
            dbAdmin.ResetDB();
            int offset = 0;
            int cnt = 0;
            // Starts equal to limit, so the count from the first page replaces it. The paging loop
            // runs until offset reaches it.
            int total = 50;
            int limit = 50;
            int relationshipCnt = 1;
            string Source = string.Empty;
            string memid = string.Empty;
            string countryCode = string.Empty;
            string strMatchPage = MHResource.MatchPageKit;
            string strMatchurl = MHResource.MatchListKit.Replace("MHSITEID", SiteID);
            string fg_token = string.Empty;
            string csrf = string.Empty;
            string testName = pil.Find(x => x.guid == guid).name;

            // The guid prefix picks how the templates are filled. Member ids drop the user- prefix
            // for MHMEMBER and use their own list template. Individual and kit ids fill MHKITID
            // and keep the SiteID-based list template.
            if (guid.StartsWith("user-"))
            {
                strMatchPage = strMatchPage.Replace("MHSITED", SiteID).Replace("MHMEMBER", guid.Replace("user-","")).Replace("MHSITEID","").Replace("MHIND","");
                string html = doRequest(strMatchPage, true);
                fg_token = html.Substring(html.IndexOf("\"fg_token\":") + 12);
                fg_token = fg_token.Substring(0, fg_token.IndexOf("\""));
                try
                {
                    // Skips the marker's 11 characters plus four more to reach the value. The
                    // token is optional, so any failure leaves it empty for the in-common
                    // template.
                    csrf = html.Substring(html.IndexOf("mhXsrfToken") + 15);
                    csrf = csrf.Substring(0, csrf.IndexOf("\""));
                } catch
                {
                    csrf = string.Empty;
                }
                strMatchurl = MHResource.MatchListM.Replace("MHFG_TOKEN", fg_token).Replace("MHMEMID", guid);

            }
            else if (guid.StartsWith("individual-"))
            {
                // Individual and kit guids are handled identically. Only the prefix test differs.
                strMatchPage = strMatchPage.Replace("MHSITED", "").Replace("MHMEMBER", "").Replace("MHSITEID", SiteID).Replace("MHIND", "").Replace("MHKITID",guid);
                string html = doRequest(strMatchPage, true);
                fg_token = html.Substring(html.IndexOf("\"fg_token\":") + 12);
                fg_token = fg_token.Substring(0, fg_token.IndexOf("\""));
                try
                {
                    csrf = html.Substring(html.IndexOf("mhXsrfToken") + 15);
                    csrf = csrf.Substring(0, csrf.IndexOf("\""));
                }
                catch
                {
                    csrf = string.Empty;
                }
                strMatchurl = strMatchurl.Replace("MHFG_TOKEN", fg_token).Replace("MHINDID", guid).Replace("MHDNAKIT",guid);

            }
            else if (guid.StartsWith("dnakit-"))
            {
                strMatchPage = strMatchPage.Replace("MHSITED", "").Replace("MHMEMBER", "").Replace("MHSITEID", SiteID).Replace("MHIND", "").Replace("MHKITID", guid);
                string html = doRequest(strMatchPage, true);
                fg_token = html.Substring(html.IndexOf("\"fg_token\":") + 12);
                fg_token = fg_token.Substring(0, fg_token.IndexOf("\""));
                try
                {
                    csrf = html.Substring(html.IndexOf("mhXsrfToken") + 15);
                    csrf = csrf.Substring(0, csrf.IndexOf("\""));
                }
                catch
                {
                    csrf = string.Empty;
                }
                strMatchurl = strMatchurl.Replace("MHFG_TOKEN", fg_token).Replace("MHINDID", guid).Replace("MHDNAKIT",guid);

            }

            try
            {
                do
                {
                    // offset is advanced before the request, so the loop test offset < total
                    // already counts the page being fetched. For example, with 120 matches the
                    // pages start at 0, 50 and 100, after which offset is 150 and the loop ends.
                    string sUrl = strMatchurl.Replace("MHOFFSET", offset.ToString()).Replace("MHLIMIT", limit.ToString());
                    offset += limit;
                    int loopcnt = 1;
                    string html = string.Empty;
                    Newtonsoft.Json.Linq.JObject joMembers = new Newtonsoft.Json.Linq.JObject();
                    // Retries while the response is missing or not JSON. After failed attempt n it
                    // waits a random 1000n to 2000n ms, so the third failure waits 3 to 6 s. The
                    // loopcnt++ < 15 test allows at most 15 attempts.
                    do
                    {
                        try
                        {
                            html = doRequest(sUrl, true);
                            joMembers = Newtonsoft.Json.Linq.JObject.Parse(html);

                        }
                        catch (Exception ex)
                        {
                            joMembers = null;
                        }

                        if (joMembers == null) System.Threading.Thread.Sleep(rdm.Next(1000 * loopcnt, 2000 * loopcnt));
                    } while (joMembers == null && loopcnt++ < 15);
                    if (html.Equals("[TIMEDOUT]"))
                    {
                        continue;
                    }
                    // A page that never parsed is logged with the already advanced offset and
                    // skipped, so its matches are missing from this run.
                    if (joMembers == null)
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "MHError.txt"), true)) { sw.Write("Problems on page " + offset.ToString()); }
                        continue;
                    }
                    
                    Newtonsoft.Json.Linq.JToken dnaMatches = joMembers.SelectToken("$..dna_matches");
                    // The count comes from the first page. Later pages overwrite it only while it
                    // is still 50 or less.
                    if (total <= 50)
                    {
                        { total = dnaMatches["count"].ToObject<int>(); }
                    }
                    foreach (Newtonsoft.Json.Linq.JToken t in dnaMatches["data"])
                    {
                        // Reports progress and commits the previous batch before each match. This
                        // is also where cancellation is checked.
                        UpdateProgress(token, progressReport, cnt++, total, "Loading Data");

                        try
                        {
                            int treeid = 0;
                            MH_Match dbMatch = new MH_Match();
                            dbMatch.kitId = KitID;
                            dbMatch.guid = t["id"].ToString();
                            //get source ID as we don't have it 
                            if (Source.Equals(string.Empty))
                            {
                                Source = dbMatch.guid.Substring(9, 38);
                                // The id is stored on the kit entry so that RunReport can filter
                                // by it later.
                                pil.Find(x => x.guid == guid).source = Source;
                                gmpId = Source;

                                // add it to the website
                                dynamic jsrMatch = new System.Dynamic.ExpandoObject();
                                jsrMatch.Token = Token;
                                jsrMatch.KitIdentifier = Source;
                                jsrMatch.FullName = testName;
                                jsrMatch.Company = "MyHeritage";

                                if (Token.Length > 0)
                                {
                                    
                                    try
                                    {
                                        // The upload result is discarded and its errors are
                                        // swallowed, so a failed upload cannot stop the gathering.
                                        dynamic dbo = DGC.DGHelper.PostAsJsonAsync(baseUrl + "Kit/Insert", jsrMatch);
                                    } catch
                                    {

                                    }


                                }
                        
                            }


                            //get person - when private set to null
                            Newtonsoft.Json.Linq.JToken Person = null;
                            // Picks the profile that describes the match: the linked tree person
                            // when present, else the member account, else the submitter. With none
                            // of these, the match is skipped and nothing is stored for it.
                            if (t["other_dna_kit"]["associated_individual"].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                            {
                                //no associated individual
                                if (t["other_dna_kit"]["member"].Type != Newtonsoft.Json.Linq.JTokenType.Null) Person = t["other_dna_kit"]["member"];
                                else if (t["other_dna_kit"]["submitter"].Type != Newtonsoft.Json.Linq.JTokenType.Null) Person = t["other_dna_kit"]["submitter"];
                            } else
                            {
                                //have associated field
                                Person = t["other_dna_kit"]["associated_individual"];
                            }
                            if (Person == null)
                            {
                                continue;
                            }

                            try
                            {
                                dbMatch.name = Person["name"].ToString();
                            }  catch
                            {
                                dbMatch.name = "Unknown";
                            }
                            dbMatch.first_name = Person.Value<string>("first_name") ?? "";
                            // Private profiles are marked by a name prefix. Setting first_name to
                            // that prefix makes the surname split below remove it.
                            if (dbMatch.name.StartsWith("<private>")) dbMatch.first_name = "<private>"; 

                            // The surname is the full name with the first name removed and
                            // trimmed. Without a first name, the surname is left empty.
                            if (dbMatch.first_name.Length > 0) dbMatch.last_name = dbMatch.name.ToString().Replace(dbMatch.first_name, "").Trim(); else dbMatch.last_name = "";
                            if (dbMatch.last_name.StartsWith("\""))
                            {
                                // Drops a leading quoted nickname. For example, for Ann "Annie"
                                // Smith with first name Ann, the rest is "Annie" Smith. The
                                // closing quote sits at index 5 of the text after the opening
                                // quote, 5 + 2 = 7 skips past it, and Smith remains.
                                int la = dbMatch.last_name.Substring(1).IndexOf("\"") + 2;
                                dbMatch.last_name = dbMatch.last_name.Substring(la).Trim();
                            }

                            dbMatch.age = Person.Value<string>("age_group") ?? "";
                            dbMatch.birth_place = Person.Value<string>("birth_place") ?? "";
                            dbMatch.gender = Person.Value<string>("gender") ?? "";
                            dbMatch.country = Person.Value<string>("country") ?? "";

                            // Tree owner details are optional. A missing level throws and stops
                            // the assignments at that point, leaving the person's own country in
                            // place if the throw comes before the country line.
                            try
                            {
                                dbMatch.creatorid = Person["tree"]["site"]["creator"]["id"].ToString();
                                dbMatch.manager = Person["tree"]["site"]["creator"]["name"].ToString();
                                dbMatch.contact_manager = Person["tree"]["site"]["creator"]["id"].ToString();
                                dbMatch.country = Person["tree"]["site"]["creator"]["country"].Value<string>() ?? "";
                            } catch
                            {

                            }

                            // A match counts as having a tree only if the person link, the tree
                            // size and the tree link are all present. Each tree URL gets a row in
                            // MH_Tree, and treeid links the ancestors stored further down.
                            try
                            {
                                dbMatch.person_url = Person["link_in_pedigree_tree"].ToString();
                                dbMatch.tree_size = Person["tree"]["individual_count"].ToObject<int>();
                                dbMatch.tree_url = Person["tree"]["link"].ToString();
                                //start getting the associated tree
                                MH_Tree tr = new MH_Tree();
                                tr.treeurl = dbMatch.tree_url;
                                treeid = dbAdmin.AddMH_Tree(tr);
                                

                                dbMatch.has_tree = true;
                            } catch
                            {
                                dbMatch.has_tree = false;
                            }

                            // Takes the first refined relationship. A match without one throws,
                            // and the per-match catch logs and rethrows it, ending the run.
                            dbMatch.estimated_relationship = t["refined_dna_relationships"][0]["relationship_degree"].ToString();
                            dbMatch.totalCM = t["total_shared_segments_length_in_cm"].ToObject<float>();
                            dbMatch.percent_shared = t["percentage_of_shared_segments"].ToObject<float>();
                            dbMatch.num_segments = t["total_shared_segments"].ToObject<int>();
                            dbMatch.smart_matches = 0;
                            dbMatch.shared_surnames = "";
                            dbMatch.surnames = "";
                            dbMatch.notes = "";

                            int newid = dbAdmin.AddMH_Match(dbMatch);

                            // Segments are fetched only when none are stored yet for this guid and
                            // the match shares more than zero cM.
                            if (RunChromo && !dbAdmin.MH_HasChromo(dbMatch.guid) && dbMatch.totalCM > 0)
                            {
                                // running chromosome match
                                try
                                {
                                    UpdateProgress(token, progressReport, cnt - 1, total, "Loading Data - Chromosome");

                                    string beginChromo = string.Empty;
                                    Newtonsoft.Json.Linq.JObject joChromo = new Newtonsoft.Json.Linq.JObject();

                                    string sChromo = MHResource.Chromo.Replace("MH_FG_TOKEN", fg_token).Replace("MHDNAMATCHID", dbMatch.guid).Replace("MHSITEID", SiteID);
                                    loopcnt = 1;
                                    do
                                    {
                                        try
                                        {
                                            beginChromo = doRequest(sChromo, true);
                                            joChromo = Newtonsoft.Json.Linq.JObject.Parse(beginChromo);
                                        }
                                        catch (Exception ex)
                                        {
                                            joChromo = null;
                                        }
                                        if (joChromo == null) System.Threading.Thread.Sleep(rdm.Next(1000 * loopcnt, 2000 * loopcnt));
                                    } while (joChromo == null && loopcnt++ < 15);
                    

                                    // After 15 failed attempts this throws into the local catch,
                                    // which logs it and moves on to the in-common step for the
                                    // same match.
                                    if (joChromo == null)
                                    {
                                        throw new Exception("Problems on segments of " + dbMatch.guid);
                                    }
                                    // SelectTokens can return several data arrays, and segments
                                    // from all of them are stored.
                                    var Chromo = joChromo.SelectTokens("$..dna_shared_segments.data");

                                    foreach (var chromoSet in Chromo)
                                    {
                                        foreach (var c in chromoSet)
                                        {
                                            MH_Chromo mc = new MH_Chromo();
                                            mc.guid = dbMatch.guid;
                                            mc.chromosome = c["chromosome_id"].ToObject<int>();
                                            mc.cm = c["length_in_centimorgans"].ToObject<float>();
                                            mc.start = c["start_position"].ToObject<int>();
                                            mc.end = c["end_position"].ToObject<int>();
                                            mc.snps = c["snp_count"].ToObject<int>();
                                            mc.startrs = c["start_rsid"].ToString();
                                            mc.endrs = c["end_rsid"].ToString();
                                            dbAdmin.AddMH_Chromo(mc);
                                        }
                                    }
                                }
                                catch (OperationCanceledException ex2)
                                {
                                    throw ex2;
                                }
                                catch (Exception ex)
                                {
                                    using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "MHError.txt"), true)) { sw.Write("Error " + ex.Message + " - " + ex.StackTrace); }
                                }

                            }
                            // In-common matches are fetched unless MH_HasICW reports this guid as
                            // already done.
                            if (RunICW && !dbAdmin.MH_HasICW(dbMatch.guid))
                            {
                                // runnig ICW match
                                try
                                {
                                    UpdateProgress(token, progressReport, cnt - 1, total, "Loading Data - ICW");
                                    // The page size is ten, and the loop also stops once icwcnt
                                    // reaches ten, so each match gets one page request.
                                    int icwoffset = 10;
                                    int icwcnt = 0;
                                    int icwtotal = icwoffset;

                                    do
                                    {
                                        // Sleep is the adaptive delay that http enlarges after 429
                                        // responses, so this pause grows when the site pushes
                                        // back.
                                        Thread.Sleep(Sleep);

                                        // MEMID is replaced after MHMEMID has already been filled
                                        // with SiteID, so it only hits a bare MEMID placeholder,
                                        // which gets the guid without its user- prefix.
                                        string sICW = MHResource.ICWShared.Replace("MH_FG_TOKEN", fg_token).Replace("MHSITEID", SiteID).Replace("MHMEMID", SiteID).Replace("MHDNAMATCHID", dbMatch.guid).Replace("MHOFFSET", icwcnt.ToString()).Replace("MHLIMIT", icwoffset.ToString()).Replace("MEMID", guid.Replace("user-", ""));
                                        sICW = sICW.Replace("MHCSRF", csrf);
                                        icwcnt += icwoffset;
                                        subcnt = icwcnt;
                                        string iIcw = string.Empty;
                                        Newtonsoft.Json.Linq.JObject joIcw = new Newtonsoft.Json.Linq.JObject();
                                        loopcnt = 1;
                                        do
                                        {
                                            try
                                            {
                                                iIcw = doRequest(sICW, true);
                                                joIcw = Newtonsoft.Json.Linq.JObject.Parse(iIcw);

                                            }
                                            catch (Exception ex)
                                            {
                                                joIcw = null;
                                            }

                                            if (joIcw == null) System.Threading.Thread.Sleep(rdm.Next(1000 * loopcnt, 2000 * loopcnt));
                                        } while (joIcw == null && loopcnt++ < 15);


                                        // continue in a do-while jumps to the loop test, so a page
                                        // that never parsed simply ends this match's walk once
                                        // icwcnt has reached ten.
                                        if (joIcw == null)
                                        {
                                            continue;
                                        }

                                        Newtonsoft.Json.Linq.JToken dnaIcw = joIcw.SelectToken("$..dna_shared_matches");
                                        // The count is read on the first page only. If it is
                                        // missing, the raw response is logged and the page is
                                        // skipped.
                                        if (icwtotal <= icwoffset)
                                        {
                                            try
                                            {
                                                icwtotal = dnaIcw["count"].ToObject<int>();
                                            } catch (Exception ex)
                                            {
                                                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "MHError.txt"), true)) { sw.Write("Potential issue " + ex.Message + " - " + ex.StackTrace + " / " + iIcw); }
                                                continue;
                                            }
                                            subtot = icwtotal; 
                                        }
                                        foreach (Newtonsoft.Json.Linq.JToken tIcw in dnaIcw["data"])
                                        {
                                            MH_ICW mi = new MH_ICW();
                                            string full = tIcw["other_dna_match"]["id"].ToString();

                                            // The other match's id uses the same layout as a match
                                            // guid: id1 takes the 38 characters starting at index
                                            // 48, and id2 the 38 characters starting at index 9.
                                            mi.id1 = full.Substring(48, 38);
                                            mi.id2 = full.Substring(9, 38);
                                            mi.num_segments = 0;
                                            mi.percent_shared = tIcw["other_dna_match"]["percentage_of_shared_segments"].ToObject<float>();
                                            mi.totalCM = tIcw["other_dna_match"]["total_shared_segments_length_in_cm"].ToObject<float>();
                                            // Triangulation data is optional. The stored values
                                            // are the intersected segment count and the sum of
                                            // their lengths, or zeros when they are absent. For
                                            // example, segments of 12.5 and 8 cM give triTotalCM
                                            // 20.5.
                                            try
                                            {
                                                mi.triSegments = tIcw["dna_matches_cluster"]["dna_intersected_segments"]["count"].ToObject<int>();
                                                var iCh = tIcw["dna_matches_cluster"]["dna_intersected_segments"].SelectToken("$..data");
                                                mi.triTotalCM = 0;
                                                foreach (var ich in iCh)
                                                {
                                                    mi.triTotalCM += ich["length_in_centimorgans"].ToObject<float>();
                                                }
                                            }
                                            catch
                                            {
                                                mi.triTotalCM = 0;
                                                mi.triSegments = 0;
                                            }


                                            dbAdmin.AddMH_ICW(mi);
                                        }
                                        // Checked after each page so that cancellation can stop a
                                        // walk between requests.
                                        token.ThrowIfCancellationRequested();
                                    } while (icwcnt < icwtotal && icwcnt < 10);
                                    // The match is marked done only when the advanced offset
                                    // equals the reported count. After the single page, that
                                    // offset is ten.
                                    if (icwcnt == icwtotal) dbAdmin.MH_UpdateICW(dbMatch.guid);
                                }
                                catch (OperationCanceledException ex2)
                                {
                                    throw ex2;
                                }
                                catch (Exception ex)
                                {
                                    using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "MHError.txt"), true)) { sw.Write("Error " + ex.Message + " - " + ex.StackTrace); }
                                }

                            }
                            subtot = 0;
                            relationshipCnt += 1;
                            // Tree persons are fetched only when trees are enabled, the match has
                            // a tree, and none are stored yet for its guid.
                            if (RunTree && dbMatch.has_tree && !dbAdmin.MH_HasTree(dbMatch.guid))
                            {
                                // runnig Tree match
                                try
                                {
                                    UpdateProgress(token, progressReport, cnt - 1, total, "Loading Data - Tree");

                                    string trb = dbMatch.person_url;
                                    // The part of the person link before ? serves as the tree
                                    // base. Without a ?, IndexOf returns -1 and Substring throws,
                                    // which is logged for this match only.
                                    string trt = trb.Substring(0, trb.IndexOf("?"));
                                    string strTreeStart = MHResource.TreeStart.Replace("MH_FG_TOKEN", fg_token).Replace("MHSITEID", SiteID).Replace("MHTREE", dbMatch.person_url).Replace("MHPAGE", 1.ToString());
                                    string strTreejson = MHResource.TreeJson.Replace("MH_FG_TOKEN", fg_token).Replace("MHSITEID", SiteID).Replace("MHTREEBASE", trt).Replace("MHPAGE", 1.ToString()).Replace("MHTREE", dbMatch.person_url);

                                    string trResponse = string.Empty;
                                    Newtonsoft.Json.Linq.JObject jsoTreeStart = new Newtonsoft.Json.Linq.JObject();
                                    loopcnt = 1;
                                    do
                                    {
                                        try
                                        {
                                            trResponse = doRequest(strTreejson, true);
                                            jsoTreeStart = Newtonsoft.Json.Linq.JObject.Parse(trResponse);

                                        }
                                        catch (Exception ex)
                                        {
                                            jsoTreeStart = null;
                                        }

                                        if (jsoTreeStart == null) System.Threading.Thread.Sleep(rdm.Next(1000 * loopcnt, 2000 * loopcnt));
                                    } while (jsoTreeStart == null && loopcnt++ < 15);


                                    // Stores persons only from a JSON reply that is neither an
                                    // HTML page nor one of the marker strings from http, and marks
                                    // the tree done afterwards.
                                    if ((jsoTreeStart != null) && (trResponse != null) && (!trResponse.StartsWith("<!DOCTYPE")) && (!trResponse.StartsWith("[TREETIMEOUT]")) && (!trResponse.StartsWith("[NOTFOUND]")))
                                    {
                                        var trIndiv = jsoTreeStart.SelectToken("$..data.persons");
                                        foreach (Newtonsoft.Json.Linq.JToken trInd in jsoTreeStart["data"]["persons"])
                                        {
                                            MH_Ancestors ma = new MH_Ancestors();
                                            // treeid comes from the MH_Tree row created for this
                                            // match's tree URL, tying each person to that tree for
                                            // the report join.
                                            ma.TreeId = treeid;
                                            ma.birthdate = trInd.Value<string>("birthDate") ?? "";
                                            ma.deathdate = trInd.Value<string>("deathDate") ?? "";
                                            ma.fatherId = trInd.Value<string>("fatherId") ?? "";
                                            ma.motherId = trInd.Value<string>("motherId") ?? "";
                                            ma.personId = trInd.Value<string>("id") ?? "";
                                            ma.given = trInd.Value<string>("firstName") ?? "";
                                            ma.surname = trInd.Value<string>("lastName") ?? "";
                                            ma.gender = trInd.Value<string>("gender") ?? "";
                                            ma.matchid = trInd.Value<string>("memberId") ?? "";
                                            ma.dnaLink = trInd.Value<string>("dnaMatchesLink") ?? "";
                                            ma.birthplace = "";
                                            ma.deathplace = "";
                                            ma.relid = "";

                                            dbAdmin.AddMH_Ancestors(ma);
                                        }
                                        dbAdmin.MH_UpdateTree(dbMatch.guid);
                                    }

                                }
                                catch (OperationCanceledException ex2)
                                {
                                    throw ex2;
                                }
                                catch (Exception ex)
                                {
                                    using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "MHError.txt"), true)) { sw.Write("Error " + ex.Message + " - " + ex.StackTrace); }
                                }

                            }
                        } catch (OperationCanceledException ex2)
                        {
                            throw ex2;
                        }
                        catch (Exception ex)
                    {
                            // Any non-cancellation error on a match is logged here and rethrown,
                            // which ends the whole paging loop.
                            using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "MHError.txt"), true)) { sw.Write("Error " + ex.Message + " - " + ex.StackTrace); }
                            throw ex;
                        }
                    }
                } while (offset < total);
            }
            catch (OperationCanceledException ex3)
            {
                // Cancellation is not rethrown. It ends with a full progress report and a commit
                // of the open transaction.
                FinishProgress(progressReport, "Canceling Loading Data");
            }
            catch (Exception ex2)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "MHError.txt"), true)) { sw.Write("Error " + ex2.Message + " - " + ex2.StackTrace); }
                throw ex2;
            }
            finally
            {
                try
                {
                    // Commits whatever the last UpdateProgress batch holds, whether the run ended
                    // normally, by cancellation or by an error.
                    dbAdmin.EndTransaction();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Exports one kit's stored data as five CSV files: matches, ancestors, the match list,
        /// chromosome segments and in-common pairs. It needs the source id that GatherMatches put
        /// on the kit's pil entry, because rows are chosen by comparing substr(guid,10,38) with it.
        /// Errors are logged and not rethrown, so the files after a failed export are not written.
        /// </summary>
        public void RunReport(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            dbAdmin.ResetDB();
            string Source = pil.Find(x => x.guid == guid).source;
            string testName = pil.Find(x => x.guid == guid).name;
            // Quotes are stripped because the id is pasted into the SQL text between quotes. A
            // null source becomes an empty string.
            Source = (Source ?? string.Empty).Replace("'", "").Replace("\"", "");
            
            try
            {
                // The progress totals switch from 6 to 5 partway through. Step 1 of 6 shows 16
                // percent, and step 3 of 5 shows 60.
                UpdateProgress(token, progressReport, 0, 6, "Preparing Match File");
                // Spaces become underscores and apostrophes vanish before FixFileName handles the
                // remaining reserved characters. For example, Jo O'Neil becomes MH_Jo_ONeil.
                testName = FixFileName("MH_" + testName.Replace(" ", "_").Replace("'", ""));
                // SQLite substr counts from 1, so positions 10 and 49 match the C# offsets 9 and
                // 48 used when the matches were stored.
                string csv2 = "select substr(guid,10,38) as testid, substr(guid,49,38) as matchid, name as name, manager as admin, tree_size as people, estimated_relationship as range, 0 as confidence, totalcm as sharedCM, num_segments as sharedSegments,'' as lastlogin, '' as starred, '' as viewed, '' as private, '' as hint, '' as archived, '' as note, '' as imageurl, '' as profileurl, tree_url as treeurl, CURRENT_DATE as scanned, '' as membersince, '' as ethnicregions, '' as ethnictraceregions, '' as matchurl from mh_match";


                // cM is appended as text. For example, cM 7.5 gives the condition totalcm >= 7.5,
                // and with cM 0 no threshold is added.
                if (cM > 0) csv2 += " where substr(guid,10,38) = \"" + Source + "\" and totalcm >= " + cM + " order by totalcm desc, id ";
                else csv2 += " where substr(guid,10,38) = \"" + Source + "\" order by totalcm desc, id ";


                string Output = Path.Combine(ExportDir, "m_" + testName + ".csv");
                dbAdmin.exportToCSVfile<AncestryMatch>(Output, csv2);

                UpdateProgress(token, progressReport, 1, 6, "Preparing Ancestor File");
                dbAdmin.ResetDB();
                // kitno,matchid,name,admin,surname,given,birth,death,bplace,dplace
                csv2 = "select substr(guid,10,38) as testid, substr(guid,49,38) as matchid, name as name, manager as admin, surname as surname, given as given, birthdate, deathdate, birthplace, deathplace, 0 as relid, 'MyHeritage' as source from MH_Match mg INNER JOIN MH_Tree mt on mt.treeurl = mg.tree_url INNER JOIN MH_Ancestors ma on ma.treeid=mt.id";
                if (cM > 0) csv2 += " where substr(guid,10,38) = '" + Source + "' and totalcm >= " + cM + " order by totalcm desc, mt.id ";
                else csv2 += " where substr(guid,10,38) = '" + Source + "' order by totalcm desc, mt.id ";

                // testName already starts with MH_, so for Jo the file is named a_MH_MH_Jo.csv.
                Output = Path.Combine(ExportDir, "a_MH_" + testName.Replace(" ", "_").Replace("'", "") + ".csv");
                dbAdmin.exportToCSVfile<AncestryTree>(Output, csv2);

                UpdateProgress(token, progressReport, 2, 6, "Preparing Matches File");
                dbAdmin.ResetDB();
                // Longest_Block is the largest stored segment of each match, or null when no
                // segments were fetched. This export and the chromosome export ignore cM.
                dbAdmin.exportToCSVfile<FTDNAMatch>(Path.Combine(ExportDir, testName + "_Matches.csv"), "select  name as Full_Name, strftime('%m/%d/%Y',ifnull(createddate,CURRENT_DATE)) as Match_Date, estimated_relationship as Relationship_Range, '' as Suggested_Relationship, totalcm as Shared_cM, (select max(cm) from mh_chromo mc where mc.guid = mh_match.guid) as Longest_Block, '' as Known_Relationship, '' as email, '' as Ancestral , '' as yHaplo, '' as mtHaplo, substr(guid,49,38) as ResultID2, '' as Notes, name as Name from mh_match where substr(guid,10,38) = '" + Source + "' order by totalcm desc, id ");

                UpdateProgress(token, progressReport, 3, 5, "Preparing Chromosome File");
                dbAdmin.ResetDB();
                // The left join keeps segments whose match row is missing, listing them with an
                // empty name.
                dbAdmin.exportToCSVfile<FTDNAChromo>(Path.Combine(ExportDir, testName + "_ChromosomeBrowser.csv"), "select '" + testName + "' as Profile_Name, name as 'Full_Name', chromosome as Chromosome, start as Start, end as End, cm as cM, snps as SNPS, substr(mc.guid,49,38) as KitID from mh_chromo mc left join mh_match mm on mc.guid = mm.guid where substr(mc.guid,10,38) = \"" + Source + "\" order by totalcm desc, mm.id ");

                UpdateProgress(token, progressReport, 4, 5, "Preparing ICW File");
                dbAdmin.ResetDB();
                // The four unions collect each in-common pair whose id1 or id2 is one of this
                // kit's matches, in both orders. The two outer joins keep only pairs where both
                // ids are matches of this kit and take their names from mh_match.
                csv2 = @"select distinct m1.name as Profile_Name, m2.name as Full_Name, Total_cM, Max_cM, '' as Email, Profile_KitID, Match_KitID 
                        from
                        (select mi.totalCM as Total_cM, 0 as Max_cM, id1 as 'Profile_KitID', id2 as Match_KitID 
                        from mh_match mm
                        inner join mh_icw mi on substr(mm.guid, 49, 38) = mi.id1
                        where substr(mm.guid, 10, 38) ='" + Source + @"' and mi.totalCM >= " + cM + @"
                        union select distinct mi.totalCM as Total_cM, 0 as Max_cM, id1 as 'Profile_KitID', id2 as Match_KitID
                        from mh_match mm
                        inner join mh_icw mi on substr(mm.guid, 49, 38) = mi.id2
                        where substr(mm.guid, 10, 38) = '" + Source + @"' and mi.totalCM >= " + cM + @"
                        union select mi.totalCM as Total_cM, 0 as Max_cM, id2 as 'Profile_KitID', id1 as Match_KitID
                        from mh_match mm
                        inner join mh_icw mi on substr(mm.guid, 49, 38) = mi.id1
                        where substr(mm.guid, 10, 38) = '" + Source + @"' and mi.totalCM >= " + cM + @"
                        union select mi.totalCM as Total_cM, 0 as Max_cM, id2 as 'Profile_KitID', id1 as Match_KitID
                        from mh_match mm
                        inner join mh_icw mi on substr(mm.guid, 49, 38) = mi.id2
                        where substr(mm.guid, 10, 38) = '" + Source + @"' and mi.totalCM >= " + cM + @"
                        )
                        INNER JOIN(select distinct substr(mm.guid,49,38) guid, name from mh_match mm where substr(mm.guid, 10, 38) = '" + Source + @"') m1 on profile_KitID = m1.guid
                        INNER JOIN(select distinct substr(mm.guid,49,38) guid, name from mh_match mm where substr(mm.guid, 10, 38) = '" + Source + @"') m2 on Match_KitID = m2.guid ";
                // Line breaks are stripped so the query is a single line. The indentation left
                // between the former lines still separates the SQL tokens.
                csv2 = csv2.Replace("\n", "");

                dbAdmin.exportToCSVfile<FTDNAICW>(Path.Combine(ExportDir, testName + "_ICW.csv"), csv2);

                dbAdmin.ResetDB();
                UpdateProgress(token, progressReport, 5, 5, "Completed All Reports");
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "MHError.txt"), true)) { sw.Write("ReportError " + ex.Message + " - " + ex.StackTrace); }
            }

            // Runs even after a failed export, so the next caller starts from a reset state.
            dbAdmin.ResetDB();

        }
        /// <summary>
        /// Checks cancellation, reports progress and batches database writes by committing the open
        /// transaction and starting a new one.
        /// </summary>
        private void UpdateProgress(CancellationToken token, IProgress<ProgressClass> progressReport, int cnt, int total, string Status)
        {
            try
            {
                token.ThrowIfCancellationRequested();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            ProgressClass pc = new ProgressClass();
            // Computed in double and truncated. For example, 37 of 120 gives 30.83, reported as
            // 30.
            pc.percent = (int)(100d * cnt / total);
            pc.message = Status;
            pc.cnt = cnt;
            pc.tot = total;
            progressReport.Report(pc);
            try
            {
                // cnt / 1 equals cnt for every int, so this branch runs on every call. A non-zero
                // cnt commits the open transaction, and a new one is always started, so each
                // progress step becomes its own batch.
                if ((cnt / 1) == cnt)
                {
                    if (cnt != 0) dbAdmin.EndTransaction();
                    try
                    {
                        dbAdmin.StartTransaction();
                    } catch { }

                }
            }
            catch { }
        }

        /// <summary>
        /// Reports completion and commits any open transaction, ignoring failures. GatherMatches
        /// uses it on its cancellation path.
        /// </summary>
        private void FinishProgress(IProgress<ProgressClass> progressReport, string Status)
        {
            ProgressClass pc = new ProgressClass();
            pc.percent = 100;
            pc.message = Status;
            progressReport.Report(pc);
            try
            {
                dbAdmin.EndTransaction();
            } catch
            {

            }
        }
        /// <summary>
        /// Interprets a request template. Its lines set the method, URL and headers, and a line
        /// starting with GO sends the request through http. With returnhtml true, the first GO
        /// returns the response. With false, url and postdata are cleared so later lines can build
        /// another request, and the result stays null. Any exception yields null.
        /// </summary>
        private string doRequest(string reqs, bool returnhtml)
        {
            string rtn = null;
            string accept = null;
            string postdata = null;
            string method = null;
            string url = null;
            string referer = null;
            string html = null;
            string useragent = null;
            string contenttype = null;
            string strOrigin = null;
            string strAE = null;
            string strXreq = null;
            string strAL = null;
            string strCC = null;
            string strUIR = null;
            string strRelic = null;
            string strcsrf = null;
            string strCon = null;
            string strHost = null;
            try
            {
                // Splits on CRLF first. If that yields a single line, it tries CR and then LF, so
                // templates stored with any line-ending style are parsed.
                string[] strArrayX = reqs.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                int cntx = strArrayX.Count() - 1;
                if (cntx == 0) strArrayX = reqs.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                cntx = strArrayX.Count() - 1;
                if (cntx == 0) strArrayX = reqs.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                cntx = strArrayX.Count() - 1;
                for (int i = 0; i <= cntx; i++)
                {
                    // The method word and a trailing HTTP/1.1 are removed from the request line,
                    // leaving only the URL.
                    if (strArrayX[i].StartsWith("POST"))
                    {
                        method = "POST";
                        url = strArrayX[i].Replace("POST ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }
                    if (strArrayX[i].StartsWith("GET"))
                    {
                        method = "GET";
                        url = strArrayX[i].Replace("GET ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }
                    string xreq = (strArrayX[i].StartsWith("X-Requested-With")) ? "1" : "0";

                    if (strArrayX[i].StartsWith("Host"))
                    {
                        string strH = strArrayX[i].Replace("Host: ", "");
                    }
                    if (strArrayX[i].StartsWith("postdata"))
                    {
                        // The postdata pseudo-header carries the form body. Both the spaced and
                        // the unspaced form of its prefix are removed.
                        postdata = strArrayX[i].Replace("postdata: ", "").Replace("postdata:", "");
                    }
                    if (strArrayX[i].StartsWith("User-Agent"))
                    {
                        useragent = strArrayX[i].Replace("User-Agent: ", "");
                    }
                    if (strArrayX[i].StartsWith("Content-Type"))
                    {
                        contenttype = strArrayX[i].Replace("Content-Type: ", "");
                    }
                    if (strArrayX[i].StartsWith("csrf_token"))
                    {
                        strcsrf = strArrayX[i].Replace("csrf_token: ", "");
                    }
                    if (strArrayX[i].StartsWith("Referer:"))
                    {
                        referer = strArrayX[i].Replace("Referer: ", "");
                    }
                    if (strArrayX[i].StartsWith("Accept:"))
                    {
                        accept = strArrayX[i].Replace("Accept: ", "");
                    }
                    if (strArrayX[i].StartsWith("Origin:"))
                    {
                        strOrigin = strArrayX[i].Replace("Origin: ", "");
                    }
                    if (strArrayX[i].StartsWith("Accept-Encoding:"))
                    {
                        strAE = strArrayX[i].Replace("Accept-Encoding: ", "");
                    }
                    if (strArrayX[i].StartsWith("Accept-Language:"))
                    {
                        strAL = strArrayX[i].Replace("Accept-Language: ", "");
                    }
                    if (strArrayX[i].StartsWith("Cache-Control:"))
                    {
                        strCC = strArrayX[i].Replace("Cache-Control: ", "");
                    }
                    if (strArrayX[i].StartsWith("X-NewRelic-ID:"))
                    {
                        strRelic = strArrayX[i].Replace("X-NewRelic-ID: ", "");
                    }
                    if (strArrayX[i].StartsWith("Upgrade-Insecure-Requests:"))
                    {
                        strUIR = strArrayX[i].Replace("Upgrade-Insecure-Requests: ", "");
                    }
                    if (strArrayX[i].StartsWith("Connection:"))
                    {
                        strCon = strArrayX[i].Replace("Connection: ", "");
                    }
                    if (strArrayX[i].StartsWith("GO"))
                    {
                        // Passes every value collected so far. Header lines that did not appear
                        // stay null, and http leaves those headers unset.
                        string hr = http(url, method, referer, postdata, useragent, accept, contenttype, xreq, strOrigin, strAE, strAL, strCC, strUIR, strCon, strRelic, strcsrf);

                        if (!returnhtml)
                        {
                            url = "";
                            postdata = "";
                        }
                        else
                        {
                            rtn = hr;
                            return rtn;
                        }
                    }
                }
            }
            catch (System.Exception ed)
            {
            }
            return rtn;
        }
        /// <summary>
        /// Reads CookieContainer's private domain table by reflection and adds each entry whose key
        /// starts with a dot a second time under the key without the dot. Cookies stored under
        /// .host are then also found under host. It depends on the private field name
        /// m_domainTable.
        /// </summary>
        private void BugFix_CookieDomain(CookieContainer cookieContainer)
        {
            var cookieContainerType = typeof(CookieContainer);
            Hashtable table = (Hashtable)cookieContainerType.InvokeMember("m_domainTable",
                                                                          BindingFlags.NonPublic |
                                                                          BindingFlags.GetField |
                                                                          BindingFlags.Instance,
                                                                          null,
                                                                          cookieContainer,
                                                                          new object[] { });
            // The keys are copied first because the loop adds entries to the same table it walks.
            var keys = new ArrayList(table.Keys);
            foreach (string key in keys)
            {
                if (key[0] == '.')
                {
                    string newKey = key.Remove(0, 1);
                    table[newKey] = table[key];
                }
            }
        }
        /// <summary>
        /// Sends one request with the given headers and returns the body. A WebException is retried
        /// up to ten attempts, with a one-minute pause after each failure. A 404 returns [NOTFOUND]
        /// at once, and ten failed attempts return [ERROR]. Other exceptions return 403, 410 or 503
        /// when the message names that status, else null. It also maintains the adaptive delay in
        /// Sleep.
        /// </summary>
        private string http(string url, string method, string referer, string postdata, string useragent, string accept, string contenttype, string xreq, string strOrigin, string strAE, string strAL, string strCC, string strUIR, string strCon, string strRelic, string strcsrf)
        {
            string rtn = null;
            bool error = false;
            int MaxTry = 10;
            do
            {
                error = false;
                try
                {
                    HttpWebRequest http = (HttpWebRequest)WebRequest.Create(SiteAddress.Resolve(url));
                    http.Method = method;
                    http.AllowAutoRedirect = true;
                    // The shared jar supplies stored cookies and is patched for leading-dot
                    // domains before every attempt.
                    http.CookieContainer = cookies;
                    BugFix_CookieDomain(http.CookieContainer);
                    http.Accept = accept;
                    http.ContentType = contenttype;
                    // Timeout is set again to 30 s just before GetResponse, so that shorter value
                    // governs the wait for the response.
                    http.Timeout = 100000;
                    http.ReadWriteTimeout = 60000;

                    http.AutomaticDecompression = DecompressionMethods.GZip;

                    if (xreq.Equals("1"))
                    {
                        http.Headers["X-Requested-With"] = "XMLHttpRequest";
                    }
                    http.Referer = referer;
                    http.UserAgent = useragent;
                    if (strOrigin != null) { http.Headers["Origin"] = strOrigin; }
                    if (strAL != null) { http.Headers["Accept-Language"] = strAL; }
                    if (strAE != null) { http.Headers["Accept-Encoding"] = strAE; }
                    if (strCC != null) { http.Headers["Cache-Control"] = strCC; }
                    if (strcsrf != null) { http.Headers["csrf_token"] = strcsrf; }
                    if (strUIR != null) { http.Headers["Upgrade-Insecure-Requests"] = strUIR; }
                    if ((strCon != null) && (strCon.ToLower().StartsWith("keep-alive"))) { http.KeepAlive = true; }
                    if ((strRelic != null) && (strRelic.Length > 0)) { http.Headers["X-NewRelic-ID"] = strRelic; }

                    // A body is written only for POST or PUT, encoded as UTF-8. Without a postdata
                    // line, GetBytes throws and the call ends with a null result.
                    if ((method.ToLower().Equals("post")) || (method.ToLower().Equals("put")))
                    {
                        byte[] bytes = new UTF8Encoding().GetBytes(postdata);
                        http.ContentLength = bytes.Length;
                        Stream newStream = http.GetRequestStream();
                        newStream.Write(bytes, 0, bytes.Length);
                        newStream.Close();
                    }
                    string html = string.Empty;
                    http.Timeout = 30000;
                    HttpWebResponse webResponse = (HttpWebResponse)http.GetResponse();
                    html = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
                    // Response cookies are merged into the shared jar, so session changes carry
                    // into later calls.
                    cookies.Add(webResponse.Cookies);
                    webResponse.Close();
                    rtn = html;
                    // The post-decrement compares the old value. Starting from 10, the twelfth
                    // success sees -1, so Sleep drops by 500 ms every twelve successes while it is
                    // above 2000. From 30000 it takes 56 drops to reach 2000.
                    if (sleepCnt-- < 0 && Sleep > 2000)
                    {
                        Sleep -= 500;
                        sleepCnt = 10;
                    }


                    return rtn;
                }
                catch (WebException we)
                {
                    error = true;
                    // break leaves MaxTry above zero, so the [NOTFOUND] marker survives the check
                    // after the loop.
                    if (we.Message.Contains("(404)"))
                    {
                        rtn = "[NOTFOUND]";
                        error = false;
                        break;
                    }
                    // A 429 raises Sleep to at least 30 s, and each further 429 adds 2.5 s while
                    // Sleep is at most 65 s, so it tops out at 67.5 s. The counter restart delays
                    // the next decrease.
                    if (we.Message.Contains("(429)"))
                    {
                        if (Sleep <= 65000)
                        {
                            if (Sleep < 30000) Sleep = 30000; else Sleep += 2500;
                        }
                        sleepCnt = 10;
                    }
                    // Every WebException other than a 404 waits a full minute before the next
                    // attempt, on top of any Sleep change.
                    System.Threading.Thread.Sleep(60000);
                }
                catch (Exception ex)
                {
                    // Non-web exceptions leave error false, so they end the loop after a single
                    // attempt.
                    if (ex.Message.Contains("(403)")) rtn = "403";
                    if (ex.Message.Contains("(410)")) rtn = "410";
                    if (ex.Message.Contains("(503)")) rtn = "503";
                }
            } while (error && --MaxTry > 0);
            // --MaxTry > 0 allows ten attempts, and only exhausting all ten leaves MaxTry at 0.
            if (MaxTry == 0)
            {
                rtn = "[ERROR]";
            }
            return rtn;
        }
       
        /// <summary>
        /// Restores a cookie jar saved by WriteCookiesToDisk and checks every type name through
        /// CookieBinder. A missing file, a disallowed type or any other failure yields an empty jar
        /// instead of an exception.
        /// </summary>
        public static CookieContainer ReadCookiesFromDisk(string file)
        {
            try
            {
                using (Stream stream = File.Open(file, FileMode.Open))
                {
                    Console.Out.Write("Reading cookies from disk... ");
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new CookieBinder();
                    Console.Out.WriteLine("Done.");
                    return (CookieContainer)formatter.Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                return new CookieContainer();
            }
        }

        /// <summary>
        /// File.Create truncates any earlier file first. A serialization failure is swallowed and
        /// leaves the file empty or partial, and reading such a file later returns an empty jar.
        /// </summary>
        public static void WriteCookiesToDisk(string file, CookieContainer cookieJar)
        {
            using (Stream stream = File.Create(file))
            {
                try
                {
                    Console.Out.Write("Writing cookies to disk... ");
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(stream, cookieJar);
                    Console.Out.WriteLine("Done.");
                }

                catch (Exception e)
                {
                }
            }
        }

        // only lets cookie related types through when reading a cookie file
        private sealed class CookieBinder : SerializationBinder
        {
            /// <summary>
            /// Returning null lets the formatter resolve the type itself from its assembly and
            /// name. That is done only for names under System.Net. or System.Collections. and five
            /// exact framework type names. Any other name throws SerializationException, which
            /// stops deserialization and makes ReadCookiesFromDisk return an empty jar.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName.StartsWith("System.Net.") || typeName.StartsWith("System.Collections.") || typeName == "System.Uri" || typeName == "System.Version" || typeName == "System.Globalization.CompareInfo" || typeName == "System.String" || typeName == "System.DateTime")
                    return null;
                throw new SerializationException("Unexpected type in cookie file: " + typeName);
            }
        }

        /// <summary>
        /// Replaces spaces and the characters Windows forbids in file names with underscores. For
        /// example, MH_Jo: Smith? becomes MH_Jo__Smith_.
        /// </summary>
        private static string FixFileName(string fileName)
        {
            return fileName.Replace(" ", "_").Replace("<", "_").Replace(">", "_").Replace(":", "_").Replace("\"", "_").Replace("/", "_").Replace("\\", "_").Replace("|", "_").Replace("?", "_").Replace("*", "_");
        }
        /// <summary>
        /// The order of replacements matters. A newline first becomes two backslashes and n, then
        /// the backslash rule turns those backslashes into underscores, so a line break ends up as
        /// __n. Quotes are removed entirely.
        /// </summary>
        private static string FixCSVData(string data)
        {
            return data.Replace("\"", "").Replace("\n", "\\\\n").Replace("\\", "_").Replace("|", "_").Replace("?", "_").Replace("*", "_");
        }
        private string GetValuE()
        {
            char[] valueChars = new char[] { 'P', 'L', 'A', 'C', 'E', 'H', 'O', 'L', 'D', 'E', 'R' };
            return new string(valueChars);
        }

    }
}
