using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using DNAParse;
using SiteStandIn;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>
    /// GMParse's jobs as the GEDmatch page calls them and WikiTree's as the WikiTree page does,
    /// against SiteStandIn serving a copy of Fixtures/GEDmatch and Fixtures/WikiTree (kit T123456
    /// with matches Alice, Bob and Carol; Bob has the WikiTree id Jones-12 with two parents).
    /// </summary>
    [Collection("Sites")]
    public sealed class GEDmatchTests : IDisposable
    {
        const string Kit = "T123456";
        readonly string dir = Path.Combine(Path.GetTempPath(), "alnotro-gm-" + Guid.NewGuid().ToString("N"));
        readonly SiteServer site;
        readonly DBManager db;
        readonly GMParse gm;

        public GEDmatchTests()
        {
            site = Sites.Serve(dir, "GEDmatch", "WikiTree");
            db = new DBManager { ExportDir = dir };
            db.initDB("test.db", true);
            gm = new GMParse(dir, "test.db", "http://127.0.0.1:1", "");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SiteAddress.Variable, null);
            site.Dispose();
        }

        // As GEDmatch.xaml.cs Matches_Clicked: the page awaits Task.Run of the gather.
        Task Gather(bool all)
        {
            gm.RunChromo = gm.RunICW = gm.RunTree = all;
            return Task.Run(() => gm.GatherMatches(CancellationToken.None, new Progress<ProgressClass>(), Kit));
        }

        static int Rows(string file) => File.ReadAllLines(file).Length - 1;

        [Fact]
        public void Login_GoodAndInvalid()
        {
            Assert.True(gm.Login("me@example.com", "p&w"));
            Assert.Contains(site.Requests, r => r.Method == "POST" && r.Path == "/app.gedmatch.com/login_check.php" && r.Body == "email=me@example.com&password=p%26w");
            File.WriteAllText(Path.Combine(dir, "site", "app.gedmatch.com", "login_check.php"), "<p>Invalid log in.</p>");
            Assert.False(gm.Login("me@example.com", "wrong"));
        }

        [Fact]
        public async Task GatherMatches_StoresAllAndWritesTheFiles()
        {
            await Gather(true);
            Assert.Equal(new[] { "A111111", "B222222", "C333333" }, db.SPGMKit().Select(k => k.kit_num).OrderBy(k => k));
            Assert.All(db.SPGMMatch(), m => Assert.True(m.kita == Kit && db.GM_HasICW(m)));
            Assert.Equal(12, db.SPGMChromo().Count);
            Assert.Contains(db.SPGMICW(), i => i.kita == "A111111" && i.kitb == "B222222");
            Assert.Equal(new[] { "Bob", "Mary", "Tom" }, db.Get_DGIndividual("WikiTree", "Jones-12").Select(i => i.given).OrderBy(g => g));
            string tree = Path.Combine(dir, "tree.csv");
            using (var sw = new StreamWriter(tree)) new DGedcom(dir, "test.db").DGCreateCSV(sw, "WikiTree", "Jones-12");
            // Bob (1), his father (2) and mother (3), each row ending at its 16th field as the report header does.
            Assert.Equal(new[] { "1", "2", "3" }, File.ReadAllLines(tree).Select(l => l.EndsWith("\"") ? l.Split("\",\"")[10] : l));
            Assert.Equal(3, Rows(Path.Combine(dir, Kit + "_GEDmatch_Matches.csv")));
            Assert.Equal(6, Rows(Path.Combine(dir, Kit + "_ChromosomeBrowser.csv")));
            // Pairs of matches that share: Alice-Bob and Bob-Carol, each way.
            Assert.Equal(4, Rows(Path.Combine(dir, Kit + "_ICW.csv")));
            Assert.False(File.Exists(Path.Combine(dir, "GEDmatchError.txt")));
        }

        [Fact]
        public async Task GatherTrees_WritesTheKitsTreesFile()
        {
            await Gather(false);
            await Task.Run(() => gm.GatherTrees(CancellationToken.None, new Progress<ProgressClass>()));
            Assert.StartsWith("Match_Name,", File.ReadAllText(Path.Combine(dir, Kit + "_GEDmatch_Trees.csv")));
        }

        [Fact]
        public void WikiTree_SavesTheAncestors_AndReportsAnUnknownId()
        {
            var wt = new WikiTree(dir);
            Assert.Equal("File saved at " + Path.Combine(dir, "Jones-12.ged"), wt.GetAncestors("Jones-12", "", ""));
            Assert.Equal(3, GeneGenie.Gedcom.Parser.GedcomRecordReader.CreateReader(Path.Combine(dir, "Jones-12.ged")).Database.Individuals.Count());
            Assert.Equal("Invalid WikiTree ID", wt.GetAncestors("Nobody-1", "", ""));
            Assert.False(File.Exists(Path.Combine(dir, "Nobody-1.ged")));
        }
    }
}
