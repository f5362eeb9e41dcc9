using System;
using System.Collections.Generic;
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
    /// Ancestry against SiteStandIn: one account with kits K1 (Jane Doe) and K2; K1 has M1 (210.5 cM,
    /// group close, tag 5), M2 (150 cM) and M3 (40.2 cM) in group distant, shared matches M1-M2-M3,
    /// a three-person tree for M1 and ethnicity for each.
    /// </summary>
    [Collection("Sites")]
    public class AncestryTests
    {
        /// <summary>A gatherer as the page makes one, on a new database in its own folder.</summary>
        internal static GatherAncestry NewGatherer()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            new DBManager { ExportDir = dir }.initDB("anc.db", true);
            return new GatherAncestry(dir, "anc.db", "token");
        }

        internal static SiteServer Site(string folder = "") => Sites.Serve(Directory.CreateTempSubdirectory().FullName, Path.Combine("Ancestry", folder));

        internal static string Rows(GatherAncestry ga, string sql)
        {
            using var db = new SQLite.SQLiteConnection(Path.Combine(ga.ExportDir, "anc.db"));
            return string.Join("|", db.QueryScalars<string>(sql));
        }

        /// <summary>The page's order: profiles, stats of the kit, then the gather with every switch on.</summary>
        static async Task<GatherAncestry> Gather(GatherAncestry ga = null)
        {
            ga ??= NewGatherer();
            ga.GatherProfiles();
            ga.GatherStats("K1");
            ga.RunICW = ga.RunTree = ga.RunEthnicity = true;
            await ga.GatherMatches("K1", CancellationToken.None, Sites.NoProgress);
            return ga;
        }

        [Fact]
        public async Task GatherMatches()
        {
            using var site = Site();
            var ga = await Gather();
            Assert.Equal("M1 close 210.5 True|M2 distant 150.0 False|M3 distant 40.2 False",
                Rows(ga, "select matchGuid || ' ' || groupName || ' ' || printf('%.1f', sharedCentimorgans) || ' ' || starred from Ancestry_matchGroups where testGuid = 'K1' order by sharedCentimorgans desc"));
            Assert.Equal("M2 9|M1 Smith line|M2 Smith line", Rows(ga, "select matchguid || ' ' || name from DNA_Tag order by name, matchguid"));
            Assert.Equal("M1 M2|M2 M1|M2 M3|M3 M2", Rows(ga, "select matchid || ' ' || icwid from Ancestry_ICW order by matchid, icwid"));
            // The tree's oldest people, who have no parents, are stored too.
            Assert.Equal("1 P1 Brown P2 P3|2 P2 Brown  |3 P3 Smith  ", Rows(ga, "select relid || ' ' || personId || ' ' || surname || ' ' || ifnull(fatherId, '') || ' ' || ifnull(motherId, '') from Ancestry_matchTrees where matchid = 'M1' order by relid"));
            Assert.Equal("M1 England Norway|M2 Ireland |M3 Scotland ", Rows(ga, "select matchGuid || ' ' || ethnicregions || ' ' || ethnictraceregions from Ancestry_matchEthnicity order by matchGuid"));
            Assert.Equal("Ancestry K1 Jane Doe 3 1 4 1", Rows(ga, "select company || ' ' || kitIdentifier || ' ' || kitDescription || ' ' || metricMatchCount || ' ' || gatherICW || ' ' || metricICWCount || ' ' || (endDate is not null) from Gather_History"));
        }

        [Fact]
        public async Task RunReports()
        {
            using var site = Site();
            var ga = await Gather();
            ga.RunReports("K1", CancellationToken.None, Sites.NoProgress, "Jane Doe", 100, 99999, null);
            string[] m = File.ReadAllLines(Path.Combine(ga.ExportDir, "m_Jane_Doe.csv"));
            Assert.Equal("testid,matchid,name,admin,people,range,confidence,sharedCM,sharedSegments,lastlogin,starred,viewed,private,hint,archived,note,imageurl,profileurl,treeurl,scanned,membersince,ethnicregions,ethnictraceregions,matchurl", m[0]);
            Assert.Equal(new[] { "M1", "M2" }, m.Skip(1).Select(l => l.Split(',')[1]));
            Assert.StartsWith("K1,M1,Anna Brown,Anna Brown,3,close,1.0,210.5,8,,True,True,False,", m[1]);
            Assert.EndsWith(",2020-03-01,,England,Norway,https://www.ancestry.com/discoveryui-matches/compare/K1/with/M1", m[1]);
            Assert.Equal(new[] { "matchid,matchname,matchadmin,icwid,icwname,icwadmin,Source", "M1,Anna Brown,Anna Brown,M2,Bert Brown,Bert Brown,Ancestry", "M2,Bert Brown,Bert Brown,M1,Anna Brown,Anna Brown,Ancestry" },
                File.ReadAllLines(Path.Combine(ga.ExportDir, "icw_Jane_Doe.csv")));
            Assert.Equal(new[] { "1 P1", "2 P2", "3 P3" }, File.ReadAllLines(Path.Combine(ga.ExportDir, "a_Jane_Doe.csv")).Skip(1).Select(l => l.Split(',')[10] + " " + l.Split(',')[12]));

            ga.RunReports("K1", CancellationToken.None, Sites.NoProgress, "Jane Doe", 0, 99999, "Smith line");
            Assert.Equal(new[] { "M1", "M2" }, File.ReadAllLines(Path.Combine(ga.ExportDir, "m_Jane_Doe.csv")).Skip(1).Select(l => l.Split(',')[1]));
        }

        [Fact]
        public async Task Reset()
        {
            using var site = Site();
            var ga = await Gather();
            string[] extras = { "/shared/", "/tree/", "/ethnicity/" };
            int Fetched() => site.Requests.Count(r => extras.Any(r.Path.Contains));
            site.ClearLog();
            await Gather(ga);
            Assert.Equal(0, Fetched());

            foreach (string clear in new[] { "ICW", "Tree", "Ethnicity" })
                ga.Reset("K1", clear);
            Assert.Equal("0 0 0 ", Rows(ga, "select (select count(*) from Ancestry_ICW) || ' ' || (select count(*) from Ancestry_matchTrees) || ' ' || (select count(*) from Ancestry_matchEthnicity) || ' ' || ifnull(max(icwRunDate), '') || ifnull(max(treeRunDate), '') from Ancestry_matchGroups"));
            site.ClearLog();
            await Gather(ga);
            Assert.Equal(3 + 1 + 3, Fetched());
            Assert.Equal("4 3 3", Rows(ga, "select (select count(*) from Ancestry_ICW) || ' ' || (select count(*) from Ancestry_matchTrees) || ' ' || (select count(*) from Ancestry_matchEthnicity)"));
        }
    }

    [Collection("MakerService")]
    public class AncestrySyncTests
    {
        readonly MakerServiceFixture maker;

        public AncestrySyncTests(MakerServiceFixture maker) { this.maker = maker; }

        static Ancestry_matchGroups Match(string kit, string match, float cM, string synced = null) =>
            new Ancestry_matchGroups { testGuid = kit, matchGuid = match, matchTestDisplayName = match, matchTestAdminDisplayName = match, sharedCentimorgans = cM, created_date = "2020-03-01", GF_Sync = synced };

        static Ancestry_ICW Icw(string match, string icw, string synced = null) => new Ancestry_ICW { matchid = match, icwid = icw, created_date = "2020-03-01", GF_Sync = synced };

        [Fact]
        public void SyncToGF()
        {
            var ga = AncestryTests.NewGatherer();
            var db = new DBManager { ExportDir = ga.ExportDir };
            db.initDB("anc.db");
            // K2's rows were synced before they last changed: due again, but for K2 only.
            foreach (var m in new[] { Match("K1", "M1", 210.5f), Match("K1", "M2", 150), Match("K1", "M3", 8), Match("K2", "X1", 90, "2019-01-01"), Match("K2", "X2", 80, "2019-01-01") })
                db.AddGroupItem(m);
            db.AddICWtem(new List<Ancestry_ICW> { Icw("M1", "M2"), Icw("M2", "M1"), Icw("X1", "X2", "2019-01-01") });
            string token = maker.SignIn("jane");

            ga.SyncToGF("K1", token, CancellationToken.None, Sites.NoProgress, 20, 99999, true);
            var upload = maker.Service.Uploads.Last();
            Assert.Equal("AlnoTro Ancestry K1 True 2", upload.UploadType + " " + upload.KitIdentifier + " " + upload.Ended + " " + upload.Inserts);
            Assert.Equal("M1|M2|M1>M2|M2>M1", string.Join("|", upload.Rows.Select(r => (string)r["matchGuid"] ?? r["matchid"] + ">" + r["icwid"])));

            ga.SyncToGF("K1", token, CancellationToken.None, Sites.NoProgress, 20, 99999, true);
            Assert.Empty(maker.Service.Uploads.Last().Rows);
        }
    }
}
