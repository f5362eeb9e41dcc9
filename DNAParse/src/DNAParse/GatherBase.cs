using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using DatabaseCore;

namespace DNAParse
{
    /// <summary>
    /// Shared state and plumbing of the site gatherers: export folder and database, cookies, the
    /// request-script runner, progress and the gather history.
    /// </summary>
    public class GatherBase
    {
        public CookieContainer eg = new CookieContainer();
        public string ExportDir { get; set; }
        public string dbName { get; set; }
        public DBManager eh = new DBManager();
        public Random rdm = new Random();
        /// <summary>
        /// Read/write and connect timeouts of a request, in milliseconds.
        /// </summary>
        public int hreadtime = 30000;
        public int htimeout = 30000;
        /// <summary>
        /// Shared by all gatherers so their database writes do not overlap.
        /// </summary>
        protected static Mutex dbMutex = new Mutex();

        /// <summary>
        /// Runs a database write while holding dbMutex, and releases it even if the write throws.
        /// </summary>
        protected static void WithDbMutex(Action write)
        {
            dbMutex.WaitOne();
            try
            {
                write();
            }
            finally
            {
                dbMutex.ReleaseMutex();
            }
        }
        public string ErrorMsg = string.Empty;
        public List<ProfileItem> pil = new List<ProfileItem>();
        public bool RunICW { get; set; }
        public bool RunTree { get; set; }
        public bool RunChromo { get; set; }
        public bool RunTriag { get; set; }
        /// <summary>
        /// Matches below mincM or above maxcM are not gathered; 99999 is the code's no-limit value.
        /// </summary>
        public float mincM = 0;
        public float maxcM = 99999;
        public CancellationToken token;
        public string Token { get; set; }
        public Dictionary<string, ProgressClass> PCValues = new Dictionary<string, ProgressClass>();
        public int subtot = 0;
        private Gather_History history;

        /// <summary>
        /// Without an export folder and database; set ExportDir before anything writes files.
        /// </summary>
        public GatherBase()
        {
        }

        public GatherBase(string exportDir, string dbName, string token)
        {
            try
            {
                // A file URI prefix is stripped so the rest can be used as a directory path.
                exportDir = exportDir.Replace("file://", "");
                ExportDir = exportDir;
                if (!Directory.Exists(ExportDir)) Directory.CreateDirectory(ExportDir);
                eh.ExportDir = exportDir;
                this.dbName = dbName;
                eh.initDB(dbName, false);
            }
            catch (Exception)
            {
            }
            Token = token;
        }

        /// <summary>
        /// Reports progress in tenths of a percent (every 10th count) and commits the database work
        /// in batches of 25. Throws when the token is cancelled.
        /// </summary>
        public void UpdateProgress(CancellationToken token, IProgress<ProgressClass> progressReport, int cnt, int total, string Status)
        {
            token.ThrowIfCancellationRequested();
            ProgressClass p = new ProgressClass();
            p.percent = (float)(int)((1000.0) * cnt / total);
            p.message = Status;
            p.cnt = cnt;
            p.tot = total;
            if (cnt / 10 * 10 == cnt)
                progressReport.Report(p);

            try
            {
                if (cnt / 25 * 25 == cnt)
                {
                    if (cnt != 0) eh.EndTransaction();
                    try
                    {
                        eh.StartTransaction();
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Records the start of a match gather for the kit guid in Gather_History. The company is
        /// the gatherer's name without "Gather" (GatherAncestry gives "Ancestry").
        /// </summary>
        public void GatherMatchesStart(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            try
            {
                history = new Gather_History();
                history.company = GetType().Name.Replace("Gather", "");
                history.kitIdentifier = guid;
                history.kitDescription = pil.Find(p => p.guid == guid)?.name;
                history.gatherICW = RunICW;
                history.gatherChromo = RunChromo;
                history.gatherTree = RunTree;
                history.minCM = mincM;
                history.maxCM = maxcM;
                history.requestDate = DateTime.Now;
                history.startDate = history.requestDate;
                eh.InsertGatherHistory(history);
            }
            catch (Exception)
            {
                history = null;
            }
        }

        /// <summary>
        /// Stores the end time of the gather begun by GatherMatchesStart, then its result counts.
        /// </summary>
        public void GatherMatchesEnd()
        {
            if (history == null) return;
            try
            {
                history.endDate = DateTime.Now;
                eh.UpdateGatherHistory(history);
                eh.FinalizeGatherHistory(history);
            }
            catch (Exception)
            {
            }
            history = null;
        }

        /// <summary>
        /// Runs a request script: "GET|POST url HTTP/1.1", header lines, "postdata: body", and "GO"
        /// to send. With returnhtml the first answer is returned; otherwise each GO sends and the
        /// script goes on. Returns null when the request could not be made.
        /// </summary>
        protected string doRequest(string reqs, bool returnhtml = true)
        {
            string method = null;
            string url = null;
            string postdata = null;
            List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
            try
            {
                foreach (string line in reqs.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.StartsWith("GET ") || line.StartsWith("POST ") || line.StartsWith("PUT "))
                    {
                        method = line.Substring(0, line.IndexOf(' '));
                        url = line.Substring(method.Length + 1).Replace(" HTTP/1.1", "");
                    }
                    else if (line.StartsWith("postdata"))
                    {
                        postdata = line.Replace("postdata: ", "");
                    }
                    else if (line.StartsWith("GO"))
                    {
                        string resp = http(method, SiteAddress.Resolve(url), headers, postdata);
                        if (returnhtml)
                            return resp;
                        url = "";
                        postdata = "";
                    }
                    else if (line.IndexOf(':') > 0)
                    {
                        headers.Add(new KeyValuePair<string, string>(line.Substring(0, line.IndexOf(':')).Trim(), line.Substring(line.IndexOf(':') + 1).Trim()));
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Sends one request with the cookie container eg. Returns the body, or the status code as
        /// text ("401", "404", "500", ...) when the site answers with an error status.
        /// </summary>
        private string http(string method, string url, List<KeyValuePair<string, string>> headers, string postdata)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.CookieContainer = eg;
            request.Timeout = htimeout;
            request.ReadWriteTimeout = hreadtime;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            foreach (KeyValuePair<string, string> h in headers)
            {
                switch (h.Key.ToLower())
                {
                    case "host":
                    case "content-length":
                    case "cookie":
                        break;
                    case "accept":
                        request.Accept = h.Value;
                        break;
                    case "content-type":
                        request.ContentType = h.Value;
                        break;
                    case "referer":
                        request.Referer = h.Value;
                        break;
                    case "user-agent":
                        request.UserAgent = h.Value;
                        break;
                    case "connection":
                        request.KeepAlive = h.Value.ToLower().StartsWith("keep-alive");
                        break;
                    default:
                        request.Headers[h.Key] = h.Value;
                        break;
                }
            }
            if (method.Equals("POST") || method.Equals("PUT"))
            {
                byte[] postBytes = new UTF8Encoding().GetBytes(postdata ?? "");
                request.ContentLength = postBytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                using (HttpWebResponse response = (HttpWebResponse)e.Response)
                {
                    return ((int)response.StatusCode).ToString();
                }
            }
        }
    }
}
