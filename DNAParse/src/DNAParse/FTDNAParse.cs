/*
 * Signs in to the FamilyTreeDNA site and records the signed-in kit in a local database. Each web
 * call goes through doRequest with a URL template from FTDNAResource, and the placeholders in that
 * template are replaced before the call. Login fills the shared fields ekit, m_kitNumber,
 * m_profileName and m_resultId1, which the other members read. Reset uses the kit number that
 * Login stored, so Login should run first. A constructor prepares the export folder and opens the
 * database through DBManager, and Close ends its transaction.
 */
using CsvHelper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using c = System.Console;
using Newtonsoft.Json;
using DatabaseCore;
using System.Linq;

namespace DNAParse
{
    public partial class FTDNAParse
    {
        public string ExportDir { get; set; }
        public string dbName {get;set;}

        public bool Quick { get; set; }
        public double MinCM { get; set; }
        public string Filter { get; set; }

        public List<ProfileItem> pil = new List<ProfileItem>();
        public List<MatchItem> mil = new List<MatchItem>();
        public List<resultList> rlList = new List<resultList>();

        private CookieContainer cookie = new CookieContainer();
        private List<string> lstMatch = new List<string>();
        private List<string> icwMatch = new List<string>();
        private Hashtable hshMatch = new Hashtable();
        private Hashtable hshGedcom = new Hashtable();
        private int curstep = 0;
        public int webCalls = 0;
        private string ekit = string.Empty;
        private CookieContainer cookies;
        private string strRVT;
        string siteAddress = "https://www.familytreedna.com";
        private string m_kitNumber = string.Empty;
        /// <summary>
        /// Stays "0" when the first page of matches has no entries, because Login only overwrites
        /// it inside the loop over that page.
        /// </summary>
        private string m_resultId1 = "0";
        private string m_profileName = "Unknown";

        private bool doCancel = true;
        public string resultId1 = "";

        private DBManager dbAdmin = new DBManager();

        public FTDNAParse()
        {
            try
            {
                if (!Directory.Exists(ExportDir)) Directory.CreateDirectory(ExportDir);
                cookies = new CookieContainer();

                Quick = true;
                MinCM = 0;

                dbAdmin.ExportDir = ExportDir;
                dbAdmin.initDB(dbName, false);
                try
                {
                    File.Delete(Path.Combine(ExportDir, "FTDNAError.txt"));
                }
                catch { }
            }
            catch
            {
                // A failure during setup still leaves a usable cookie container, because setup may
                // throw before the earlier assignment runs.
                cookies = new CookieContainer();
            }
        }

        public void syncData(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
        }

        public void Close()
        {
            // Ends the database transaction, which writes the pending changes.
            dbAdmin.EndTransaction();
        }

        public FTDNAParse(string exportDir, string dbName, string serverURL, string loginUser)
        {
            try
            {
                exportDir = exportDir.Replace("file://", "");
                ExportDir = exportDir;
                if (!Directory.Exists(ExportDir)) Directory.CreateDirectory(ExportDir);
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
            // A finished gather's export closes the connection, so it is opened again first.
            dbAdmin.ResetDB();
            // Before Login runs, m_kitNumber is still the empty string.
            dbAdmin.ResetFTDNA(m_kitNumber);
        }

        public bool Login(string userName, string passWord)
        {
            try
            {
                dbAdmin.ResetDB();
                var json = doRequest(FTDNAResource.Start, true);
                json = doRequest(FTDNAResource.LoginStart, true);
                // Reads the form token from the sign-in page, which must be fetched first so the
                // token is current.
                strRVT = ExtractFormData("__RequestVerificationToken", json);
                // Double quotes in the password are escaped with a backslash so the password
                // cannot break the quoted value in the Login template.
                string sURL = FTDNAResource.Login.Replace("LOGINUSER", userName).Replace("LOGINPASS", passWord.Replace("\"", "\\\""));
                var loginResult = doRequest(sURL, true);
                if (loginResult.Contains("entered was incorrect"))
                    return false;

                strRVT = null;
                json = doRequest(FTDNAResource.LoginMy, true);
                // If loginResult still contains the sign-in page title, the credentials were not
                // accepted even though the error text did not appear.
                if (json.Contains("Invalid credentials") || loginResult.Contains("FTDNA Sign In"))
                {
                    return false;
                }

                json = doRequest(FTDNAResource.Profile, true);
                var kitProfile = doRequest(FTDNAResource.Header, true);
                dynamic ob = JsonConvert.DeserializeObject(kitProfile);
                m_profileName = ob.trimmedKitName;
                // The sign-in name is the kit number; the encrypted kit names the kit in requests.
                m_kitNumber = userName;
                ekit = ob.kitEncrypted;

                var mataches = FTDNAResource.Match;
                try
                {
                    // Fetches page 1 of matches with a page size of 30, only to read resultId1
                    // from the first entry.
                    var resStrP = doRequest(mataches.Replace("DGEKIT", ekit).Replace("DGPAGE", "1").Replace("DGSIZE", "30"), true);
                    dynamic d = JsonConvert.DeserializeObject(resStrP);
                    dynamic data = d.data;
                    foreach(var a in data)
                    {
                        m_resultId1 = (a.resultId1 + "");
                        resultId1 = m_resultId1;
                        DNA_Kits dk = new DNA_Kits();
                        dk.company = "FTDNA";
                        dk.guid = ob.kitEncrypted;
                        dk.id2 = m_kitNumber;
                        dk.id3 = resultId1;
                        dk.name = m_profileName;
                        try
                        {
                            // An error while saving the kit is ignored, so sign-in still counts as
                            // successful.
                            dbAdmin.Add_DNAKit(dk);
                        }
                        catch { }
                        // Only the first match is used, and every entry in a page would give the
                        // same kit details.
                        break;
                    }
                    return true;
                }
                catch
                {
                    // A match response that cannot be parsed or read makes Login return false,
                    // even though sign-in had already succeeded.
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
