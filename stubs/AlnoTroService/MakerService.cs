// Stands in for the maker's web service (sign-in, settings, tags, anonymous names, uploads): a small working replacement on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlnoTroService
{
    /// <summary>
    /// Requests and replies are JSON objects with the callers' field names. Every signed-in call
    /// sends Token and gets it back in the reply; a reply has Status ("Success", "Error" or
    /// "Invalid"), Message on failure and Data.
    /// </summary>
    public class MakerService
    {
        /// <summary>Level every account signs in with: an unpaid one.</summary>
        public const string UnpaidLevel = "User";

        class Account { public string Password; public string Level = UnpaidLevel; }
        class TagLink { public string User, Kit, Match, Text; }

        public class Upload
        {
            public string Id, Username, UploadType, KitIdentifier;
            public List<JToken> Rows = new List<JToken>();
            public int Inserts;
            public bool Ended;
        }

        /// <summary>Values Setting/QuerySystem answers, by SettingKey.</summary>
        public Dictionary<string, string> Settings = new Dictionary<string, string>();

        public string Url { get; private set; }

        readonly object gate = new object();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly List<TagLink> links = new List<TagLink>();
        readonly Dictionary<string, JObject> tags = new Dictionary<string, JObject>();
        readonly Dictionary<string, JObject> kits = new Dictionary<string, JObject>();
        readonly List<Upload> uploads = new List<Upload>();
        WebApplication app;

        /// <summary>Starts on 127.0.0.1; address is a port or a URL whose port is used (0: a free port).</summary>
        public void Start(string address = "0")
        {
            int port = int.TryParse(address, out int p) ? p : new Uri(address).Port;
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
            app = builder.Build();
            Map("Auth/Authenticate", false, Authenticate);
            Map("Auth/Renew", true, (b, user) =>
            {
                tokens.Remove((string)b["Token"]);
                return new JObject { ["Token"] = NewToken(user) };
            });
            Map("Setting/QuerySystem", false, (b, user) =>
                Settings.TryGetValue((string)b["SettingKey"] ?? "", out string value) ? new JObject { ["Data"] = value } : Fail("Error", "Unknown setting"));
            Map("Kit/Insert", true, (b, user) =>
            {
                string kit = (string)b["KitIdentifier"];
                kits[user + "\n" + kit] = new JObject { ["KitIdentifier"] = kit, ["FullName"] = b["FullName"], ["Company"] = b["Company"] };
                return new JObject { ["Data"] = kit };
            });
            Map("Person/Mine", true, (b, user) =>
                new JObject { ["Data"] = new JArray(kits.Where(k => k.Key.StartsWith(user + "\n")).Select(k => k.Value)) });
            Map("Kit/TagInfo", true, (b, user) => new JObject { ["Data"] = TagInfo(user, b, false) });
            Map("Kit/FullInfo", true, (b, user) =>
            {
                kits.TryGetValue(user + "\n" + b["KitIdentifier"], out JObject kit);
                return new JObject { ["Data"] = new JObject { ["Kit"] = kit, ["Matches"] = TagInfo(user, b, true) } };
            });
            Map("UserTag/Mine", true, (b, user) =>
                new JObject { ["Data"] = new JArray(tags.Where(t => t.Key.StartsWith(user + "\n")).OrderBy(t => t.Key).Select(t => t.Value)) });
            Map("Match/AssociateTag", true, (b, user) => Tag(user, b, true));
            Map("Match/DisassociateTag", true, (b, user) => Tag(user, b, false));
            Map("Person/AnonNames", true, (b, user) =>
            {
                var names = new JObject();
                foreach (string name in List(b["NameList"]))
                    names[name] = AnonName(name);
                return new JObject { ["AnonNames"] = names };
            });
            Map("UserUpload/Begin", true, (b, user) =>
            {
                var upload = new Upload { Id = (uploads.Count + 1).ToString(), Username = user, UploadType = (string)b["UploadType"], KitIdentifier = (string)b["KitIdentifier"] };
                uploads.Add(upload);
                return new JObject { ["Data"] = upload.Id };
            });
            Map("UserUpload/Insert", true, (b, user) =>
            {
                Upload upload = FindUpload(user, b);
                if (upload == null || upload.Ended) return Fail("Error", "No open upload " + b["UserUploadID"]);
                var rows = List(b["JSON"]);
                upload.Rows.AddRange(rows);
                upload.Inserts++;
                return new JObject { ["Data"] = rows.Count };
            });
            Map("UserUpload/End", true, (b, user) =>
            {
                Upload upload = FindUpload(user, b);
                if (upload == null) return Fail("Error", "No upload " + b["UserUploadID"]);
                upload.Ended = true;
                return new JObject { ["Data"] = upload.Rows.Count };
            });
            app.StartAsync().Wait();
            Url = app.Urls.First().TrimEnd('/') + "/";
        }

        public void Stop()
        {
            app?.StopAsync().Wait();
        }

        public void WaitForShutdown()
        {
            app.WaitForShutdown();
        }

        /// <summary>For a test's own use only: gives an account a level (such as a paid one, which may schedule).</summary>
        public void SetLevel(string username, string level)
        {
            lock (gate)
            {
                if (!accounts.TryGetValue(username, out Account account))
                    accounts[username] = account = new Account();
                account.Level = level;
            }
        }

        /// <summary>The uploads kept so far, in the order they began.</summary>
        public List<Upload> Uploads
        {
            get { lock (gate) return uploads.ToList(); }
        }

        void Map(string path, bool signedIn, Func<JObject, string, JObject> handler)
        {
            app.MapPost("/" + path, async context =>
            {
                string text = await new StreamReader(context.Request.Body).ReadToEndAsync();
                JObject body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                JObject reply;
                lock (gate)
                {
                    string token = (string)body["Token"], user = null;
                    if (signedIn && (token == null || !tokens.TryGetValue(token, out user)))
                    {
                        reply = Fail("Error", "Invalid token");
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    }
                    else
                    {
                        reply = handler(body, user);
                        if (signedIn && reply["Token"] == null && reply["Status"] == null) reply["Token"] = token;
                    }
                }
                if (reply["Status"] == null) reply.AddFirst(new JProperty("Status", "Success"));
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(reply.ToString(Formatting.None));
            });
        }

        JObject Authenticate(JObject body, string unused)
        {
            string username = (string)body["username"], password = (string)body["password"];
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return InvalidLogin();
            if (!accounts.TryGetValue(username, out Account account))
                accounts[username] = account = new Account();
            if (account.Password == null)
                account.Password = password;
            else if (account.Password != password)
                return InvalidLogin();
            return new JObject { ["Token"] = NewToken(username), ["UserLevel"] = account.Level, ["CanSchedule"] = account.Level != UnpaidLevel };
        }

        static JObject InvalidLogin()
        {
            JObject reply = Fail("Invalid", "Invalid Login");
            reply["UserLevel"] = "Invalid";
            return reply;
        }

        string NewToken(string username)
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = username;
            return token;
        }

        /// <summary>Tags of the kit's matches (those listed, else all tagged ones): [{KitIdentifier, Tags}].</summary>
        JArray TagInfo(string user, JObject body, bool untagged)
        {
            string kit = (string)body["KitIdentifier"];
            List<string> matches = List(body["MatchKitIdentifierList"]).Select(m => m.ToString()).ToList();
            var mine = links.Where(l => l.User == user && l.Kit == kit).ToList();
            if (matches.Count == 0) matches = mine.Select(l => l.Match).Distinct().ToList();
            var data = new JArray();
            foreach (string match in matches.Distinct())
            {
                var found = mine.Where(l => l.Match == match).Select(l => tags[user + "\n" + l.Text]).ToList();
                if (found.Count > 0 || untagged)
                    data.Add(new JObject { ["KitIdentifier"] = match, ["Tags"] = new JArray(found) });
            }
            return data;
        }

        /// <summary>Associates (or takes away) TagText between Kit1Identifier and Kit2Identifier and each kit in KitIdentifierList.</summary>
        JObject Tag(string user, JObject body, bool associate)
        {
            string kit = (string)body["Kit1Identifier"], text = (string)body["TagText"];
            if (string.IsNullOrEmpty(text)) return Fail("Error", "No tag text");
            var matches = List(body["KitIdentifierList"]).Select(m => m.ToString()).ToList();
            if (!string.IsNullOrEmpty((string)body["Kit2Identifier"])) matches.Add((string)body["Kit2Identifier"]);
            int count = 0;
            foreach (string match in matches.Distinct())
            {
                bool linked = links.Any(l => l.User == user && l.Kit == kit && l.Match == match && l.Text == text);
                if (associate && !linked) links.Add(new TagLink { User = user, Kit = kit, Match = match, Text = text });
                if (!associate) links.RemoveAll(l => l.User == user && l.Kit == kit && l.Match == match && l.Text == text);
                if (associate != linked) count++;
            }
            if (associate)
                tags[user + "\n" + text] = new JObject { ["TagText"] = text, ["TagShape"] = body["TagShape"], ["TagColor"] = body["TagColor"] };
            return new JObject { ["Data"] = count };
        }

        Upload FindUpload(string user, JObject body)
        {
            return uploads.FirstOrDefault(u => u.Id == (string)body["UserUploadID"] && u.Username == user);
        }

        /// <summary>The same name always gives the same anonymous name.</summary>
        static string AnonName(string name)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(name));
            return "Anon " + Convert.ToHexString(hash, 0, 4);
        }

        /// <summary>A list sent as a JSON string inside the body (or as an array); none gives an empty list.</summary>
        static List<JToken> List(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null || (value.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)value)))
                return new List<JToken>();
            JArray array = value as JArray ?? JArray.Parse((string)value);
            return array.ToList();
        }

        static JObject Fail(string status, string message)
        {
            return new JObject { ["Status"] = status, ["Message"] = message };
        }
    }
}
