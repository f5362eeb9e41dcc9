using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;
using System.Web;
using DatabaseCore;
using System.Threading;
using Newtonsoft.Json;


namespace DNAParse
{
    public partial class FTDNAParse
    {
        /// <summary>
        /// Walks the pending matches in order and pages through each one's shared-match list 1500
        /// entries at a time; a failed page or an expired login throws, while cancellation returns
        /// quietly.
        /// </summary>
        public void GatherICW(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // One generator serves every retry, so the 5 to 10 second waits vary between attempts.
            Random rnd = new Random();

            String url = FTDNAResource.ICW;

            try
            {
                int cnt = 0;
                // create list of matches whose ICW still has to be gathered
                List<FTDNA_Matches> todoICW = dbAdmin.Todo_ICW(m_resultId1);
                // Captured once, so progress percentages are relative to the list as it stood at
                // the start.
                int total = todoICW.Count;
                foreach (FTDNA_Matches row in todoICW)
                {
                    // Besides reporting, this call throws OperationCanceledException when doCancel
                    // is set and commits the open transaction every 25 matches, so it must run
                    // before this match's rows are added.
                    UpdateProgress(token, progressReport, cnt++, total, "Gathering ICW");

                    // Pages are 1-based while offset counts entries already requested; the loop
                    // stops once offset reaches the server's count. Example: a count of 3200
                    // requests pages 1, 2 and 3 (offsets 0, 1500, 3000) and stops at 4500; a count
                    // of 0 still sends one request.
                    int page = 1;
                    int offset = 0;
                    int TOTAL_MATCHES = 0;
                    do
                    {
                        string txt = null;
                        int tries = 0;
                        dynamic responseObject = null;
                        // The inner loop makes at most six attempts: tries is tested after each
                        // failure, and the post-increment lets the values 0 through 4 pass.
                        do
                        {
                            // URL-encoding keeps the kit value from altering the query string when
                            // it replaces DGEKIT.
                            string kitEncrypted = HttpUtility.UrlEncode(row.kitEncrypted);
                            try
                            {
                                // The request text carries page, a fixed page size of 1500 and
                                // kit; doRequest returns the first GO line's response, and http
                                // returns an exception message instead of JSON on failure.
                                txt = doRequest(url.Replace("DGPAGE", page.ToString()).Replace("DGSIZE", "1500").Replace("DGEKIT", kitEncrypted), true);
                            }
                            catch
                            {
                                txt = null;
                            }
                            try
                            {
                                // A non-JSON body, such as an error message returned by http,
                                // throws here and leads to the wait-and-retry path.
                                responseObject = JsonConvert.DeserializeObject(txt);
                            }
                            catch
                            {
                                // An HTML page is kept for the expired-session check below.
                                if (txt != null && txt.Contains("<!doctype html>")) break;
                                txt = null;
                                System.Threading.Thread.Sleep(rnd.Next(5000, 10000));
                            }
                        } while (txt == null && tries++ < 5);
                        // A page that could not be read after every try ends the run before this
                        // match is marked, so its shared matches are gathered on a later run.
                        if (txt == null) throw new Exception("Error gathering ICW");

                        // An HTML page instead of JSON is treated as an expired login: the body is
                        // appended to FTDNAError.txt in ExportDir and the run stops before this
                        // match is marked.
                        if (txt.Contains("<!doctype html>"))
                        {
                            using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                            {
                                sw.Write("ICW Response error / " + txt);
                            }
                            throw new Exception("Need to login again.  Please click your login information");
                        }

                        dynamic data = responseObject.data;

                        // Treated as the total across all pages, not the entries on this page; it
                        // drives the paging condition.
                        TOTAL_MATCHES = responseObject.count;

                        // Each shared match is stored in both directions under the same resultId1.
                        // Example: match B sharing C adds rows (B, C) and (C, B), so a lookup from
                        // either match finds the other.
                        foreach (var icw in data)
                        {
                            string relationship1 = icw.resultId1 + "";
                            string relationship2 = icw.resultId2 + "";

                            FTDNA_ICW ftdna_icw = new FTDNA_ICW();
                            ftdna_icw.resultId1 = row.resultId1;
                            ftdna_icw.resultId2 = row.resultId2;
                            ftdna_icw.icw_resultId2 = relationship2;
                            // The date is stored as yyyy-MM-dd text, not as a DateTime.
                            ftdna_icw.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                            dbAdmin.AddFTDNA_icw(ftdna_icw);

                            ftdna_icw = new FTDNA_ICW();
                            ftdna_icw.resultId1 = row.resultId1;
                            ftdna_icw.resultId2 = relationship2;
                            ftdna_icw.icw_resultId2 = row.resultId2;
                            ftdna_icw.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                            dbAdmin.AddFTDNA_icw(ftdna_icw);
                        }

                        offset += 1500;
                        page++;
                    } while (offset < TOTAL_MATCHES);

                    // Set only after every page of this match is stored; the transaction holding
                    // these rows is committed by a later UpdateProgress or by FinishProgress.
                    row.icw_date = DateTime.Now;

                    dbAdmin.UpdateFTDNAMatch(row);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from UpdateProgress; the finally block below reports once
                // more after this.
                FinishProgress(progressReport, "Cancelling Retrieving FTDNA Data");

                return;
            }
            catch (Exception ex2)
            {
                // Reports zero progress with an error message before passing the exception to the
                // caller; the finally block still commits the open transaction.
                UpdateProgress(token, progressReport, 0, 3, "Error Gathering ICW");
                throw ex2;
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the last open transaction is
                // ended here.
                FinishProgress(progressReport, "Completed ICW Upload");
            }
        }

        /// <summary>
        /// percent is in tenths of a percent, 0 to 1000. Example: cnt 37 of total 300 gives 1000.0
        /// * 37 / 300 = 123.33, and the int cast keeps 123, i.e. 12.3%.
        /// </summary>
        private void UpdateProgress(CancellationToken token, IProgress<ProgressClass> progressReport, int cnt, int total, string Status)
        {
            if (doCancel) token.ThrowIfCancellationRequested();
            ProgressClass p = new ProgressClass();
            p.percent = (float)(int)((1000.0) * cnt / total);
            p.message = Status;
            p.cnt = cnt;
            p.tot = total;
            // Integer division makes this true only for multiples of 10, so progress is reported
            // at counts 0, 10, 20 and so on.
            if (cnt / 10 * 10 == cnt)
                progressReport.Report(p);

            try
            {
                // At count 0 a first transaction is opened; at 25, 50 and so on the previous one
                // is committed and a new one opened, grouping writes in batches of 25 matches.
                // Errors from either call are swallowed, so gathering goes on after a failed
                // commit.
                if (cnt / 25 * 25 == cnt)
                {
                    if (cnt != 0) dbAdmin.EndTransaction();
                    try
                    {
                        dbAdmin.StartTransaction();
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Reports completion at 1000 (100%) however many items were done, and commits whatever
        /// transaction UpdateProgress left open.
        /// </summary>
        private void FinishProgress(IProgress<ProgressClass> progressReport, string Status)
        {
            ProgressClass p = new ProgressClass();
            p.percent = 1000;
            p.message = Status;
            progressReport.Report(p);

            try
            {
                dbAdmin.EndTransaction();
            }
            catch { }
        }

        /// <summary>
        /// Returns the text of the first value="..." attribute after the first occurrence of val in
        /// s. Example: with s = &lt;input name="k" value="abc"&gt; and val = name="k" it returns
        /// abc. If val is absent, IndexOf gives -1 and the second IndexOf throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string ExtractFormData(string val, string s)
        {
            string searching = val;
            string right = "value=\"";

            int index = s.IndexOf(searching);
            int index2 = s.IndexOf(right, index);
            int len = (index2 + right.Length);
            int index3 = s.IndexOf("\"", len);

            return s.Substring(len, index3 - len);
        }


        /// <summary>
        /// Reads reqs as a script of header-style lines: GET or POST lines set method and URL,
        /// known header lines set values, and a line starting with GO sends the request through
        /// http with the values gathered so far. With returnhtml true the first GO's response is
        /// returned; otherwise null is returned. Any exception is swallowed and yields null.
        /// </summary>
        private string doRequest(string reqs, bool returnhtml)
        {
            string txt = null;
            string strAccept = null;
            string strContentType = null;
            string strurl = null;
            string strMethod = null;
            // "0" means no X-Requested-With line was seen; http sends that header only for "1".
            string strXReq = "0";
            string strPostdata = null;
            string strRef = null;
            string strUserAgent = null;
            string strOrigin = null;
            string strAE = null;
            string strAL = null;
            string strCC = null;
            string strUIR = null;
            string strCon = null;


            try
            {
                // The script may use CRLF, CR or LF; when a split yields a single line the next
                // separator is tried. Example: "GET /x\nGO" has no CRLF or CR, so only the LF
                // split gives two lines.
                string[] lines = reqs.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                int nC = lines.Count() - 1;

                if (nC == 0) lines = reqs.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                nC = lines.Count() - 1;
                if (nC == 0) lines = reqs.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                nC = lines.Count() - 1;


                for (int i = 0; i <= nC; i++)
                {
                    if (lines[i].StartsWith("POST"))
                    {
                        strMethod = "POST";
                        // Only the method prefix and a trailing " HTTP/1.1" are removed, so the
                        // path and query left on the line become the URL.
                        strurl = lines[i].Replace("POST ", "");
                        strurl = strurl.Replace(" HTTP/1.1", "");
                    }
                    if (lines[i].StartsWith("GET"))
                    {
                        strMethod = "GET";
                        strurl = lines[i].Replace("GET ", "");
                        strurl = strurl.Replace(" HTTP/1.1", "");
                    }
                    if (lines[i].StartsWith("X-Requested-With"))
                        strXReq = "1";
                    if (lines[i].StartsWith("Host")) { }
                    if (lines[i].StartsWith("postdata"))
                    {
                        // Post data comes on a line starting with postdata: followed by the body,
                        // not after a blank line as in raw HTTP.
                        strPostdata = lines[i].Replace("postdata: ", "");
                    }
                    if (lines[i].StartsWith("User-Agent"))
                    {
                        strUserAgent = lines[i].Replace("User-Agent: ", "");
                    }
                    if (lines[i].StartsWith("Content-Type"))
                    {
                        strContentType = lines[i].Replace("Content-Type: ", "");
                    }
                    if (lines[i].StartsWith("Referer:"))
                    {
                        strRef = lines[i].Replace("Referer: ", "");
                    }
                    if (lines[i].StartsWith("Accept:"))
                    {
                        strAccept = lines[i].Replace("Accept: ", "");
                    }
                    if (lines[i].StartsWith("Origin:"))
                    {
                        strOrigin = lines[i].Replace("Origin: ", "");
                    }
                    // Accept-Encoding lines are ignored, so strAE stays null; http sets GZip
                    // decompression itself.
                    if (lines[i].StartsWith("Accept-Encoding:")) { }
                    if (lines[i].StartsWith("Accept-Language:"))
                    {
                        strAL = lines[i].Replace("Accept-Language: ", "");
                    }
                    if (lines[i].StartsWith("Cache-Control:"))
                    {
                        strCC = lines[i].Replace("Cache-Control: ", "");
                    }
                    if (lines[i].StartsWith("Upgrade-Insecure-Requests:"))
                    {
                        strUIR = lines[i].Replace("Upgrade-Insecure-Requests: ", "");
                    }
                    if (lines[i].StartsWith("Connection:"))
                    {
                        strCon = lines[i].Replace("Connection: ", "");
                    }

                    if (lines[i].StartsWith("GO"))
                    {
                        // Method and headers set by earlier lines carry over to later GO lines;
                        // only URL and post data are reset when returnhtml is false.
                        string data = http(strurl, strMethod, strRef, strPostdata, strUserAgent, strAccept, strContentType, strXReq, strOrigin, strAE, strAL, strCC, strUIR, strCon);

                        if (!returnhtml)
                        {
                            strurl = "";
                            strPostdata = "";
                        }
                        else
                        {
                            txt = data;

                            return txt;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return txt;
        }

        /// <summary>
        /// Sends one request with the shared cookies container and returns the response body as
        /// UTF-8 text. On any failure it returns the exception message instead and appends message
        /// and stack trace to FTDNAError.txt in ExportDir, so a caller cannot detect an error by a
        /// null result.
        /// </summary>
        private string http(string url, string method, string referer, string postdata, string useragent, string accept, string contenttype
                 , string xreq, string strOrigin, string strAE, string strAL, string strCC, string strUIR, string strCon
            )
        {

            string html = null;

            try
            {
                // These ServicePointManager settings are process-wide; they turn off the Expect:
                // 100-continue handshake and limit connections to TLS 1.2.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(SiteAddress.Resolve(url));
                webRequest.Method = method;
                webRequest.AllowAutoRedirect = true;
                webRequest.Timeout = 100000;
                webRequest.ReadWriteTimeout = 60000;
                // Sharing one container sends cookies set by earlier responses with this request.
                webRequest.CookieContainer = cookies;
                webRequest.Accept = accept;
                webRequest.ContentType = contenttype;
                webRequest.AutomaticDecompression = DecompressionMethods.GZip;

                if (xreq.Equals("1"))
                {
                    webRequest.Headers["X-Requested-With"] = "XMLHttpRequest";
                }
                // strRVT, when set, goes out as a __RequestVerificationToken header on every
                // request, GET included.
                if (strRVT != null)
                {
                    webRequest.Headers["__RequestVerificationToken"] = strRVT;
                }


                webRequest.Referer = referer;
                webRequest.UserAgent = useragent;

                if (strOrigin != null)
                {
                    webRequest.Headers["Origin"] = strOrigin;
                }
                if (strAL != null)
                {
                    webRequest.Headers["Accept-Language"] = strAL;
                }
                if (strAE != null)
                {
                    webRequest.Headers["Accept-Encoding"] = strAE;
                }
                if (strCC != null)
                {
                    webRequest.Headers["Cache-Control"] = strCC;
                }
                if (strUIR != null)
                {
                    webRequest.Headers["Upgrade-Insecure-Requests"] = strUIR;
                }
                if (strCon != null && strCon.StartsWith("Keep-Alive"))
                {
                    webRequest.KeepAlive = true;
                }
                if (method.ToLower().Equals("post") || method.ToLower().Equals("put"))
                {
                    // A POST or PUT with no post data still sends an empty body with
                    // Content-Length 0.
                    if (postdata == null) postdata = "";
                    byte[] bytes = new UTF8Encoding().GetBytes(postdata);

                    webRequest.ContentLength = bytes.Length;

                    Stream reqStream = webRequest.GetRequestStream();
                    reqStream.Write(bytes, 0, bytes.Length);
                    reqStream.Close();
                }

                string data = string.Empty;
                HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                data = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();

                // Adding the response cookies keeps session cookies in the shared container for
                // the next request.
                cookies.Add(response.Cookies);

                response.Close();

                html = data;

                return html;
            }
            catch (Exception ex)
            {
                try
                {
                    html = ex.Message;
                    using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "FTDNAError.txt"), true))
                    {
                        sw.Write(ex.Message + " / " + ex.StackTrace);
                    }
                }
                catch { }
                return html;
            }
        }

        /// <summary>
        /// Takes the low byte of each char and decodes those bytes as UTF-8. Example: the chars
        /// U+00C3 U+00A9 become bytes C3 A9, which decode to é; chars above U+00FF lose their high
        /// byte.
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
        /// Replaces spaces and the characters Windows does not allow in file names with
        /// underscores. Example: "A/B: C?" becomes "A_B__C_".
        /// </summary>
        private static string FixFileName(string fileName)
        {
            return fileName.Replace(" ", "_").Replace("<", "_").Replace(">", "_").Replace(":", "_").Replace("\"", "_").Replace("/", "_").Replace("\\", "_").Replace("|", "_").Replace("?", "_").Replace("*", "_");
        }

        private static string FixCSVData(string data)
        {
            // Replacements run left to right, so a newline first becomes two backslashes and n,
            // and those backslashes then become underscores: "a\nb" ends as "a__nb".
            return data.Replace("\"", "").Replace("\n", "\\\\n").Replace("\\", "_").Replace("|", "_").Replace("?", "_").Replace("*", "_");

        }

        private string GetValuE()
        {
            char[] cArray = "SECRET_PLACEHOLDER".ToCharArray();

            string s = new string(cArray);
            return s;
        }

        /// <summary>
        /// Builds a request that uses the cookie container, a separate field from the cookies
        /// container used by http, and a fixed browser User-Agent string; the caller sets method
        /// and headers.
        /// </summary>
        public HttpWebRequest CreateRequest(String uri)
        {
            HttpWebRequest rval = (HttpWebRequest)HttpWebRequest.Create(uri);

            rval.CookieContainer = cookie;

            rval.UserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/56.0.2924.87 Safari/537.36";
            return rval;
        }

        /// <summary>
        /// Collapses runs of spaces, drops double quotes and trims. Example: "Ann    Lee " with
        /// four spaces becomes "Ann  Lee " after the three-space replacement, then "Ann Lee".
        /// </summary>
        private string FixName(String name)
        {
            var remExtraSpacesRegex = new Regex(@"/[\s]+/");
            name = remExtraSpacesRegex.Replace(name, "_").Replace("   ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("\"", "").Trim();
            return name;
        }

    }
}
