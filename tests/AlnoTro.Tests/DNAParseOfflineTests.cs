using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DatabaseCore;
using DNAParse;
using ElvoNo.CLM3D;
using Xunit;

namespace AlnoTro.Tests
{
    public class DNAParseOfflineTests
    {
        // Ancestry's match and ICW files (the page's run on FTDNA files is in AutosomalPageTests), with
        // options as the CLM3D page sets them (cluster sort "By size" is the default that used to
        // throw in WriteData).
        [Fact]
        public void ClusterTool_ClustersAncestryMatchAndIcwFiles_AndWritesTheReports()
        {
            var tool = new ClusterTool { ICWs = new List<CL_ICW>(), Matches = new Dictionary<string, CL_Match>(), Ancestors = new List<CL_Ancestor>() };
            tool.Options.mincM = 1;
            tool.Options.maxcM = 400;
            Assert.Equal("", tool.ReadMatches(Sites.Fixture("Offline/m_Jane_Doe.csv"), "Ancestry"));
            Assert.Equal("", tool.ReadICWs(Sites.Fixture("Offline/i_Jane_Doe.csv"), "Ancestry"));
            tool.Options.SortBy = SortOption.ByInclusion;
            tool.Options.Threshold = InclusionThreshold.Standard;
            tool.Options.ClusterSort = ClusterSortOption.BySize;
            tool.FindClusters();
            string dir = Ui.NewFolder("alnotro-offline");
            tool.WriteData("Jane Doe", dir, out _);

            Assert.Single(Directory.GetFiles(dir, "clm3d_Jane_Doe_*.xlsx"));
            Assert.Single(Directory.GetFiles(dir, "clm3d_Jane_Doe_*.html"));
            var rows = File.ReadAllLines(Directory.GetFiles(dir, "*_clusters.csv").Single()).Skip(1).Select(l => l.Split(',')).ToList();
            // The Smiths and the Browns form one cluster each; the unlinked and the over-range
            // matches are left out, and so is Hal Green, in the shared lists of one Brown and one
            // Smith only (when a match leaves, the partners it listed lose the point).
            var clusters = rows.GroupBy(r => r[2]).Select(g => string.Join(" ", g.Select(r => r[0].Trim('"').Split(' ')[1]).Distinct())).OrderBy(x => x);
            Assert.Equal(new[] { "Brown", "Smith" }, clusters);
            Assert.Equal(6, rows.Count);
            Assert.All(rows, r => Assert.Equal("0", r[3]));

            // Forced tag clustering seeds only tagged kits among the matches (X9 is over the range).
            tool.ReadMatches(Sites.Fixture("Offline/m_Jane_Doe.csv"), "Ancestry");
            tool.ReadICWs(Sites.Fixture("Offline/i_Jane_Doe.csv"), "Ancestry");
            tool.TagKits.Add("Brown line", new List<string> { "X9", "A1", "A2", "A3" });
            tool.Options.TagWeight = TagWeightOption.ClusterFull;
            tool.FindClusters();
            dir = Ui.NewFolder("alnotro-offline");
            tool.WriteData("Jane Doe", dir, out _);
            Assert.Equal(new[] { "1 Brown", "1 Brown", "1 Brown", "2 Smith", "2 Smith", "2 Smith" },
                File.ReadAllLines(Directory.GetFiles(dir, "*_clusters.csv").Single()).Skip(1).Select(l => l.Split(',')).Select(r => r[2] + " " + r[0].Trim('"').Split(' ')[1]));
        }

        // The cookie file binder used to refuse a type the container holds, so nothing was read.
        [Fact]
        public void MHParse_CookieFile_IsReadBack()
        {
            string file = Path.Combine(Ui.NewFolder("alnotro-offline"), "Cookie.txt");
            var jar = new System.Net.CookieContainer();
            jar.Add(new System.Net.Cookie("sid", "42", "/", "www.myheritage.com"));
            MHParse.WriteCookiesToDisk(file, jar);
            Assert.Equal("sid=42", MHParse.ReadCookiesFromDisk(file).GetCookieHeader(new Uri("https://www.myheritage.com/")));
        }

        [Fact]
        public void DGedcom_ClusterFile_IsReadBack()
        {
            var ancestors = new List<CL_Ancestor> {
                new CL_Ancestor { MatchID = "A1", PersonId = "a1", RelId = 1, Given = "Anna", Surname = "Brown", BirthDate = "1950", FatherId = "a2" },
                new CL_Ancestor { MatchID = "A1", PersonId = "a2", RelId = 2, Given = "Tom", Surname = "Brown", BirthDate = "1920", FatherId = "a4" },
                new CL_Ancestor { MatchID = "A1", PersonId = "a4", RelId = 4, Given = "John", Surname = "Brown", BirthDate = "1890", BirthPlace = "Leeds" },
                new CL_Ancestor { MatchID = "A2", PersonId = "b2", RelId = 2, Given = "Sam", Surname = "Brown", BirthDate = "1925", FatherId = "b4" },
                new CL_Ancestor { MatchID = "A2", PersonId = "b4", RelId = 4, Given = "John", Surname = "Brown", BirthDate = "1890", BirthPlace = "Leeds", FatherId = "b8" },
                new CL_Ancestor { MatchID = "A1", PersonId = "a8", RelId = 8, Given = "Will", Surname = "Brown", BirthDate = "1860" },
                new CL_Ancestor { MatchID = "A2", PersonId = "b8", RelId = 8, Given = "Will", Surname = "Brown", BirthDate = "1860" },
                new CL_Ancestor { MatchID = "A2", PersonId = "b1", RelId = 1, Given = "John", Surname = "Brown", BirthDate = "", FatherId = "b2" },
            };
            ancestors[2].FatherId = "a8";
            // What WriteData gathers for the common ancestor of matches A1 and A2 in cluster 1, and
            // for Sam Brown, in A2's line only here.
            var stats = new AncestorStats { MatchIDs = { "A1", "A2" }, PersonIds = { "a4", "b4" }, ClusterNumbers = { "1" } };
            var sam = new AncestorStats { MatchIDs = { "A2" }, PersonIds = { "b2" }, ClusterNumbers = { "1" } };
            string dir = Ui.NewFolder("alnotro-offline");
            string file = Path.Combine(dir, "Cluster_1.ged"), again = Path.Combine(dir, "again.ged");
            var cluster = new DGedcom();
            cluster.CreateCluster("Cluster_1", new[] { new KeyValuePair<CL_Ancestor, AncestorStats>(ancestors[2], stats), new KeyValuePair<CL_Ancestor, AncestorStats>(ancestors[3], sam) }, ancestors);
            cluster.SaveFile(file);

            var read = new DGedcom();
            Assert.Equal("Success", read.LoadFile(file));
            read.SaveFile(again);
            string text = File.ReadAllText(file);
            Assert.Equal(text, File.ReadAllText(again));
            // Both lines of descent hang below the one John Brown.
            Assert.Contains("1 HUSB @a4@\n1 CHIL @a2@\n1 CHIL @b2@", text.Replace("\r", ""));
            Assert.Contains("0 @a1@ INDI", text);
            // Going up from Sam Brown, his father and grandfather (b4, b8, found as a4 and a8) are
            // linked under the ids they were added as: no family of their own ids, none for Sam.
            Assert.Contains("1 HUSB @a8@\n1 CHIL @a4@\n", text.Replace("\r", ""));
            Assert.Equal(4, Regex.Matches(text, "@ FAM").Count);
            Assert.Single(Regex.Matches(text, "CHIL @b2@"));
            // John Brown of A2, with no birth date and reached from both ancestors, is there once.
            Assert.Equal("Duplicate", cluster.AddIndi("b1", "John", "Brown", "Unknown", "", null, false, null, null, "A2"));
            // A file that cannot be read gives the message (it used to wait for a console key).
            Assert.Equal("Could not read file, encountered error CannotOpenFile", new DGedcom().LoadFile(Path.Combine(dir, "none.ged")));

            // The tree report follows the parents by their ids, a mother's id beginning with the father's too.
            new DBManager { ExportDir = dir }.initDB("trees.db", true);
            var trees = new DGedcom(dir, "trees.db");
            int tree = trees.eh.Add_DGTree(new DGTree { treeid = "Lee-1", basePersonId = "5", source = "WikiTree" });
            foreach (var (id, given, father, mother) in new[] { ("5", "Ann", "51", "512"), ("51", "Tom", "", ""), ("512", "Mary", "", "") })
                trees.eh.Add_DGIndividual(new DGIndividual { treeid = tree, source = "WikiTree", personId = id, given = given, surname = "Lee", fatherId = father, motherId = mother });
            string report = Path.Combine(dir, "trees.csv");
            using (var sw = new StreamWriter(report)) Assert.Equal("Success", trees.DGCreateCSV(sw, "WikiTree", "Lee-1"));
            Assert.Equal(new[] { "Ann 1", "Tom 2", "Mary 3" }, File.ReadAllLines(report).Select(l => l.Split("\",\"")).Select(f => f[5] + " " + f[10]));
        }
    }
}
