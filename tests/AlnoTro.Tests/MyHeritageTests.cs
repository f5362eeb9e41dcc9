using System;
using System.IO;
using System.Linq;
using System.Threading;
using DatabaseCore;
using DNAParse;
using SiteStandIn;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>
    /// MHParse's jobs as MHGather and CredentialPage call them, against SiteStandIn serving a copy of
    /// Fixtures/MyHeritage (kit Test Person with matches Alice Smith, who has a tree, Bob Jones and
    /// Carol White; Bob shares with Alice and Carol).
    /// </summary>
    [Collection("Sites")]
    public sealed class MyHeritageTests : IDisposable
    {
        const string Kit = "dnakit-D-11111111-1111-1111-1111-111111111111";
        readonly string dir = Path.Combine(Path.GetTempPath(), "alnotro-mh-" + Guid.NewGuid().ToString("N"));
        readonly SiteServer site;
        readonly MHParse mh;
        readonly Progress<ProgressClass> progress = new Progress<ProgressClass>();

        public MyHeritageTests()
        {
            site = Sites.Serve(dir, "MyHeritage");
            new DBManager { ExportDir = dir }.initDB("test.db", true);
            mh = new MHParse(dir, "test.db");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SiteAddress.Variable, null);
            site.Dispose();
        }

        SQLite.SQLiteConnection Db() => new SQLite.SQLiteConnection(Path.Combine(dir, "test.db"));

        // The page names the account by siteID, whose reading used to keep only the opening quote.
        [Fact]
        public void Login_ReadsTheKits_AndRefusesAWrongPassword()
        {
            Assert.True(mh.Login("jane@example.com", "secret"));
            Assert.Equal("SITE1", mh.SiteID);
            Assert.Equal(new[] { Kit + " Test Person", "dnakit-D-55555555-5555-5555-5555-555555555555 Other Kit" }, mh.pil.Select(p => p.guid + " " + p.name));

            File.WriteAllText(Path.Combine(dir, "site", "www.myheritage.com", "account", "login"), "{\"success\":false}");
            Assert.False(new MHParse(dir, "test.db").Login("jane@example.com", "wrong"));
            Assert.Contains(site.Requests, r => r.Body == "email=jane%40example.com&password=wrong");
        }

        [Fact]
        public void GatherMatches_StoresMatchesSegmentsAndSharedMatches()
        {
            Assert.True(mh.Login("jane@example.com", "secret"));
            mh.GatherMatches(Kit, CancellationToken.None, progress);

            using var db = Db();
            Assert.Equal(new[] { "Alice Smith 120.5 True", "Bob Jones 80 False", "Carol White 60 False" },
                db.Query<MH_Match>("select * from MH_Match order by Id").Select(m => m.name + " " + m.totalCM + " " + m.has_tree));
            Assert.Equal(4, db.ExecuteScalar<int>("select count(*) from MH_Chromo"));
            Assert.Equal(4, db.ExecuteScalar<int>("select count(*) from MH_ICW"));
            Assert.Equal("https://www.myheritage.com/site-2/tree", db.ExecuteScalar<string>("select treeurl from MH_Tree"));

            // The cluster and matrix tools read the kit's matches and segments at once, as the pages do.
            var dbm = new DBManager { ExportDir = dir };
            dbm.initDB("test.db", false);
            string kit = Kit.Substring("dnakit-".Length);
            Assert.Equal(3, dbm.GetCLMatch(kit, "MyHeritage", 0, 9000, "").Count);
            Assert.Equal(4, dbm.GetCMAChromo(kit, "MyHeritage", 0, 9000).Count);
        }

        // With trees on: the tree request went to the match-list address and the person address lost
        // a character; the matches file asked for a column MH_Match lacks, so no file after it was written.
        [Fact]
        public void RunReport_WritesTheKitsReports()
        {
            Assert.True(mh.Login("jane@example.com", "secret"));
            mh.RunTree = true;
            mh.GatherMatches(Kit, CancellationToken.None, progress);
            mh.RunReport(Kit, CancellationToken.None, progress);

            Assert.Equal(4, File.ReadAllLines(Path.Combine(dir, "m_MH_Test_Person.csv")).Length);
            Assert.Contains("Smith,John,1920,1990,,,0,MyHeritage", File.ReadAllText(Path.Combine(dir, "a_MH_MH_Test_Person.csv")));
            Assert.Equal(4, File.ReadAllLines(Path.Combine(dir, "MH_Test_Person_Matches.csv")).Length);
            Assert.Equal(5, File.ReadAllLines(Path.Combine(dir, "MH_Test_Person_ChromosomeBrowser.csv")).Length);
            Assert.Equal(5, File.ReadAllLines(Path.Combine(dir, "MH_Test_Person_ICW.csv")).Length);
        }
    }
}
