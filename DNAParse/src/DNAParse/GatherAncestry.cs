/*
 * Signs in to Ancestry and reads the user's DNA tests and the match counts for each test. Login,
 * or one of the SetCookies overloads, prepares the session state held in eg. GatherProfiles then
 * fills pil with each complete test's guid and name and records each one through eh. GatherStats
 * takes one test guid, reads its tags and then its counts, and rebuilds Tags from the custom
 * groups it finds. Caught failures are appended to AncestryError.txt in ExportDir and come back as
 * false or as a partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using DatabaseCore;
using System.Threading;
using GeneGenie.Gedcom;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        DGCFactory DGFactory;
        /// <summary>
        /// Maps each custom group id to its label for the kit of the latest GatherStats call; a
        /// group with no matching tag maps to its own id.
        /// </summary>
        Dictionary<string, string> Tags = new Dictionary<string, string>();
        string Company = "ANCESTRY";
        public bool RunEthnicity = false;
        /// <summary>
        /// Holds the sms value from an mfa reply to the credential post; Login sends it back with
        /// the code on the next call, and it stays as it was if the reply had none.
        /// </summary>
        public string SMS = string.Empty;

        /// <summary>
        /// Starts with fresh random ANCUUID and ANCSESSIONID values and a US English VARS cookie,
        /// all scoped to .ancestry.com so its subdomains get them too.
        /// </summary>
        public GatherAncestry() : base()
        {
            eg = new CookieContainer();
            eg.Add(new Cookie("ANCUUID", Guid.NewGuid().ToString(), "/", ".ancestry.com"));
            eg.Add(new Cookie("ANCSESSIONID",Guid.NewGuid().ToString(), "/", ".ancestry.com"));
            eg.Add(new Cookie("VARS", "LCID=1033\nLCISONAME=enUS\nCOUNTRYCODE=US", "/", ".ancestry.com"));
        }

        /// <summary>
        /// Begins with an empty container, unlike the default constructor's three seeded cookies.
        /// </summary>
        public GatherAncestry(string exportDir, string dbName, string token) : base(exportDir,dbName, token)
        {
            eg = new CookieContainer();
        }

        public void SetCookies(string addlCookies)
        {
            eg = new CookieContainer();
            // Raises the per-domain limit above the default of 20 so a long copied cookie string
            // is not cut short.
            eg.PerDomainCapacity=300;

            if (string.IsNullOrEmpty(addlCookies) == false)
            {
                foreach (string c in addlCookies.Split(new[] { ';' }))
                {
                    eg.SetCookies(new Uri("https://www.ancestry.com"), c.Trim()); 
                }
            }
        }

        /// <summary>
        /// Keeps the caller's container instance itself, so cookies added later through either
        /// reference are seen by both.
        /// </summary>
        public void SetCookies(CookieContainer ck)
        {
            eg = ck;
        }
        /// <summary>
        /// Returns true only when the site answers with status attCreated; every false return
        /// except the outer catch sets ErrorMsg. With a null code it runs the full sign-in, and an
        /// mfa status saves SMS and returns false so the caller can call again with the code.
        /// </summary>
        public bool Login(string userName, string passWord,string mfa)
        {
            try
            {
                // A non-null code means a previous call already posted the credentials and got the
                // mfa status; only the code and the saved SMS value are sent, and the reply must
                // give the logged-in status that the credential post gives.
                if(mfa!=null)
                {
                    string mfaReply = doRequest(AncestryResource.LoginMFA.Replace("DGCODE", mfa).Replace("DGSMS", SMS), true);
                    // If we called the method without mfa code previously, we don't need to double call the login.
                    ErrorMsg = "MFA code not accepted.  Please retry or use Web Login.";
                    // ErrorMsg is set before the status is checked, so it stays set even on
                    // success and only matters when false comes back; a reply without status
                    // throws into the outer catch.
                    return JObject.Parse(mfaReply)["status"].ToString().Equals("attCreated");
                }

                try
                {
                    // Starts a fresh error log for this sign-in; a failure to delete is ignored.
                    File.Delete(Path.Combine(ExportDir, "AncestryError.txt"));
                }
                catch
                { }

                string data = doRequest(AncestryResource.DNAStart, true);
               
                data = doRequest(AncestryResource.Home, true);

                // Adds fresh one-year ANCUUID, ANCSESSIONID and VARS cookies, all Secure; only
                // ANCUUID is also HttpOnly.
                Cookie ck = new Cookie("ANCUUID", Guid.NewGuid().ToString(), "/", ".ancestry.com");
                ck.Expires = System.DateTime.Now.AddDays(365);
                ck.Secure = true;
                ck.HttpOnly = true;
                eg.Add(ck);

                ck = new Cookie("ANCSESSIONID", Guid.NewGuid().ToString(), "/", ".ancestry.com");
                ck.Expires = System.DateTime.Now.AddDays(365);
                ck.Secure = true;
                eg.Add(ck);

                ck = new Cookie("VARS", "LCID=1033&LCISONAME=enUS&COUNTRYCODE=US", "/", ".ancestry.com");
                ck.Expires = System.DateTime.Now.AddDays(365);
                ck.Secure = true;
                eg.Add(ck);


                // Tries Home then LoginStart up to six times: inC is 0 on the first try, and the
                // post-increment check lets tries with inC 1 to 5 follow. A failed try with inC =
                // 2 waits between 2000 and 6000 ms before the next.
                int inC = 0;
                do
                {
                    try
                    {
                        data = doRequest(AncestryResource.Home, true);
                        data = doRequest(AncestryResource.LoginStart, true);
                    }
                    catch(Exception e)
                    {
                        using (StreamWriter w = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                        {
                            w.WriteLine("Error Logging into Ancestry." + e.Message + " - " + e.InnerException);
                            w.WriteLine(data);
                        }
                        data = null;
                    }
                    if (data == null)
                        System.Threading.Thread.Sleep(rdm.Next(1000 * inC, 3000 * inC));
                
                } while (data==null && inC++<5);

                // Even when all six tries fail, this only logs a note, and the credential post
                // below still runs.
                if(data==null)
                {
                    using (StreamWriter w = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                    {
                        w.WriteLine("Error Logging into Ancestry.  Please try WebLogin");

                    }
                }


                try
                {
                    // The values go in as JSON strings, so a quote or backslash in them stays part of the value.
                    string jsonPOST = AncestryResource.LoginJSON.Replace("\"LOGINUSER\"", JsonConvert.ToString(userName)).Replace("\"LOGINPASS\"", JsonConvert.ToString(passWord.Trim()));
                    JObject job = null;

                    // Posts the credentials up to five times with inC 1 to 5 and scales the
                    // timeouts per try, so the third try allows hreadtime 30000 and htimeout
                    // 15000. A parsed reply resets both to 30000. After a fifth failure inC
                    // reaches 6, which the check below uses to tell exhaustion apart from success
                    // on the fifth try.
                    inC = 1;
                    do
                    {                      
                        string dataj = string.Empty;
                        try
                        {
                            hreadtime = inC * 10000;
                            htimeout = inC * 5000;

                            // jsonPOST is the same on each try, so only the timeouts change
                            // between tries.
                            dataj = doRequest(jsonPOST, true);
                            job = JObject.Parse(dataj);

                            hreadtime = 30000;
                            htimeout = 30000;
                        }
                        catch (Exception e)
                        {
                            job = null;
                            using (StreamWriter w = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                            {
                                w.WriteLine("Error Logging into Ancestry." + e.Message + " - " + e.InnerException);
                                w.WriteLine(dataj);
                            }
                            data = null;
                        }
                        if (job == null)
                            System.Threading.Thread.Sleep(rdm.Next(1000 * inC, 3000 * inC));
                    } while (job == null && inC++ < 5);

                    if(inC>5)
                    {
                        ErrorMsg = "Couldn't get valid login response.  Please try Web Login.";
                        return false;
                    }

                    // Any status other than the four checked falls through to the generic message;
                    // a reply without status throws into the catch below, which logs the stack
                    // trace.
                    if (job["status"].ToString().Equals("invalidCredentials"))
                    {
                        ErrorMsg = "Password is incorrect";
                        return false;
                    }

                    if (job["status"].ToString().Equals("multipleUsers"))
                    {
                        ErrorMsg = "Login with Username. This email address has multiple accounts.";
                        return false;
                    }

                    if (job["status"].ToString().Equals("attCreated"))
                    {
                        return true;
                    }

                    if (job["status"].ToString().Equals("mfa"))
                    {
                        try
                        {

                            // Saved for the follow-up call that passes the code; the false return
                            // tells the caller to ask for it.
                            SMS = job["sms"].ToString();
                        }
                        catch
                        {
                            // some versions don't return sms, its ok
                        }
                        ErrorMsg = "MFA Required.  Please turn off or use Web Login.";
                        return false;
                    }

                    ErrorMsg = "Unknown Return message logging into Ancestry.  Please try Web Login.";
                    return false;
                }
                catch (Exception ex)
                {
                    using (StreamWriter w = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                    {
                        w.WriteLine("Error Logging into Ancestry / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                    }
                    ErrorMsg = "Unknown Error In AlnoTro";
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns named counts for one test: six fixed totals, then parent-side counts when
        /// present, then one entry per custom group. Errors are logged and whatever was collected
        /// so far is returned, so the list can be shorter than usual or empty.
        /// </summary>
        public List<KitStat> GatherStats(string guid)
        {
            List<KitStat> kitstats = new List<KitStat>();

            // Tags is rebuilt per kit and ends up holding only the custom groups that the counts
            // reply returns. Each call fills the map it made, so a late call for a kit selected
            // earlier adds nothing to the map of the kit selected since.
            Dictionary<string, string> tags = Tags = new Dictionary<string, string>();

            try
            {
                string data = doRequest(AncestryResource.A2Tags.Replace("TESTKITGUID", guid),true);

                JToken tagsToken = JToken.Parse(data);
                Dictionary<string, string> TagValues = new Dictionary<string, string>();
                string customGroups = string.Empty;
                // Builds the query from the tag ids in reply order: tags "a" and "b" give
                // "?customgroupids=[a,b]", and no tags give an empty string, which removes
                // TESTGROUPS. A repeated tagId makes TagValues.Add throw, which ends the call in
                // the outer catch with an empty list.
                foreach (JObject j in tagsToken)
                {
                    if(customGroups.Length==0)
                    {
                        customGroups = "?customgroupids=[";
                    }
                    else 
                        customGroups += ",";

                    customGroups += j["tagId"];

                    TagValues.Add(j["tagId"].ToString(), j["label"].ToString());
                }
                if (customGroups.Length > 0)
                    customGroups += "]";


                data = doRequest(AncestryResource.A2Counts.Replace("TESTKITGUID", guid).Replace("TESTGROUPS", customGroups),true);
                JObject statsObj = JObject.Parse(data);
                // If one of these six keys is missing, ToString throws, so the list stops at that
                // key and the call goes on to the outer catch.
                kitstats.Add(new KitStat() { name = "all", size = statsObj["all"].ToString() });
                kitstats.Add(new KitStat() { name = "new", size = statsObj["new"].ToString() });
                kitstats.Add(new KitStat() { name = "close", size = statsObj["close"].ToString() });
                kitstats.Add(new KitStat() { name = "distant", size = statsObj["distant"].ToString() });
                kitstats.Add(new KitStat() { name = "starred", size = statsObj["starred"].ToString() });
                kitstats.Add(new KitStat() { name = "ignored", size = statsObj["ignored"].ToString() });
                // Keys are read in order, and a missing key skips only the rest of this block, so
                // earlier parent-side entries stay; with no p1, none are added.
                try
                {
                    kitstats.Add(new KitStat() { name = "p1", size = statsObj["p1"].ToString() });
                    kitstats.Add(new KitStat() { name = "p2", size = statsObj["p2"].ToString() });
                    kitstats.Add(new KitStat() { name = "both", size = statsObj["both"].ToString() });
                    kitstats.Add(new KitStat() { name = "unassigned", size = statsObj["unassigned"].ToString() });
                    kitstats.Add(new KitStat() { name = "customMaternal", size = statsObj["customMaternal"].ToString() });
                    kitstats.Add(new KitStat() { name = "customPaternal", size = statsObj["customPaternal"].ToString() });
                    kitstats.Add(new KitStat() { name = "customBoth", size = statsObj["customBoth"].ToString() });
                    kitstats.Add(new KitStat() { name = "maternal", size = statsObj["maternal"].ToString() });
                    kitstats.Add(new KitStat() { name = "paternal", size = statsObj["paternal"].ToString() });
                }
                catch
                {
                    // Kits with no parent side defined won't return maternal/paternal
                }

                try
                {
                    if(statsObj["customGroups"] != null  && statsObj["customGroups"].HasValues)
                    { 
                        JToken groupsToken = statsObj["customGroups"];
                        foreach(JToken j in groupsToken)
                        {
                            // Each group adds a count entry and a Tags entry. A repeated groupId
                            // makes tags.Add throw after its count entry was added, and the
                            // remaining groups are skipped.
                            string groupID = j["groupId"].ToString();
                            string groupName = groupID;

                            try
                            {
                                // A group that is not a known tag keeps its id as name.
                                if (!TagValues.TryGetValue(groupID, out groupName)) groupName = groupID;
                            }
                            catch
                            {
                            }

                            kitstats.Add(new KitStat() { name = groupName, size = j["count"].ToString() });
                            tags.Add(groupID, groupName);
                        }
                    }
                }
                catch(Exception)
                {
                    // Failed to get groups, not significant. Possibly means none are defined.
                }
                
            }
            catch (Exception ex)
            {
                using (StreamWriter w = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    w.WriteLine("Error Gathering Ancestry Stats / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                }
            }

            return kitstats;
            
        }
        /// <summary>
        /// Refreshes pil with the complete tests in the profiles reply and returns true once all
        /// are read. A 404 or 401 reply returns false at once with no retry. An exception while
        /// reading one test is logged and returns false, leaving the earlier tests in pil.
        /// </summary>
        public bool GatherProfiles()
        {
            string data=string.Empty;
            string sURL;
            int inC;
            try
            {
                pil.Clear();
                sURL = AncestryResource.GetProfiles2;
                inC = 0;
                JObject jp = null;
                // Up to eleven tries (inC 0 to 10); a failed try with inC = 3 waits between 3000
                // and 6000 ms. A null reply fails on Equals and is logged like a parse error.
                do
                {
                    try
                    {
                        data = doRequest(sURL, true);

                        if (data.Equals("404") || data.Equals("401")) return false;

                        jp = JObject.Parse(data);

                    }
                    catch (Exception ex)
                    {
                        using (StreamWriter w = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                        {
                            if(data!=null)
                                w.WriteLine("Error Gathering Profiles / " + data + "::" + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                            else
                                w.WriteLine("Error Gathering Profiles / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                        }
                        jp = null;

                    }
                    if (jp == null)
                        System.Threading.Thread.Sleep(rdm.Next(1000 * inC, 2000 * inC));
                } while (jp == null && inC++ < 10);

                if(jp==null)
                { return false; }

                // arraysize is the last index, so three tests give 2 and the loop visits 0 to 2;
                // an empty list gives -1 and no passes.
                int arraysize = jp["data"]["completeTests"].Count()-1;

                for (int i = 0; i <= arraysize; i++)
                {
                    string testGuid = jp["data"]["completeTests"][i]["guid"].ToString();

                    string firstname =jp["data"]["completeTests"][i]["testSubject"]["givenNames"].ToString();
                    string lastname = jp["data"]["completeTests"][i]["testSubject"]["surname"].ToString();
                    // Joins the names and collapses a double space before trimming. "Ann" with an
                    // empty surname gives "Ann", and two empty names give an empty string, which
                    // falls back to privateName.
                    string pName = firstname + " " + lastname;
                    pName = pName.Replace("  ", " ").Trim();
                    if (pName.Length == 0)
                    {
                        pName = jp["data"]["completeTests"][i]["testSubject"]["privateName"].ToString();
                    }

                    // A guid already in pil is not added twice, but it is still passed to
                    // AddAncestryProfile below.
                    if (!pil.Exists(pi => pi.guid == testGuid))
                        pil.Add(new ProfileItem() { guid = testGuid,  name = pName });

                    // A failure to record the profile is ignored, so the remaining tests are still
                    // read.
                    try
                    {
                        Ancestry_Profiles ap = new Ancestry_Profiles();
                        ap.guid = testGuid;
                        ap.name = pName;
                        eh.AddAncestryProfile(ap);
                    }
                    catch
                    { }
                }

                return true;
            }
            catch (Exception ex)
            {
                using (StreamWriter w = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    w.WriteLine("Error Gathering Ancestry Profiles / " + ex.Message + " : " + ex.InnerException + " - " + ex.StackTrace);
                }
                return false;
            }
        }


    }
}
