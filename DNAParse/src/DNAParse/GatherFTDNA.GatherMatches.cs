/*
 * Pages through the match list for one kit from a JSON endpoint, turning each match into an
 * FTDNA_Matches2 record that is stored through eh and then passed to GatherAdditionalAsync.
 * GatherMatches resets the database state, calls GatherMatchesStart, and fetches pages of pageSize
 * entries by filling placeholders in a URL template. Failed requests are retried, and matches are
 * kept only within the mincM..maxcM window. Errors other than cancellation are appended to
 * FTDNAError.txt in ExportDir and rethrown. The finally block calls EndTransaction and
 * GatherMatchesEnd on every exit path, including the early return.
 */
using DatabaseCore;
using GeneGenie.Gedcom.Enums;
using GeneGenie.Gedcom.Parser;
using GeneGenie.Gedcom.Parser.Enums;
using HtmlAgilityPack;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        #region Matches
        /// <summary>
        /// gather matches cs.
        /// </summary>
        /// <param name="guid">sample guid</param>
        /// <param name="token">cancellationtoken</param>
        /// <param name="progressReport"> progress reporting</param>
        public void GatherMatches(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // Holds the shared cM of the most recently parsed match. UpdateProgress runs before
            // the parse, so the progress text shows the previous match's value (0 for the very
            // first match).
            float totalCMf = 0;
            // Used as the request size and as the step of the offset pageCnt, so offsets go 0,
            // 100, 200 and so on.
            int pageSize = 100;
            float longestCentimorgansf = 0;
            // Keeps the token in a field so that other members can observe cancellation.
            this.token = token;
            // Clears eh's database state before GatherMatchesStart and before any match is added.
            eh.ResetDB();
            GatherMatchesStart(guid, token, progressReport);
            // ! RUN ICW IF ICW IS OFF AND TRIAG IS ON
            Token = "";

            // Triangulation forces ICW gathering on, and this happens before GatherAdditionalStat
            // and the page loop run.
            if (RunTriag)
                RunICW = true;

            GatherAdditionalStat();


            // DGEKIT is filled once here. DGPAGE and DGSIZE are filled on every request.
            string matchHTML = FTDNAResource.Match.Replace("DGEKIT", guid);
            try
            {
                int page = 1;
                // pageCnt is a record offset rather than a page number, and total is overwritten
                // from each response.
                int pageCnt = 0;
                int total = 0;

                do
                {
                    string json = "";
                    int cntRequest = 0;
                    // Any exception from doRequest becomes null and triggers a retry after a
                    // random 5–10 second pause. The post-increment test allows up to six attempts,
                    // and cntRequest ends at 6 when every attempt fails.
                    do
                    {
                        try
                        {
                            json = doRequest(matchHTML.Replace("DGPAGE", pageCnt.ToString()).Replace("DGSIZE", pageSize.ToString()), true);
                        }
                        catch { json = null; }
                        // A sign-in page in the response means the session has expired, so the
                        // method aborts instead of retrying.
                        if (json != null && json.Contains("Family Tree DNA - Sign In"))
                        {
                            throw (new Exception("Please login again"));
                        }
                        if (json == null)
                            Thread.Sleep(rdm.Next(5000, 10000));
                    }
                    while (cntRequest++ < 5 && json == null);
                    // This is reached only when every attempt returned null. The failure is logged
                    // and then raised, and the outer catch logs it again.
                    if (cntRequest >= 5 && json == null)
                    {
                        using (var sw = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                        {
                            sw.WriteLine("Error in Match Response " + json);

                        }
                        throw (new Exception("Error gathering Match"));
                    }
                    // The response is parsed as dynamic, so a missing matches or totalCount field
                    // only fails at runtime when it is used.
                    dynamic match = JsonConvert.DeserializeObject(json);
                    var results = match.matches;
                    total = match.totalCount;
                    // With no matches the method pauses 20 seconds and returns, and the finally
                    // block still ends the transaction.
                    if (total == 0)
                    {
                        Thread.Sleep(20000);
                        return;
                    }

                    int cnt = 0;
                    List<Task> lTsk = new List<Task>();
                    foreach (var result in results)
                    {
                        // The position is offset plus index. For example, the third match on the
                        // second page reports 100 + 2 = 102 of total.
                        UpdateProgress(token, progressReport, pageCnt + cnt++, total, "Gathering Matches currently at " + totalCMf.ToString("N1") + "cM ");
                        // This shared field is overwritten for each match, so it holds the id of
                        // the match currently being processed.
                        m_resultId1 = (result.resultId1 + "");
                        string strName = result.name;
                        string strMatchPersonName = result.matchPersonName;
                        string strPrefix = result.prefix;
                        string strFirstName = result.firstName;
                        string strMiddleName = result.middleName;
                        string strLastName = result.lastName;
                        string strSuffix = result.suffix;
                        string strEmail = result.email;
                        bool bHasFamilyTree = true;
                        bool bThirdParty = false;
                        string strNote = string.Empty;
                        // If the note value cannot convert to a string, strNote stays empty.
                        try
                        {
                            strNote = result.note;
                        }
                        catch { }

                        bool bFemale = result.isFemale;
                        string contactId = "";
                        string eKit1 = guid;
                        string eKit2 = result.eKit;
                        string strAboutMe = result.aboutMe;
                        string strPaternalAncestorName = result.paternalAncestorName;
                        string strMaternalAncestorName = result.maternalAncestorName;
                        string strRbdate = result.matchDate;

                        string Relationship = "";
                        string strRelationshipRange = result.relationshipRange;
                        string strSuggestedRelationship = "";
                        string strRelationshipName = "";
                        // Concatenating with "" turns a null or numeric value into a string. When
                        // TryParse fails on it, the float becomes 0.
                        string totalCM = result.sharedDna + "";
                        string longestCentimorgans = result.longestBlock + "";
                        string ydnaMarkers = result.ydnaMarkers;
                        string mtDNAMarkers = result.mtDNAMarkers;
                        string yHaplo = result.yHaplo;
                        string mtHaplo = result.mtHaplo;
                        bool isxMatch = false;
                        bool ffBack = false;
                        string bucketType = (result.bucketType + "");
                        string nRownum = result.rownum + "";
                        string familyTreeUrl = result.sharedTreeUrl;
                        float.TryParse(totalCM, out totalCMf);
                        float.TryParse(longestCentimorgans, out longestCentimorgansf);
                        // Matches above maxcM are skipped. The first match below mincM abandons
                        // the rest of this page, but pageCnt still advances, so the next page is
                        // still fetched.
                        if (totalCMf > maxcM)
                            continue;
                        if (totalCMf < mincM)
                            break;

                        #region insert into DB
                        FTDNA_Matches2 dbItem = new FTDNA_Matches2();
                        dbItem.eKit1 = (eKit1);
                        dbItem.eKit2 = (eKit2);
                        // Null strings are stored as "" and booleans as the text "true" or
                        // "false".
                        dbItem.Name = (strName == null ? "" : strName);
                        dbItem.MatchPersonName = (strMatchPersonName == null ? "" : strMatchPersonName);
                        dbItem.Prefix = (strPrefix == null ? "" : strPrefix);
                        dbItem.FirstName = (strFirstName == null ? "" : strFirstName);
                        dbItem.MiddleName = (strMiddleName == null ? "" : strMiddleName);
                        dbItem.LastName = (strLastName == null ? "" : strLastName);
                        dbItem.Suffix = (strSuffix == null ? "" : strSuffix);
                        dbItem.Email = (strEmail == null ? "" : strEmail);
                        dbItem.HasFamilyTree = (bHasFamilyTree ? "true" : "false");
                        dbItem.ThirdParty = (bThirdParty ? "true" : "false");
                        dbItem.Note = (strNote == null ? "" : strNote);
                        dbItem.Female = (bFemale ? "true" : "false");
                        dbItem.contactId = (contactId);
                        dbItem.AboutMe = (strAboutMe == null ? "" : strAboutMe);
                        dbItem.PaternalAncestorName = (strPaternalAncestorName == null ? "" : strPaternalAncestorName);
                        dbItem.MaternalAncestorName = (strMaternalAncestorName == null ? "" : strMaternalAncestorName);
                        dbItem.strRbdate = (strRbdate == null ? "" : strRbdate);
                        dbItem.Relationship = (Relationship);
                        dbItem.strRelationshipRange = (strRelationshipRange == null ? "" : strRelationshipRange);
                        dbItem.strSuggestedRelationship = (strSuggestedRelationship == null ? "" : strSuggestedRelationship);
                        dbItem.strRelationshipName = (strRelationshipName == null ? "" : strRelationshipName);
                        dbItem.totalCM = (totalCM);
                        dbItem.longestCentimorgans = (longestCentimorgans);
                        dbItem.ydnaMarkers = (ydnaMarkers == null ? "" : ydnaMarkers);
                        dbItem.mtDNAMarkers = (mtDNAMarkers == null ? "" : mtDNAMarkers);
                        dbItem.yHaplo = (yHaplo == null ? "" : yHaplo);
                        dbItem.mtHaplo = (mtHaplo == null ? "" : mtHaplo);
                        dbItem.isxMatch = (isxMatch ? "true" : "false");
                        dbItem.ffBack = (ffBack ? "true" : "false");
                        dbItem.bucketType = (bucketType);
                        dbItem.nRownum = (nRownum);
                        dbItem.familyTreeUrl = (familyTreeUrl == null ? "" : familyTreeUrl);
                        // The date is the local date only, formatted like 2024-01-31.
                        dbItem.created_date = DateTime.Now.ToString("yyyy-MM-dd");

                        dbItem.totalCMf = totalCMf;
                        dbItem.longestCentimorgansf = longestCentimorgansf;
                        try
                        {
                            // Failures while storing or starting the extra gathering are
                            // swallowed, so one bad match does not stop the page.
                            eh.AddFTDNA_matchitem2(dbItem);
                            GatherAdditionalAsync(guid, dbItem);
                        }
                        catch (Exception ex)
                        {

                        }
                        #endregion
                    }

                    // For example, a total of 250 gives offsets 0, 100 and 200, and the loop stops
                    // once the offset reaches 300.
                    pageCnt += pageSize;
                    page += 1;
                    json = null;

                }
                while (pageCnt < total);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation is caught silently above and so ends the run normally. All other
                // exceptions are logged with their stack trace, then rethrown.
                using (var sw = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                {
                    sw.WriteLine("Error " + ex.Message + " - " + ex.StackTrace);
                }
                throw ex;
            }
            finally
            {
                try
                {
                    // Errors from ending the transaction are ignored so that GatherMatchesEnd
                    // always runs.
                    eh.EndTransaction();
                }
                catch { }
                GatherMatchesEnd();

            }
        }

        #endregion
    }


}
