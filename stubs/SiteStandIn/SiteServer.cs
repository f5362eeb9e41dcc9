// Stand-in for the DNA sites (Ancestry, 23andMe, FTDNA, GEDmatch, MyHeritage) and WikiTree: answers each request from a folder of response files.
// Mapping: see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SiteStandIn
{
    /// <summary>One request the stand-in received: method, path and query as sent (starting with /host), body, status answered, file served.</summary>
    public record LoggedRequest(string Method, string Path, string Body, int Status, string File);

    public sealed class SiteServer : IDisposable, IAsyncDisposable
    {
        private readonly WebApplication app;
        private readonly List<LoggedRequest> log = new List<LoggedRequest>();
        private readonly TextWriter echo;

        /// <summary>The folder of response files (read at each request, so a test may change a file between calls).</summary>
        public string Folder { get; }
        /// <summary>http://127.0.0.1:PORT, without a trailing slash: the value for the DNA-sites setting.</summary>
        public string Address { get; private set; }
        /// <summary>A copy of the requests received so far, oldest first.</summary>
        public IReadOnlyList<LoggedRequest> Requests { get { lock (log) return log.ToList(); } }
        public void ClearLog() { lock (log) log.Clear(); }

        private SiteServer(string folder, int port, TextWriter echo)
        {
            Folder = Path.GetFullPath(folder);
            this.echo = echo;
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            builder.WebHost.UseKestrelCore().ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
            app = builder.Build();
            app.Run(Answer);
        }

        /// <summary>Starts on 127.0.0.1 (port 0: a free port) serving the given folder; echo, when given, gets one line per request.</summary>
        public static async Task<SiteServer> StartAsync(string folder, int port = 0, TextWriter echo = null)
        {
            var s = new SiteServer(folder, port, echo);
            await s.app.StartAsync();
            var bound = s.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            s.Address = bound.TrimEnd('/');
            return s;
        }

        public static SiteServer Start(string folder, int port = 0, TextWriter echo = null) => StartAsync(folder, port, echo).GetAwaiter().GetResult();

        /// <summary>The file names tried for a request path (/host/path) and raw query, most specific first, relative to Folder.</summary>
        public string[] Candidates(string path, string query)
        {
            var rel = path.TrimStart('/');
            if (rel.Length == 0 || rel.EndsWith("/") || Directory.Exists(Path.Combine(Folder, rel))) rel = rel.TrimEnd('/') + (rel.Length == 0 ? "" : "/") + "index";
            query = (query ?? "").TrimStart('?');
            return query.Length == 0 ? new[] { rel } : new[] { rel + "@" + query.Replace("/", "%2F"), rel };
        }

        private async Task Answer(HttpContext ctx)
        {
            var req = ctx.Request;
            string body;
            using (var r = new StreamReader(req.Body, Encoding.UTF8)) body = await r.ReadToEndAsync();
            var tried = Candidates(req.Path.Value, req.QueryString.Value);
            var file = tried.Select(f => Path.Combine(Folder, f)).FirstOrDefault(File.Exists);
            var res = ctx.Response;
            if (file == null)
            {
                res.StatusCode = 404;
                res.ContentType = "text/plain; charset=utf-8";
                await res.WriteAsync("SiteStandIn: no response file; tried " + string.Join(" , ", tried) + "\n");
            }
            else await WriteFile(res, await File.ReadAllBytesAsync(file));
            var entry = new LoggedRequest(req.Method, req.Path.Value + req.QueryString.Value, body, res.StatusCode, file == null ? null : Path.GetRelativePath(Folder, file));
            lock (log) log.Add(entry);
            if (echo != null) lock (echo) { echo.WriteLine($"{entry.Method} {entry.Path} -> {entry.Status} {entry.File}"); if (body.Length > 0) echo.WriteLine("  body: " + body); echo.Flush(); }
        }

        // A file starting with "HTTP/" is a whole response: "HTTP/1.1 302 Found", header lines, an empty line, then the body.
        // Any other file is the body of a 200 answer, typed application/json when it starts with '{' or '[', else text/html.
        private static async Task WriteFile(HttpResponse res, byte[] data)
        {
            int start = 0;
            if (data.Length >= 5 && Encoding.ASCII.GetString(data, 0, 5) == "HTTP/")
            {
                bool first = true;
                while (start < data.Length)
                {
                    int nl = Array.IndexOf(data, (byte)'\n', start);
                    int end = nl < 0 ? data.Length : nl;
                    var line = Encoding.UTF8.GetString(data, start, end - start).TrimEnd('\r');
                    start = nl < 0 ? data.Length : nl + 1;
                    if (line.Length == 0) break;
                    if (first) { res.StatusCode = int.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]); first = false; continue; }
                    int colon = line.IndexOf(':');
                    var name = line.Substring(0, colon).Trim();
                    res.Headers.Append(name, line.Substring(colon + 1).Trim());
                }
            }
            if (!res.Headers.ContainsKey("Content-Type"))
            {
                var lead = Encoding.UTF8.GetString(data, start, Math.Min(64, data.Length - start)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                res.ContentType = lead.StartsWith("{") || lead.StartsWith("[") ? "application/json; charset=utf-8" : "text/html; charset=utf-8";
            }
            await res.Body.WriteAsync(data, start, data.Length - start);
        }

        /// <summary>Ends when the process gets Ctrl+C or SIGTERM (for the program).</summary>
        public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();
        public async ValueTask DisposeAsync() => await app.DisposeAsync();
        public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
