using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DGC
{
    /// <summary>
    /// Small shared helpers: CSV field writing and single web requests outside the request scripts.
    /// </summary>
    public static class DGHelper
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Returns the value as one quoted CSV field (inner quotes doubled, line breaks as spaces,
        /// null as empty), followed by a comma when comma is true.
        /// </summary>
        public static string FixCSVField(string value, bool comma)
        {
            string field = "\"" + (value ?? string.Empty).Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
            return comma ? field + "," : field;
        }

        /// <summary>
        /// GETs url with the given cookies (cookies set by the answer are kept in the container),
        /// following redirects, and returns the body.
        /// </summary>
        public static string GetHttp(string url, CookieContainer cookies)
        {
            using (HttpClientHandler handler = new HttpClientHandler() { CookieContainer = cookies, UseCookies = true, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
            using (HttpClient http = new HttpClient(handler))
            {
                return http.GetStringAsync(DNAParse.SiteAddress.Resolve(url)).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// POSTs data serialised as JSON to url.
        /// </summary>
        public static Task<HttpResponseMessage> PostAsJsonAsync(string url, object data)
        {
            StringContent content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
            return client.PostAsync(url, content);
        }
    }
}
