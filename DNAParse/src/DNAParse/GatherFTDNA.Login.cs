/*
 * Signs a user into the FamilyTreeDNA site through a fixed chain of HTTP requests that all share
 * the cookie container `eg`, toggling `doRedirect` around the steps whose raw reply must be read.
 * It pulls an `id_token` out of a reply to use as the bearer for the profile request, then fills
 * the profile name and kit fields and appends a profile entry to `pil`. It then polls for the
 * first page of matches and stores one DNA kit record through `eh`. Any exception on the way ends
 * in a `false` result.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Diagnostics;
using HtmlAgilityPack;
using DatabaseCore;
using DGC;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {

        /// <summary>
        /// Returns true once the match page has been parsed, even if it holds no matches; returns
        /// false for the incorrect-password text, the credential checks, or any exception.
        /// </summary>
        public bool Login(string userName, string passWord, bool lo = false)
        {
            try
            {
                treeProblem = false;
                Username = userName;
                Password = passWord;
                eh.ResetDB();

                string page;
                string nonce;
                string login;
                string loginReply;
                int tokenStart;



                // With `lo` set, a fresh cookie container is built and a logout is sent using the
                // `strRVT` token kept from an earlier login.
                if (lo == true)
                {


                    eg = new CookieContainer();
                    var cookie = new Cookie("CookieConsent", "{stamp:%27-1%27%2Cnecessary:true%2Cpreferences:true%2Cstatistics:true%2Cmarketing:true%2Cver:1%2Cutc:1623259542706%2Cregion:%27US%27}", "/", "www.familytreedna.com");

                    eg.Add(cookie);

                    string logout = doRequest(FTDNAResource.Logout.Replace("FRVT", strRVT), true);
                }

                page = doRequest(FTDNAResource.Start, true);
                page = doRequest(FTDNAResource.LoginStart, true);
                // A GUID without dashes gives 32 hex characters, used as both nonce and state in
                // the OpenID, login and bearer requests.
                nonce = System.Guid.NewGuid().ToString().Replace("-", "");
                page = doRequest(FTDNAResource.LoginOpenid.Replace("VNONCE", nonce).Replace("VSTATE", nonce), true);
                
                // If extraction fails, `strRVT` keeps its earlier value.
                try
                {
                    strRVT = ExtractFormData("__RequestVerificationToken", page);
                }
                catch
                {
                    //ignore
                }

                // Double quotes in the password become \" before substitution; the user name is
                // inserted as is.
                login = FTDNAResource.LoginNonce.Replace("LOGINUSER", userName).Replace("LOGINPASS", passWord.Replace("\"", "\\\"")).Replace("VNONCE", nonce).Replace("VSTATE", nonce);
                loginReply = doRequest(login, true);
                if (loginReply.Contains("entered was incorrect"))
                    return false;
                 
                dynamic loginJson;
                try
                {
                    // If the reply is not JSON, the catch leaves `login` holding the request
                    // string, and `finally` turns redirects back on either way.
                    doRedirect = false;
                    loginJson = JsonConvert.DeserializeObject(loginReply);
                    if (loginJson.returnUrl != null)
                    {
                        login = DGHelper.GetHttp("https://www.familytreedna.com" + loginJson.returnUrl.ToString(), eg);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    doRedirect = true;
                }    
                // If "id_token=" is absent, IndexOf gives -1 and tokenStart becomes 8; tokenStart is not read after
                // this line.
                tokenStart = login.IndexOf("id_token=") + 9;


                m_kitNumber = userName;
                doRedirect = false;
                // Redirects are turned off for this request, and the `id_token` is then searched
                // for in its reply text `r`.
                string r = doRequest(FTDNAResource.GetBearer.Replace("VNONCE", nonce).Replace("VSTATE", nonce), true);
                doRedirect = true;
            
                // Example: for "...#id_token=abc.def&state=x", `pos` lands after "id_token=" and
                // `Bearer` becomes "abc.def"; with no "&" after it, Substring(0, -1) throws and
                // the method returns false.
                int pos = r.IndexOf("id_token=", StringComparison.OrdinalIgnoreCase) + 9;
                Bearer = r.Substring(pos);
                Bearer = Bearer.Substring(0, Bearer.IndexOf("&"));

                r = doRequest(FTDNAResource.GetProfile.Replace("OIBearer", Bearer), true);
                
                dynamic o = JsonConvert.DeserializeObject(r);
                // A missing firstName or lastName throws here and leads to false.
                m_profileName = o.firstName.ToString() + " " + o.lastName.ToString();

                // If decryptedKitNumber cannot be read, `m_kitNumber` stays as the user name set
                // above; `m_eKit` likewise keeps its previous value.
                try
                {
                    m_kitNumber = o.decryptedKitNumber;
                } 
                catch
                {
                    //ignore
                }
                try
                {
                    m_eKit = o.kitNumber;
                }
                catch
                {
                    //ignore
                }

                // The profile is added before the credential check below, so a later false return
                // still leaves it in `pil`.
                ProfileItem profile = new ProfileItem();
                profile.name = m_profileName;
                profile.guid = m_eKit;
                profile.source = "FTDNA";
                pil.Add(profile);

                if (page.Contains("Invalid credentials") || loginReply.Contains(Company + " Sign In"))
                {
                    return false;
                }

                string header = doRequest(FTDNAResource.Header, true);
                dynamic header1 = JsonConvert.DeserializeObject(header);

                string mm = FTDNAResource.Match;
                try
                {
                    dynamic matches;
                    dynamic matches1;

                    string t = doRequest(FTDNAResource.MatchStart, true);
                    t = doRequest(FTDNAResource.MatchInit, true);
                    matches = JsonConvert.DeserializeObject(t);

                    // The first fetch comes after 5 seconds, and up to 12 retries follow 5 seconds
                    // apart while the reply is empty: at most 13 requests over about 65 seconds.
                    Thread.Sleep(5000);
                    t = doRequest(mm.Replace("DGEKIT", m_eKit).Replace("DGPAGE", "0").Replace("DGSIZE", "25"), true);
                    int cnt = 0;
                    while (cnt++ < 12 && t.Length == 0)
                    {
                        Thread.Sleep(5000);
                        t = doRequest(mm.Replace("DGEKIT", m_eKit).Replace("DGPAGE", "0").Replace("DGSIZE", "25"), true);
                    }
                    matches1 = JsonConvert.DeserializeObject(t);
                    dynamic matches2 = matches1.matches;
                    // Only the first match is used; its resultId1 goes into id3, and the kit guid
                    // comes from the header's kitEncrypted.
                    foreach (var g in matches2)
                    {
                        m_resultId1 = g.resultId1 + "";
                        resultId1 = m_resultId1;
                        string kitEnc = header1.kitEncrypted;

                        DNA_Kits dkr = new DNA_Kits();
                        dkr.company = Company;
                        dkr.guid = kitEnc;
                        dkr.id2 = m_kitNumber;
                        dkr.id3 = resultId1;
                        dkr.name = m_profileName;

                        try
                        {
                            // A failure to store the kit is ignored, and the method still returns
                            // true.
                            eh.Add_DNAKit(dkr);
                        }
                        catch
                        {
                            //ignore
                        }
                        break;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // The error is appended to FTDNAError.txt in `ExportDir`, then rethrown to the
                    // outer catch, which gives false.
                    using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                    {
                        sw.WriteLine("Error " + ex.Message + " - " + ex.StackTrace);
                    }
                    throw ex;
                }

            }
            catch (Exception ex)
            {

            }
            return false;




        }


    }


}
