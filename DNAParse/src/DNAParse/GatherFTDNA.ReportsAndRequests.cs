/*
 * Exports a kit's stored match, segment, in-common-with and tree data to CSV files, loads match
 * and segment CSV files into the database, and sends HTTP requests described as plain text.
 * RunReports always runs the match export, then each optional export its flag enables, resetting
 * the database helper before each optional one and reporting progress before each. Each export
 * builds a SQL string for the kit held in m_eKit, hands it to eh.exportToCSVfile, and appends any
 * exception to FTDNAError.txt in ExportDir. doRequest parses a request script into method, URL,
 * headers and body, and hands them to http. http sends them with the shared cookie container eg
 * and the doBearer, Bearer, strRVT and doRedirect fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CsvHelper;
using HtmlAgilityPack;
using Newtonsoft.Json;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        /// <summary>
        /// Resets the database helper first, then clears only the data set named by clearType for
        /// the given kit; any other clearType value leaves just the reset, and any exception is
        /// discarded.
        /// </summary>
        public void Reset(string guid, string clearType)
        {
            try
            {
                eh.ResetDB();
                switch (clearType)
                {
                    case "Chromosome":
                        eh.FTDNAClearChromosome(guid);
                        break;
                    case "ICW":
                        eh.FTDNAClearICW(guid);
                        break;
                    case "Tree":
                        eh.FTDNAClearTrees(guid);
                        break;
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// The guid argument is replaced by m_eKit, so every report runs for the current kit. The
        /// progress total is one for the match export plus one per enabled flag. For example, with
        /// RunChromo and RunTree set and the other flags off, tot is 3 and the reports carry cnt 0,
        /// 1 and 2, because i is read before it is incremented.
        /// </summary>
        public void RunReports(string guid, CancellationToken token, IProgress<DatabaseCore.ProgressClass> progressReport, string fileName, float mincM, float maxcM, string filter = null)
        {
            fileName = FixFileName(fileName);
            guid = m_eKit;
            int i = 0;
            int cnt = 1;
            if (RunChromo) cnt++;
            if (RunICW) cnt++;
            if (RunTriag) cnt++;
            if (RunTree) cnt++;
            var p = new DatabaseCore.ProgressClass() { percent = 0, message = "Matches", cnt = i++, tot = cnt };
            progressReport.Report(p);
            // The match export runs without a preceding ResetDB; each later export resets the
            // helper before it starts.
            RunReportMatch(fileName, guid, mincM, maxcM, filter);
            if (RunChromo)
            {
                eh.ResetDB();
                p = new DatabaseCore.ProgressClass() { percent = 0, message = "Chromosome", cnt = i++, tot = cnt };
                progressReport.Report(p);
                RunReportChromosome(fileName, guid, mincM, maxcM, filter);
            }
            if (RunICW)
            {
                eh.ResetDB();
                p = new DatabaseCore.ProgressClass() { percent = 0, message = "ICW", cnt = i++, tot = cnt };
                progressReport.Report(p);
                RunReportICW(fileName, guid, mincM, maxcM, filter);
            }
            if (RunTree)
            {
                eh.ResetDB();
                p = new DatabaseCore.ProgressClass() { percent = 0, message = "Tree", cnt = i++, tot = cnt };
                progressReport.Report(p);
                RunReportTree(fileName, guid, mincM, maxcM, filter);
            }
        }

        public void RunReportMatch(string fileName, string guid, float mincM, float maxcM, string filter)
        {
            try
            {
                // The subquery totals, per kit and match pair, only the segments of at least
                // mincM. ifnull then prefers those sums and falls back to the stored totals, with
                // commas turned into dots so a comma decimal such as "12,5" reads as 12.5. The
                // nested replace collapses runs of spaces in names: four spaces become two after
                // the first pass and one after the second. Match_Date keeps the text before the
                // first space of strrbdate.
                string strsql =
"select replace(replace(Name,'   ',' '),'  ',' ') as \"Full_Name\", substr(strrbdate,1,instr(strrbdate,\" \")-1) as \"Match_Date\", strRELATIONSHIPRANGE as \"Relationship_Range\"" +
",strSUGGESTEDRELATIONSHIP as \"Suggested_Relationship\", ifnull(fc.totalcm,replace(fm.totalcm,\",\",\".\")) as \"Shared_cM\", ifnull(fc.maxcm,replace(longestcentimorgans,\",\",\".\")) as \"Longest_Block\"" +
", RELATIONSHIP as \"Known_Relationship\", EMAIL as \"Email\", userSURNAMES as \"Ancestral\", yHAPLO as \"YDNA_Haplogroup\"" +
", MtHAPLO as \"mtDNA_Haplogroup\", fm.eKit2 as \"ResultID2\", NOTE as \"Notes\", name as \"Name\"" +
" from ftdna_matches2 fm " +
" LEFT JOIN (select eKit1, eKit2, sum(fc.cmfloat) as totalCM, max(fc.cmfloat) as maxCM, sum(snpsI) as totalSNPS from FTDNA_Chromo2 fc where fc.cmfloat >= " + mincM.ToString() + " group by eKit1, eKit2) fc" +
" on fc.eKit1 = fm.eKit1 and fc.eKit2=fm.eKit2 ";
                // The kit value is escaped by doubling single quotes, so a quote inside it cannot
                // end the SQL literal.
                strsql += " where fm.eKit1='" + SqlEscape(m_eKit, "'") + "'";
                // Each bound is added only when it is positive, so passing 0 for mincM or maxcM
                // leaves that side unfiltered.
                if (mincM > 0)
                    strsql = strsql + " and totalcmf >= " + mincM.ToString() + " ";
                if (maxcM > 0)
                    strsql = strsql + " and totalcmf <= " + maxcM.ToString() + " ";
                strsql = strsql + " order by totalcmf desc";
                // The file name comes from ExportDir and m_kitNumber rather than the fileName
                // argument, so each run overwrites the previous export for the same kit.
                string filename = Path.Combine(ExportDir, m_kitNumber + "_Family_Finder_Matches.csv");
                eh.exportToCSVfile<FTDNAMatch>(filename, strsql);
            }
            catch (Exception e)
            {
                // Errors are appended, not overwritten, so FTDNAError.txt collects failures across
                // runs and across every export method.
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                {
                    sw.WriteLine("Error " + e.Message + " - " + e.StackTrace);
                }
            }
        }

        public void RunReportChromosome(string fileName, string guid, float mincM, float maxcM, string filter)
        {
            try
            {
                // The profile name is emitted as a double-quoted literal with embedded double
                // quotes doubled. The inner join keeps only matches that have at least one stored
                // segment, and each match yields one row per segment.
                string strsql =
"select \"" + SqlEscape(m_profileName, "\"") + "\" as \"Profile_Name\", replace(replace(fm.Name,'   ',' '),'  ',' ') as \"Full_Name\", CHROMOSOME as \"Chromosome\", p1 as \"Start\", p2 as \"End\", replace(cmfloat,\",\",\".\") as \"cM\", snpsI as \"SNPS\", fm.eKit2 as \"KitID\"" +
" from ftdna_matches2 fm " +
" INNER JOIN ftdna_chromo2 fc on fc.eKit2=fm.eKit2 and fc.eKit1=fm.eKit1";
                strsql += " where fm.eKit1='" + SqlEscape(m_eKit, "'") + "'";
                if (mincM > 0)
                    strsql = strsql + " and fm.totalcmf >= " + mincM.ToString() + " ";
                // A maxcM of 99999 or more is treated as no upper bound here, unlike the match
                // export, which tests maxcM > 0.
                if (maxcM < 99999)
                    strsql = strsql + " and fm.totalcmf <= " + maxcM.ToString() + " ";
                // ChromocM filters individual segments by their own cM, whereas mincM and maxcM
                // filter on the match's total.
                if (ChromocM > 0)
                    strsql = strsql + " and cmfloat >= " + ChromocM.ToString() + " ";
                strsql = strsql + " order by totalcmf desc, chromosome, start";

                string filename = Path.Combine(ExportDir, m_kitNumber + "_ChromosomeBrowser.csv");
                eh.exportToCSVfile<FTDNAChromo>(filename, strsql);
            }
            catch (Exception e)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                {
                    sw.WriteLine("Error " + e.Message + " - " + e.StackTrace);
                }
            }
        }

        public void RunReportICW(string fileName, string guid, float mincM, float maxcM, string filter)
        {
            try
            {
                // fi pairs each of the kit's matches (eKitMatch1) with a match they share
                // (eKitMatch2). The second join on ftdna_matches2 fetches that shared match's own
                // row under the same kit, to supply its name and email. The segment subquery
                // totals cM between the two matches, giving 0 when no segments are stored, and
                // distinct drops repeated joined rows.
                string strsql =
"select distinct replace(replace(fm.Name,'   ',' '),'  ',' ') as \"Profile_Name\", replace(replace(fmi.Name,'   ',' '),'  ',' ') as \"Full_Name\"" +
", ifnull(fc.totalCM,0) as \"Total_cM\", ifnull(fc.maxCM,0) as \"Max_cM\" , fmi.EMAIL as \"EMail\", fm.eKit2 as \"Profile_KitID\", fmi.ekit2 as \"Match_KitID\"" +
" from ftdna_matches2 fm" +
" INNER JOIN ftdna_ICW2 fi on fm.eKit1=fi.eKitKit and fm.eKit2=fi.eKitMatch1" +
" INNER JOIN ftdna_matches2 fmi on fmi.eKit1=fm.eKit1 and fmi.eKit2=fi.eKitMatch2" +
" LEFT JOIN (select eKit1, eKit2, sum(fc.cmfloat) as totalCM, max(fc.cmfloat) as maxCM, sum(snpsI) as totalSNPS from FTDNA_Chromo2 fc group by eKit1, eKit2) fc" +
" on fc.ekit1 = fi.ekitMatch1 and fc.ekit2=fi.eKitMatch2";
                strsql += " where fm.eKit1='" + SqlEscape(m_eKit, "'") + "'";
                // The cM bounds apply to the first match's total with the kit, not to the shared
                // match.
                if (mincM > 0)
                    strsql = strsql + " and fm.totalcmf >= " + mincM.ToString() + " ";
                if (maxcM < 99999)
                    strsql = strsql + " and fm.totalcmf <= " + maxcM.ToString() + " ";
                strsql = strsql + " order by fm.totalcmf desc";

                string filename = Path.Combine(ExportDir, m_kitNumber + "_ICW.csv");
                eh.exportToCSVfile<FTDNAICW>(filename, strsql);
            }
            catch (Exception e)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                {
                    sw.WriteLine("Error " + e.Message + " - " + e.StackTrace);
                }
            }
        }

        public void RunReportTree(string fileName, string guid, float mincM, float maxcM, string filter)
        {
            try
            {
                // FileMode.Create truncates any existing trees file. The StreamWriter owns the
                // FileStream and closes it when the using block ends.
                DGedcom dGedcom = new DGedcom(ExportDir, dbName);
                FileStream fileStream = new FileStream(Path.Combine(ExportDir, m_kitNumber + "_Family_Finder_Trees.csv"), FileMode.Create);
                using (StreamWriter sw = new StreamWriter(fileStream, Encoding.UTF8))
                {
                    // The header is written once. DGCreateCSV is then expected to write rows in
                    // this column order for each match's tree.
                    sw.WriteLine("testid,matchid,name,admin,surname,given,birthdate,deathdate,birthplace,deathplace,relid,sourcef,personid,fatherid,motherid,matchguid");
                    List<DatabaseCore.FTDNA_Matches2> matches1 = eh.GetFTDNA_Matches2(m_eKit);
                    foreach (DatabaseCore.FTDNA_Matches2 match in matches1)
                    {
                        // A fixed URL prefix is stripped from familyTreeUrl to leave the tree
                        // identifier passed to DGCreateCSV. A null familyTreeUrl throws here,
                        // which ends the loop and lands in the error log with the rows written so
                        // far left in the file.
                        dGedcom.DGCreateCSV(sw, Company, match.familyTreeUrl.Replace("https://tree.familytreedna.com/?sharedView=",""), match.eKit1, match.Name, "", match.eKit2);
                    }
                }
            }
            catch (Exception e)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                {
                    sw.WriteLine("Error " + e.Message + " - " + e.StackTrace);
                }
            }
            return;
        }

        public void RunReportTreeOld(string fileName, string guid, float mincM, float maxcM, string filter)
        {
            // The left join links each match to tree people by stripping a fixed prefix from the
            // match's tree URL and comparing the rest to personkitnum. Only matches with a
            // non-empty tree URL for m_resultId1 are kept. Dates are joined as year-month-day and
            // "--" is removed: year 1900 with empty month and day gives "1900--", which becomes
            // "1900", while all-empty parts give "".
            string strsql =
"select fm.name as \"Match_Name\", fm.resultid2 as Resultid, treeId as \"TreeId\", personKitNum as \"Kit_Number\", t.contactId as \"ContactId\"" +
", person_firstName as \"First_Name\", person_middleName as \"Middle_Name\", person_lastName as \"Last_Name\", imageFile as \"image_url\"" +
", motherId as \"Mother_Id\", fatherId as \"Father_Id\", generation as \"Generation\", person_gender as \"Gender\"" +
", replace(person_birthYear||'-'||person_birthMonth||'-'||person_birthDay,'--','') as \"Birth_Date\", person_birthPlace as \"Birth_Place\"" +
", replace(person_deathYear||'-'||person_deathMonth||'-'||person_deathDay,'--','') as \"Death_Date\", person_deathPlace as \"Death_Place\"" +
" from ftdna_matches fm left join ftdna_tree t on replace(fm.familytreeurl, 'https://www.familytreedna.com/my/family-tree/Share?k=', '') = t.personkitnum " +
"where fm.familytreeurl <> '' and resultid1 =\"" + SqlEscape(m_resultId1, "\"") + "\"";
            if (mincM > 0)
                strsql = strsql + " and fm.totalcmf >= " + mincM.ToString() + " ";
            if (maxcM < 99999)
                strsql = strsql + " and fm.totalcmf <= " + maxcM.ToString() + " ";
            strsql = strsql + " order by fm.totalcmf desc";

            string filename = Path.Combine(ExportDir, m_kitNumber + "_Family_Finder_Trees.csv");
            eh.exportToCSVfile<FTDNATree>(filename, strsql);
        }

        /// <summary>
        /// Doubles each occurrence of the quote character so it stays literal inside a SQL string
        /// delimited by that character; for example, O'Brien with a single quote becomes O''Brien.
        /// Null input returns null.
        /// </summary>
        private static string SqlEscape(string value, string quote)
        {
            return value == null ? null : value.Replace(quote, quote + quote);
        }

        /// <summary>
        /// Runs in two passes. The match file builds a name-to-ID map from each row's first column,
        /// and the segment file then uses that map to resolve rows without a match ID. BadDataFound
        /// is set to null so malformed fields do not stop parsing.
        /// </summary>
        public void LoadFiles(string fileMatch, string fileChromo, CancellationToken token, IProgress<DatabaseCore.ProgressClass> progressReport)
        {
            var p = new DatabaseCore.ProgressClass();
            p.message = "Loading Match";
            progressReport.Report(p);
            Dictionary<string, string> nvc = new Dictionary<string, string>();
            using (StreamReader sr1 = new StreamReader(fileMatch))
            using (var csv = new CsvReader(sr1))
            {
                csv.Configuration.BadDataFound = null;
                var records1 = csv.GetRecords<dynamic>();
                int i = 0;
                foreach (dynamic record in records1)
                {
                    try
                    {
                        DatabaseCore.MH_Match match = new DatabaseCore.MH_Match();
                        // The first row for a name wins, and later rows with the same name are
                        // skipped. Any row that fails to read is dropped silently.
                        if (nvc.ContainsKey(record.Name))
                        {
                            continue;
                        }
                        else
                        {
                            nvc.Add(record.Name, csv.GetField(0));
                        }
                    }
                    catch
                    {
                    }
                }
            }
            p = new DatabaseCore.ProgressClass();
            p.message = "Loading Chromo";
            progressReport.Report(p);
            int j = 0;

            using (StreamReader sr2 = new StreamReader(fileChromo))
            using (var csv = new CsvReader(sr2))
            {
                csv.Configuration.BadDataFound = null;
                var records2 = csv.GetRecords<dynamic>();
                foreach (dynamic record in records2)
                {
                    try
                    {
                        // Cancellation is checked once per segment row and ends the load quietly,
                        // keeping the rows already added.
                        token.ThrowIfCancellationRequested();
                    }
                    catch (Exception e)
                    {
                        return;
                    }
                    try
                    {
                        DatabaseCore.MH_Chromo chromo = new DatabaseCore.MH_Chromo();
                        string matchNum;
                        try
                        {
                            // Prefers the "DNA Match ID" column. When it is empty, or reading it
                            // throws (for example, because the column is absent), the ID is looked
                            // up by "Match name" in the map. A name missing from the map throws
                            // KeyNotFoundException, which the outer catch absorbs, so that row is
                            // skipped.
                            matchNum = csv.GetField<string>("DNA Match ID");
                            if (matchNum.Length == 0)
                                matchNum = nvc[csv.GetField<string>("Match name")].ToString();
                        }
                        catch
                        {
                            matchNum = nvc[csv.GetField<string>("Match name")].ToString();
                        }
                        if (matchNum.Length == 0)
                        {
                            continue;
                        }
                        // Stored segments are keyed by "dnamatch-" plus the resolved ID. For
                        // example, ID 12345 gives guid "dnamatch-12345".
                        chromo.guid = "dnamatch-" + matchNum;
                        chromo.chromosome = csv.GetField<int>("Chromosome");
                        chromo.cm = csv.GetField<float>("Centimorgans");
                        chromo.start = csv.GetField<int>("Start Location");
                        chromo.end = csv.GetField<int>("End Location");
                        chromo.snps = csv.GetField<int>("SNPs");
                        chromo.startrs = csv.GetField<string>("Start RSID");
                        chromo.endrs = csv.GetField<string>("End RSID");
                        eh.AddMH_Chromo(chromo);
                        p = new DatabaseCore.ProgressClass();
                        // j counts only the rows that were successfully added, so skipped rows do
                        // not advance the progress message.
                        p.message = "Loading Chromo " + (++j).ToString();
                        progressReport.Report(p);
                    }
                    catch (Exception e2)
                    {
                    }
                }
            }
        }

        void FinishProgress(IProgress<DatabaseCore.ProgressClass> progressReport, string Status)
        {
        }

        /// <summary>
        /// Finds the first occurrence of val in s, then the first value=" after it, and returns the
        /// text up to the next double quote. For example, val "tok" in &lt;input name="tok"
        /// value="abc"&gt; gives "abc". If val is absent, IndexOf returns -1 and the second IndexOf
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private string ExtractFormData(string val, string s)
        {
            var searchFor = val;
            var start = "value=\"";
            var start1 = s.IndexOf(searchFor);
            var start2 = s.IndexOf(start, start1);
            var first = start2 + start.Length;
            var end = s.IndexOf("\"", first);
            var value = s.Substring(first, end - first);
            return value;
        }

        private string doRequest(string reqs, bool returnhtml = true)
        {
            string response = null;
            string accept = null;
            string contenttype = null;
            string url = null;
            string method = null;
            string postdata = null;
            string xreq = "0";
            string referer = null;
            string useragent = null;
            string strOrigin = null;
            string strAE = null;
            string strAL = null;
            string strCC = null;
            string strUIR = null;
            string strCon = null;
            // doBearer is a shared field that http reads, so it is cleared here and set again only
            // when this script contains an Authorization line.
            doBearer = false;
            try
            {
                // Lines split on CRLF first. If that yields a single line, the text is split again
                // on CR alone and then on LF alone, so scripts with any of the three line endings
                // parse.
                string[] reqarr = reqs.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (reqarr.Count() == 1)
                    reqarr = reqs.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                if (reqarr.Count() == 1)
                    reqarr = reqs.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i <= reqarr.Count() - 1; i++)
                {
                    if (reqarr[i].StartsWith("POST"))
                    {
                        method = "POST";
                        // The verb and a trailing " HTTP/1.1" are stripped, so "GET /path
                        // HTTP/1.1" leaves "/path". SiteAddress.Resolve in http then turns that
                        // into the request address.
                        url = reqarr[i].Replace("POST ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }
                    if (reqarr[i].StartsWith("GET"))
                    {
                        method = "GET";
                        url = reqarr[i].Replace("GET ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }
                    // The header's value is ignored; its presence alone makes http send
                    // X-Requested-With: XMLHttpRequest.
                    if (reqarr[i].StartsWith("X-Requested-With")) xreq = "1";
                    if (reqarr[i].StartsWith("Host")) { }
                    // The body comes from a "postdata: " line in the script rather than from text
                    // after a blank line.
                    if (reqarr[i].StartsWith("postdata"))
                    {
                        postdata = reqarr[i].Replace("postdata: ", "");
                    }
                    if (reqarr[i].StartsWith("User-Agent"))
                    {
                        useragent = reqarr[i].Replace("User-Agent: ", "");
                    }
                    if (reqarr[i].StartsWith("Content-Type"))
                    {
                        contenttype = reqarr[i].Replace("Content-Type: ", "");
                    }
                    if (reqarr[i].StartsWith("Referer:"))
                    {
                        referer = reqarr[i].Replace("Referer: ", "");
                    }
                    if (reqarr[i].StartsWith("Accept:"))
                    {
                        accept = reqarr[i].Replace("Accept: ", "");
                    }
                    if (reqarr[i].StartsWith("Origin:"))
                    {
                        strOrigin = reqarr[i].Replace("Origin: ", "");
                    }
                    if (reqarr[i].StartsWith("Accept-Encoding:"))
                    {
                        strAE = reqarr[i].Replace("Accept-Encoding: ", "");
                    }
                    if (reqarr[i].StartsWith("Accept-Language:"))
                    {
                        strAL = reqarr[i].Replace("Accept-Language: ", "");
                    }
                    if (reqarr[i].StartsWith("Cache-Control:"))
                    {
                        strCC = reqarr[i].Replace("Cache-Control: ", "");
                    }
                    if (reqarr[i].StartsWith("Upgrade-Insecure-Requests:"))
                    {
                        strUIR = reqarr[i].Replace("Upgrade-Insecure-Requests: ", "");
                    }
                    if (reqarr[i].StartsWith("Connection:"))
                    {
                        strCon = reqarr[i].Replace("Connection: ", "");
                    }
                    // Only the presence of an Authorization line matters; http sends the Bearer
                    // field's value, not the token written in the script.
                    if (reqarr[i].StartsWith("Authorization"))
                    {
                        doBearer = true;
                    }
                    // A GO line sends the request built from the lines read so far. With
                    // returnhtml true, the first response is returned at once. Otherwise only url
                    // and postdata are cleared, headers carry over to the next GO, responses are
                    // discarded and the method returns null.
                    if (reqarr[i].StartsWith("GO"))
                    {
                        string resp = http(url, method, referer, postdata, useragent, accept, contenttype, xreq, strOrigin, strAE, strAL, strCC, strUIR, strCon);
                        if (!returnhtml)
                        {
                            url = "";
                            postdata = "";
                        }
                        else
                        {
                            response = resp;
                            return response;
                        }
                    }
                }
            }
            catch (Exception e) { }
            return response;
        }

        /// <summary>
        /// Sends one request and returns its body as a string. A 403, 401 or 404 returns that
        /// status code as text, and any other failure returns the exception message, so callers
        /// must check for these strings before treating the result as page content.
        /// </summary>
        private string http(string url, string method, string referer, string postdata, string useragent, string accept, string contenttype, string xreq, string strOrigin, string strAE, string strAL, string strCC, string strUIR, string strCon)
        {
            string response = null;
            bool retry = false;
            do
            {
                try
                {
                    // These are process-wide ServicePointManager settings: TLS 1.2 and no Expect:
                    // 100-continue, applied to every later request in the process.
                    ServicePointManager.Expect100Continue = false;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SiteAddress.Resolve(url));
                    request.Method = method;
                    request.AllowAutoRedirect = doRedirect;
                    // Both timeouts are in milliseconds, so 180000 gives each request three
                    // minutes to connect and three minutes per read or write.
                    request.Timeout = 180000;
                    request.ReadWriteTimeout = 180000;
                    // Sharing the eg cookie container carries session cookies from one call to the
                    // next; successful responses add their cookies back to it below.
                    request.CookieContainer = eg;
                    request.Accept = accept;
                    request.ContentType = contenttype;
                    request.AutomaticDecompression = DecompressionMethods.GZip;

                    if (xreq != null)
                    {
                        if (xreq.Equals("1"))
                        {
                            request.Headers["X-Requested-With"] = "XMLHttpRequest";
                        }
                    }
                    // strRVT is a class field, so once it is set, the token header goes on every
                    // request.
                    if (strRVT != null)
                    {
                        request.Headers["__RequestVerificationToken"] = strRVT;
                    }
                    request.Referer = referer;
                    request.UserAgent = useragent;
                    if (strOrigin != null)
                    {
                        request.Headers["Origin"] = strOrigin;
                    }
                    if (strAL != null)
                    {
                        request.Headers["Accept-Language"] = strAL;
                    }
                    if (strAE != null)
                    {
                        request.Headers["Accept-Encoding"] = strAE;
                    }
                    if (strCC != null)
                    {
                        request.Headers["Cache-Control"] = strCC;
                    }
                    if (strUIR != null)
                    {
                        request.Headers["Upgrade-Insecure-Requests"] = strUIR;
                    }
                    if (strCon != null)
                    {
                        if (strCon.StartsWith("Keep-Alive"))
                        {
                            request.KeepAlive = true;
                        }
                    }
                    // Bearer mode adds the authorization header and a fixed set of browser fetch
                    // and client-hint headers.
                    if (doBearer)
                    {
                        request.Headers["Authorization"] = "Bearer " + Bearer;
                        request.Headers["Sec-Fetch-Site"] = "same-origin";
                        request.Headers["Sec-Fetch-Mode"] = "cors";
                        request.Headers["Sec-Fetch-Dest"] = "empty";
                        request.Headers["DNT"] = "1";
                        request.Headers["sec-ch-ua"] = " \" Not;A Brand\";v=\"99\", \"Google Chrome\";v=\"91\", \"Chromium\";v=\"91\"";
                        request.Headers["sec-ch-ua-mobile"] = "?0";
                    }
                    // Only POST and PUT send a body. A null postdata is sent as an empty body, and
                    // ContentLength is set to the UTF-8 byte count before the stream is written.
                    if (method.ToLower().Equals("post") || method.ToLower().Equals("put"))
                    {
                        if (postdata == null)
                            postdata = "";
                        byte[] postBytes = new UTF8Encoding().GetBytes(postdata);
                        request.ContentLength = postBytes.Length;
                        Stream requestStream = request.GetRequestStream();
                        requestStream.Write(postBytes, 0, postBytes.Length);
                        requestStream.Close();
                    }
                    string closeResponse = string.Empty;
                    HttpWebResponse httpResponse=null;
                    try
                    {
                        httpResponse = (HttpWebResponse)request.GetResponse();
                        closeResponse = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                    }
                    catch (WebException e)
                    {
                        // Status codes are detected by searching the exception message text rather
                        // than reading the response status.
                        if (e.Message.Contains("302"))
                            closeResponse = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                        if (e.Message.Contains("403"))
                        {
                            try
                            {
                                httpResponse.Close();
                            }
                            catch { }
                            return "403";
                        }
                        if (e.Message.Contains("401"))
                        {
                            try
                            {
                                httpResponse.Close();
                            }
                            catch { }
                            retry = true;
                            return "401";
                        }
                        if (e.Message.Contains("404"))
                        {
                            try
                            {
                                httpResponse.Close();
                            }
                            catch { }
                            retry = true;
                            return "404";
                        }
                    }
                    catch (Exception e)
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                        {
                            sw.Write(e.Message + " / " + e.StackTrace);
                        }
                        throw e;
                    }
                    // Cookies from the response are merged into eg before the body is returned, so
                    // the next request carries them.
                    eg.Add(httpResponse.Cookies);
                    httpResponse.Close();
                    response = closeResponse;
                    return response;
                }
                catch (Exception e)
                {
                    // Unless a status-code branch set retry, the exception's message becomes the
                    // return value, which ends the loop.
                    if (!retry)
                    {
                        try
                        {
                            response = e.Message;
                        }
                        catch { }
                    }
                }
            } while (retry);
            return response;
        }

        /// <summary>
        /// Treats each character's code as one byte and decodes the bytes as UTF-8, undoing text
        /// whose UTF-8 bytes were read as single-byte characters. For example, "Ã©" (0xC3, 0xA9)
        /// becomes "é". Characters above 0xFF keep only their low byte under the default unchecked
        /// cast.
        /// </summary>
        public string DecodeFromUtf8(string utf8String)
        {
            // copy the string as UTF-8 bytes.
            byte[] utf8Bytes = new byte[utf8String.Length];
            for (int i = 0; i < utf8String.Length; ++i)
            {
                utf8Bytes[i] = (byte)utf8String[i];
            }

            return Encoding.UTF8.GetString(utf8Bytes, 0, utf8Bytes.Length);
        }

        /// <summary>
        /// Replaces spaces and characters not allowed in Windows file names with underscores. For
        /// example, "My Kit: A/B" becomes "My_Kit__A_B".
        /// </summary>
        static string FixFileName(string fileName)
        {
            return fileName.Replace(" ", "_")
                .Replace("<", "_")
                .Replace(">", "_")
                .Replace(":", "_")
                .Replace("\"", "_")
                .Replace("/", "_")
                .Replace("\\", "_")
                .Replace("|", "_")
                .Replace("?", "_")
                .Replace("*", "_");
        }

        /// <summary>
        /// The order of the replacements matters: quotes are removed first, and the backslashes
        /// that a newline turns into are replaced next. So "a\nb" becomes "a\\nb" with two
        /// backslashes, and then "a__nb".
        /// </summary>
        static string FixCSVData(string data)
        {
            return data
                .Replace("\"", "")
                .Replace("\n", "\\\\n")
                .Replace("\\", "_")
                .Replace("|", "_")
                .Replace("?", "_")
                .Replace("*", "_");
        }

        private string GetValuE()
        {
            string valA = "<SECRET_VALUE>";
            return valA;
        }
    }
}
