using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using DatabaseCore;
using DNAParse;
using ElvoNo.CLM3D;
using Xunit;

namespace AlnoTro.Tests
{
    public class DNAParseOfflineTests
    {
        static string Fixture(string name, [CallerFilePath] string src = "") => Path.Combine(Path.GetDirectoryName(src), "Fixtures", "Offline", name);

        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "alnotro-offline-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        class Progress : IProgress<ProgressClass>
        {
            public void Report(ProgressClass value) { }
        }

        // Options as the CLM3D page sets them (cluster sort "By size" is the default that used to
        // throw in WriteData).
        [Theory]
        [InlineData("Ancestry", "m_Jane_Doe.csv", "i_Jane_Doe.csv")]
        [InlineData("FTDNA", "Jane_Doe_Family_Finder_Matches.csv", "Jane_Doe_ICW.csv")]
        public void ClusterTool_ClustersMatchAndIcwFiles_AndWritesTheReports(string company, string matchFile, string icwFile)
        {
            var tool = new ClusterTool { ICWs = new List<CL_ICW>(), Matches = new Dictionary<string, CL_Match>(), Ancestors = new List<CL_Ancestor>() };
            tool.Options.mincM = 1;
            tool.Options.maxcM = 400;
            Assert.Equal("", tool.ReadMatches(Fixture(matchFile), company));
            Assert.Equal("", tool.ReadICWs(Fixture(icwFile), company));
            tool.Options.SortBy = SortOption.ByInclusion;
            tool.Options.Threshold = InclusionThreshold.Standard;
            tool.Options.ClusterSort = ClusterSortOption.BySize;
            tool.FindClusters();
            string dir = NewFolder();
            tool.WriteData("Jane Doe", dir, out _);

            Assert.Single(Directory.GetFiles(dir, "clm3d_Jane_Doe_*.xlsx"));
            Assert.Single(Directory.GetFiles(dir, "clm3d_Jane_Doe_*.html"));
            var rows = File.ReadAllLines(Directory.GetFiles(dir, "*_clusters.csv").Single()).Skip(1).Select(l => l.Split(',')).ToList();
            // The Smiths and the Browns form one cluster each; the unlinked and the over-range
            // matches are left out.
            var clusters = rows.GroupBy(r => r[2]).Select(g => string.Join(" ", g.Select(r => r[0].Trim('"').Split(' ')[1]).Distinct())).OrderBy(x => x);
            Assert.Equal(new[] { "Brown", "Smith" }, clusters);
            Assert.Equal(company == "Ancestry" ? 6 : 5, rows.Count);
            Assert.All(rows, r => Assert.Equal("0", r[3]));
        }

        [Fact]
        public void MHParse_LoadFiles_StoresTheSegments()
        {
            string dir = NewFolder();
            new DBManager { ExportDir = dir }.initDB("mh.db", true);
            var mh = new MHParse(dir, "mh.db");
            mh.LoadFiles(Fixture("mh_matches.csv"), Fixture("mh_segments.csv"), CancellationToken.None, new Progress());

            using (var db = new SQLite.SQLiteConnection(Path.Combine(dir, "mh.db")))
            {
                var segs = db.Query<MH_Chromo>("select * from MH_Chromo order by chromosome");
                // The segment without a match ID is found by match name; the unreadable row is
                // skipped.
                Assert.Equal(new[] { "dnamatch-AAAAAAAA-1111:1:9000000", "dnamatch-AAAAAAAA-1111:5:8000000", "dnamatch-AAAAAAAA-2222:7:9500000" },
                    segs.Select(s => s.guid + ":" + s.chromosome + ":" + s.end));
                Assert.Equal(22.0f, segs[2].cm);
            }
        }

        // The cookie file binder used to refuse a type the container holds, so nothing was read.
        [Fact]
        public void MHParse_CookieFile_IsReadBack()
        {
            string file = Path.Combine(NewFolder(), "Cookie.txt");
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
                new CL_Ancestor { MatchID = "A2", PersonId = "b4", RelId = 4, Given = "John", Surname = "Brown", BirthDate = "1890", BirthPlace = "Leeds" },
            };
            // What WriteData gathers for the common ancestor of matches A1 and A2 in cluster 1.
            var stats = new AncestorStats { MatchIDs = { "A1", "A2" }, PersonIds = { "a4", "b4" }, ClusterNumbers = { "1" } };
            string dir = NewFolder();
            string file = Path.Combine(dir, "Cluster_1.ged"), again = Path.Combine(dir, "again.ged");
            var cluster = new DGedcom();
            cluster.CreateCluster("Cluster_1", new[] { new KeyValuePair<CL_Ancestor, AncestorStats>(ancestors[2], stats) }, ancestors);
            cluster.SaveFile(file);

            var read = new DGedcom();
            Assert.Equal("Success", read.LoadFile(file));
            read.SaveFile(again);
            string text = File.ReadAllText(file);
            Assert.Equal(text, File.ReadAllText(again));
            // Both lines of descent hang below the one John Brown.
            Assert.Contains("1 HUSB @a4@\n1 CHIL @a2@\n1 CHIL @b2@", text.Replace("\r", ""));
            Assert.Contains("0 @a1@ INDI", text);
            // A file that cannot be read gives the message (it used to wait for a console key).
            Assert.Equal("Could not read file, encountered error CannotOpenFile", new DGedcom().LoadFile(Path.Combine(dir, "none.ged")));
        }
    }
}
