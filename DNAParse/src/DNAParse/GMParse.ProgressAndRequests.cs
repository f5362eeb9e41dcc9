/*
 * Sends scripted HTTP requests to the site, reports progress, and cleans up strings for file
 * names, CSV fields and person names. doRequest reads a block of raw request-style lines and
 * passes the collected method, URL and headers to http each time a GO line appears. http shares
 * one cookie container across calls, so session cookies carry from one request to the next.
 * UpdateProgress and FinishProgress report per-mille progress and also group database writes into
 * transactions of 25 items, so FinishProgress must follow the last UpdateProgress to end the open
 * transaction.
 */
using DatabaseCore;
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Data;
using System.Threading;
using System.Text.RegularExpressions;
using System.Linq;

namespace DNAParse
{
    public partial class GMParse : GatherBase
    {
        private static readonly object _dbLock = new object();

        /// <summary>
        /// Reports progress on a 0 to 1000 scale, computed with integer division: cnt 5 of total
        /// 200 gives 5*1000/200 = 25. A total of zero makes that division throw. Every multiple of
        /// 25 (including 0) ends the current transaction, except at 0, and starts a new one. Errors
        /// from the transaction calls are swallowed.
        /// </summary>
        void UpdateProgress(CancellationToken token, IProgress<ProgressClass> progressReport, int cnt, int total, string Status)
        {
            // Cancellation is raised only when the doCancel flag is set, not just because the
            // token was cancelled.
            if (doCancel) token.ThrowIfCancellationRequested();
            ProgressClass progress = new ProgressClass();
            progress.percent = (float)(cnt * 1000 / total);
            progress.message = Status;
            progress.cnt = cnt;
            progress.tot = total;
            progressReport.Report(progress);
            try
            {
                // True only when cnt is a multiple of 25, for example 0, 25 and 50, because the
                // integer division drops any remainder.
                if (cnt / 25 * 25 == cnt) {
                    if (cnt != 0) dbAdmin.EndTransaction();
                    try { dbAdmin.StartTransaction(); } catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Reports completion as 1000 and commits the transaction left open by the last
        /// UpdateProgress batch.
        /// </summary>
        void FinishProgress(IProgress<ProgressClass> progressReport, string Status)
        {
            ProgressClass progress = new ProgressClass();
            progress.percent = 1000;
            progress.message = Status;
            progressReport.Report(progress);
            try { dbAdmin.EndTransaction(); } catch { }
        }

        /// <summary>
        /// Finds the first occurrence of val in s and returns the text between the next value=" and
        /// the following quote. For s = &lt;input name="tok" value="abc"&gt; and val "tok", the
        /// result is abc. If val is not found, i is -1 and the IndexOf call throws.
        /// </summary>
        string ExtractFormData(string val, string s)
        {
            string formtoken = val;
            string searchfor = "value=\"";
            int i = s.IndexOf(formtoken);
            int i2 = s.IndexOf(searchfor, i);

            int inHTMLStart = i2 + searchfor.Length;
            int nextquote = s.IndexOf("\"", inHTMLStart);

            return s.Substring(inHTMLStart, nextquote - inHTMLStart);
        }

        /// <summary>
        /// Interprets reqs as a script of request lines. The request line sets the method and URL,
        /// and header lines fill matching fields. Each GO line sends what has been collected so
        /// far. With returnhtml true, the response of the first GO is returned. Otherwise it
        /// returns null, and URL and post data are blanked after each GO while the headers carry
        /// over. Any exception except cancellation is swallowed and gives null.
        /// </summary>
        string doRequest(string reqs, bool returnhtml)
        {
            string htmlstr = null;
            string contenttype = null;
            string referer = null;
            string method = null;
            string url = null;
            string accept = null;
            string postdata = null;
            string useragent = null;
            // "1" marks that an X-Requested-With line was seen, and http then adds the
            // XMLHttpRequest header.
            string xreq = "0";
            string strOrigin = null;
            string strAE = null;
            string strAL = null;
            string strCC = null;
            string strUIR = null;
            string strCon = null;

            try
            {
                string[] reqlines = reqs.Split(new string[] { "\r\n" },
                StringSplitOptions.RemoveEmptyEntries);
    
                // Falls back to CR and then to LF as separators when splitting on CRLF leaves a
                // single line. For "GET /a HTTP/1.1\nGO", the CRLF and CR splits each give one
                // element, and the LF split gives two.
                if (reqlines.Count() - 1 == 0)
                    reqlines = reqs.Split(new string[] { "\r" },
                StringSplitOptions.RemoveEmptyEntries);

                if (reqlines.Count() - 1 == 0)
                    reqlines = reqs.Split(new string[] { "\n" },
                StringSplitOptions.RemoveEmptyEntries);

                for (int x = 0; x <= reqlines.Count() - 1; x++)
                {
                    if (reqlines[x].StartsWith("POST"))
                    {
                        method = "POST";
                        // Strips the verb and the HTTP/1.1 suffix, so "POST /x HTTP/1.1" leaves
                        // "/x" as the URL.
                        url = reqlines[x].Replace("POST ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }

                    if (reqlines[x].StartsWith("GET"))
                    {
                        method = "GET";
                        url = reqlines[x].Replace("GET ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }

                    if (reqlines[x].StartsWith("X-Requested-With"))
                    {
                        xreq = "1";
                    }

                    if (reqlines[x].StartsWith("Host"))
                    {
                    }

                    // The body of a POST is passed as a pseudo-header line beginning "postdata: ".
                    if (reqlines[x].StartsWith("postdata")) {
                        postdata = reqlines[x].Replace("postdata: ", "");
                    }

                    if (reqlines[x].StartsWith("User-Agent"))
                    {
                        useragent = reqlines[x].Replace("User-Agent: ", "");
                    }

                    if (reqlines[x].StartsWith("Content-Type"))
                    {
                        contenttype = reqlines[x].Replace("Content-Type: ", "");
                    }

                    if (reqlines[x].StartsWith("Referer:"))
                    {
                        referer = reqlines[x].Replace("Referer: ", "");

                    }

                    if (reqlines[x].StartsWith("Accept:"))
                    {
                        accept = reqlines[x].Replace("Accept: ", "");
                    }

                    if (reqlines[x].StartsWith("Origin:"))
                    {
                        strOrigin = reqlines[x].Replace("Origin: ", "");
                    }

                    if (reqlines[x].StartsWith("Accept-Encoding:"))
                    {
                    }

                    if (reqlines[x].StartsWith("Accept-Language:"))
                    {
                        strAL = reqlines[x].Replace("Accept-Language: ", "");
                    }
                

                    if (reqlines[x].StartsWith("Cache-Control:"))
                    {
                        strCC = reqlines[x].Replace("Cache-Control: ", "");
                    }

                    if (reqlines[x].StartsWith("Upgrade-Insecure-Requests:"))
                    {
                        strUIR = reqlines[x].Replace("Upgrade-Insecure-Requests: ", "");
                    }

                    if (reqlines[x].StartsWith("Connection:"))
                    {
                        strCon = reqlines[x].Replace("Connection: ", "");
                    }

                    // Any line starting with GO fires the request with the values collected so
                    // far.
                    if (reqlines[x].StartsWith("GO"))
                    { 
                        //making http web requests				
                        string result = http(url, method, referer, postdata, useragent, accept,
                        contenttype, xreq, strOrigin,
                        strAE, strAL, strCC, strUIR, strCon);

                        if (!returnhtml) {
                            url = string.Empty;
                            postdata = string.Empty;

                        } else {
                            htmlstr = result;
                            break;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
            return htmlstr;
        }

        /// <summary>
        /// Builds one HttpWebRequest from the given fields and returns the response body as UTF-8
        /// text. Response cookies are added to the shared cookies container for later calls. On any
        /// failure it returns the exception message instead of HTML, so callers receive that text
        /// as if it were a page. The message and stack trace are also appended to an error file in
        /// ExportDir.
        /// </summary>
        private string http(string url, string method,
         string referer, string postdata, string useragent,
         string accept, string contenttype, string xreq, string strOrigin, string strAE,
         string strAL, string strCC, string strUIR, string strCon)
        {
            string strHTML = null;
            try
            {
                // These ServicePointManager settings are process-wide, so they apply to every
                // request the application makes, not only this one.
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.DefaultConnectionLimit = 10;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                HttpWebRequest request =
                  (HttpWebRequest)WebRequest.Create(SiteAddress.Resolve(url));
                request.Method = method;
                request.AllowAutoRedirect = true;
                // 1000 * 60 * 60 ms is 3,600,000 ms, one hour, for the overall, read/write and
                // continue timeouts.
                request.Timeout = 1000 * 60 * 60;
                request.ReadWriteTimeout = 1000 * 60 * 60;
                request.ContinueTimeout = 1000 * 60 * 60;
                request.CookieContainer = cookies;
                request.Accept = accept;
                request.ContentType = contenttype;
                request.AutomaticDecompression = DecompressionMethods.GZip;
                if (xreq.Equals("1")) {
                    request.Headers["X-Requested-With"] = "XMLHttpRequest";

                }
                // strRVT is sent as a header on every request once it is set.
                if (strRVT != null)
                {
                    request.Headers["__RequestVerificationToken"] = strRVT;
                }

                request.Referer = referer;
                request.UserAgent = useragent;

                if (strOrigin != null) {
                    request.Headers["Origin"] = strOrigin;
                }
                if (strAL != null) {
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

                // Keep-alive is only switched on here for a Keep-Alive value; any other Connection
                // value leaves the request default unchanged.
                if (strCon != null) {
                    if (strCon.StartsWith("Keep-Alive")) {
                        request.KeepAlive = true;
                    }
                }


                // Only POST and PUT send a body: the post data as UTF-8 bytes, with ContentLength
                // set to the byte count.
                if (method.ToLower().Equals("post") || method.ToLower().Equals("put"))
                {
                    byte[] posted =
                      new UTF8Encoding().GetBytes(postdata);

                    request.ContentLength = posted.Length;
                    Stream post = request.GetRequestStream();
                    post.Write(posted, 0, posted.Length);
                    post.Close();
                }
                using (HttpWebResponse response =
                       (HttpWebResponse)request.GetResponse())
                {
                    strHTML = new StreamReader(response.GetResponseStream(),
                                               Encoding.UTF8).ReadToEnd();
                    // Storing response cookies keeps the session for the next call through the
                    // same container.
                    cookies.Add(response.Cookies);
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    strHTML = ex.Message;
                    using (StreamWriter outfile = new StreamWriter(Path.Combine(ExportDir, "GEDmatchError.txt"), true))
                    {
                        outfile.Write(ex.Message + " / " + ex.StackTrace);
                    }
                }
                catch { }
                    
            }
            return strHTML;
        }

        /// <summary>
        /// Treats each char as one byte, dropping any high bits above 255, then decodes the bytes
        /// as UTF-8. This suits text whose chars each hold one raw UTF-8 byte, for example two
        /// chars for the two bytes of an accented letter.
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
        /// Replaces spaces and the characters &lt; &gt; : " / \ | ? * with underscores, so "a b:c"
        /// becomes "a_b_c".
        /// </summary>
        private static string FixFileName(string fileName)
        {
            return fileName.Replace(@" ", @"_").Replace(@"<", @"_").Replace(@">", @"_").Replace(@":", @"_")
            .Replace("\"", "_").Replace(@"/", @"_").Replace(@"\", @"_").Replace(@"|", @"_").Replace(@"?", @"_").Replace(@"*", @"_");
        }
        /// <summary>
        /// Removes double quotes and replaces \ | ? * with underscores. A newline first becomes two
        /// backslashes and n, and the later backslash step then turns it into __n.
        /// </summary>
        private static string FixCSVData(string data)
        {
            return data.Replace("\"", "").Replace("\n", @"\\n").Replace(@"\", @"_").Replace(@"|", @"_").Replace(@"?", @"_").Replace(@"*", @"_");
        }

        private string GetValuE()
        {
            string s = "VALUE_PLACEHOLDER";

            return s;
        }

        /// <summary>
        /// Creates a GET-ready request that uses the cookie field and a fixed desktop browser user
        /// agent string.
        /// </summary>
        public HttpWebRequest CreateRequest(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.CookieContainer = cookie;
            request.UserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/56.0.2924.87 Safari/537.36";
            return request;
        }

        /// <summary>
        /// Removes double quotes and trims the name. Runs of spaces are shortened by one
        /// three-space replacement and three two-space replacements, so long runs are reduced but
        /// not always to a single space.
        /// </summary>
        string FixName(string name)
        {
            Regex rgxup = new Regex(@"/[\s]+/");
            name = rgxup.Replace(name, "_").Replace(@"   ", @" ").Replace(@"  ", @" ").Replace(@"  ", @" ").Replace(@"  ", @" ").Replace("\"", "").Trim();
            return name;
        }


    }
}
