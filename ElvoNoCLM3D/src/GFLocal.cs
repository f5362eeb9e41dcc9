/*
 * Runs a local Kestrel web host on localhost and calls it over HTTP. Start builds the host with
 * the Startup class, hands it a token through the ASPNETCORE_TOKEN environment variable and
 * launches it without waiting. The request methods then POST to paths under baseUrl and block on
 * the reply. Each request method makes its own HttpClient and catches every exception, returning
 * an empty collection, null or false instead. Stop requests shutdown of the host that Start built.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using Microsoft.AspNetCore.Hosting;

namespace ElvoNo.CLM3D
{
    public class GFLocal
    {
        private IWebHost host;
        private string Port;
        private string baseUrl;
        private bool _active;
        public bool Running { get { return this._active; } }

        /// <summary>
        /// Sets baseUrl but not Port, so the request methods use this port until Start replaces
        /// both.
        /// </summary>
        public GFLocal(string port = "8080")

        {
            this.baseUrl = "http://localhost:" + port + "/";
            this._active = false;
        }

        public void Start(string token, string port = "8080")
        {
            this.baseUrl = "http://localhost:" + port + "/";
            this.Port = port;
            this.host = new WebHostBuilder()
                 .UseKestrel()
                 .UseUrls("http://localhost:" + port)
                 .UseStartup<Startup>()
                 .Build();
            // A default token never signals, so the host keeps running until Stop.
            System.Threading.CancellationToken ct = new CancellationToken();
            // The variable is process-wide, so it is visible to the hosted app and everything else
            // in the process.
            Environment.SetEnvironmentVariable("ASPNETCORE_TOKEN",token);
            // RunAsync is not awaited, so Start returns at once; Running turns true before the
            // server is actually listening.
            host.RunAsync(ct);
            this._active = true;
        }

        public void Stop()
        {
            // Does nothing if Start was never called; the stop is not awaited.
            host?.StopAsync(new CancellationToken());
            // Running turns false at once, even while shutdown may still be in progress.
            this._active = false;
        }

        public List<string> MyTags()
        {
            List<string> MatchNames = new List<string>();
            try
            {
                HttpClient client = new HttpClient();
                Task<HttpResponseMessage> response = client.PostAsync(this.baseUrl + "UserTag/Mine", null);
                response.Wait();
                string js = response.Result.Content.ReadAsStringAsync().Result;
                // The reply must be an object whose Data items each have TagText; if any member is
                // missing, the exception is caught and only the names added so far are returned.
                foreach (var w in JsonConvert.DeserializeObject<dynamic>(js).Data)
                {
                    MatchNames.Add(w.TagText.ToString());
                }
            }
            catch
            {
            }
            return MatchNames;
        }


        public Dictionary<string, string> AnonNames(List<string> Names)
        {
            Dictionary<string, string> AnonNames = new Dictionary<string, string>();
            try
            {
                HttpClient client = new HttpClient();
                dynamic body = new ExpandoObject();
                // NameList holds a JSON string rather than an array, so ["A","B"] is sent as
                // {"NameList":"[\"A\",\"B\"]"}.
                body.NameList = JsonConvert.SerializeObject(Names);
                StringContent content = new StringContent(JsonConvert.SerializeObject(body));
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                Task<HttpResponseMessage> response = client.PostAsync(this.baseUrl + "Person/AnonNames", content);
                response.Wait();
                string js = response.Result.Content.ReadAsStringAsync().Result;
                dynamic anons = JsonConvert.DeserializeObject<dynamic>(js).AnonNames;
                // The AnonNames member is turned back into text and parsed as a string map; on
                // failure the empty dictionary stays.
                AnonNames = JsonConvert.DeserializeObject<Dictionary<string, string>>(anons.ToString());
            }
            catch
            {
            }
            return AnonNames;
        }

        public dynamic MatchTags(string KitIdentifier, List<string> MatchKeys)
        {
            try
            {
                HttpClient client = new HttpClient();
                dynamic body = new ExpandoObject();
                body.KitIdentifier = KitIdentifier;
                // The key list is double-encoded in the same way as in AnonNames.
                body.MatchKitIdentifierList = JsonConvert.SerializeObject(MatchKeys);
                StringContent content = new StringContent(JsonConvert.SerializeObject(body));
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                Task<HttpResponseMessage> response = client.PostAsync(this.baseUrl + "Kit/TagInfo", content);
                response.Wait();
                string js = response.Result.Content.ReadAsStringAsync().Result;
                // Returns the whole parsed reply, not just one member.
                return JsonConvert.DeserializeObject<dynamic>(js);

            }
            catch
            {
                return null;
            }
        }

        public bool Active(string KitIdentifier, List<string> MatchKeys)
        {
            bool returnVal;
            try
            {
                HttpClient client = new HttpClient();
                Task<HttpResponseMessage> response = client.PostAsync(this.baseUrl + "GF/Active", null);
                response.Wait();
                string js = response.Result.Content.ReadAsStringAsync().Result;
                // Only the exact, case-sensitive body Okay gives true; a JSON-quoted "Okay" gives
                // false.
                returnVal = js == "Okay";
            } catch
            {
                returnVal = false;
            }
            return returnVal;
        }
    }

}
