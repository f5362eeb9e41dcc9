using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using DatabaseCore;
using DNAParse;
using SiteStandIn;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>
    /// The DNA sites for a test: SiteStandIn serving fixture folders, with the DNA-sites setting
    /// pointing at it.
    /// </summary>
    static class Sites
    {
        /// <summary>A gatherer's progress, reported to no one.</summary>
        public static readonly IProgress<ProgressClass> NoProgress = new Progress<ProgressClass>();

        public static string Fixture(string name, [CallerFilePath] string src = "") => Path.Combine(Path.GetDirectoryName(src), "Fixtures", name);

        /// <summary>
        /// Starts a gather with the site's reply file (path under the served folder) held back, so
        /// its request gets a 404 (a gatherer waits some seconds before it asks for a list again);
        /// cancels once that has happened, then puts the file back. So the gather is cancelled
        /// before it has that reply, whatever the timing.
        /// </summary>
        public static void CancelWhileHeld(SiteServer server, string file, Action start, Action cancel)
        {
            string path = Path.Combine(server.Folder, file);
            File.Move(path, path + ".held");
            int missed = server.Requests.Count(r => r.Status == 404);
            start();
            Assert.True(SpinWait.SpinUntil(() => server.Requests.Count(r => r.Status == 404) > missed, 10000));
            cancel();
            File.Move(path + ".held", path);
        }

        /// <summary>
        /// Ancestry: one account with kits K1 (Jane Doe) and K2; K1 has M1 (210.5 cM, group close,
        /// tag 5), M2 (150 cM) and M3 (40.2 cM) in group distant, shared matches M1-M2-M3, a
        /// three-person tree for M1 and ethnicity for each; folder, a variant of it.
        /// </summary>
        public static SiteServer Ancestry(string folder = "") => Serve(Directory.CreateTempSubdirectory().FullName, Path.Combine("Ancestry", folder));

        /// <summary>
        /// Serves a copy (in dir/site, so a test may change a reply) of the named fixture folders.
        /// </summary>
        public static SiteServer Serve(string dir, params string[] fixtures)
        {
            string site = Path.Combine(dir, "site");
            foreach (string fixture in fixtures)
                foreach (string f in Directory.GetFiles(Fixture(fixture), "*", SearchOption.AllDirectories))
                {
                    string to = Path.Combine(site, Path.GetRelativePath(Fixture(fixture), f));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(f, to, true);
                }
            var server = SiteServer.Start(site);
            Environment.SetEnvironmentVariable(SiteAddress.Variable, server.Address);
            return server;
        }
    }
}
