/*
 * Checks DBManager on SQLite files in new folders. initDB with true builds the schema, and with
 * false it opens an existing file. A second test stores Ancestry matches for two kits and reads
 * them back through GetCLMatch and GetCLICW with the same 20 to 400 cM bounds.
 */
using System;
using System.IO;
using System.Linq;
using DatabaseCore;
using Xunit;

namespace AlnoTro.Tests
{
    public class DatabaseCoreTests
    {
        [Fact]
        public void InitDB_CreatesEveryTable_AndOpensTheFileAgain()
        {
            string dir = Ui.NewFolder("alnotro-db");
            var db = new DBManager { ExportDir = dir };
            // The second argument true makes initDB create the file and its schema.
            Assert.True(db.initDB("test.db", true));

            using (var conn = new SQLite.SQLiteConnection(Path.Combine(dir, "test.db")))
            {
                // sqlite_master lists the schema objects, so tables and indexes can be checked by
                // name.
                var tables = conn.QueryScalars<string>("select name from sqlite_master where type='table'");
                foreach (string t in new[] { "DNA_Kits", "Ancestry_matchGroups", "Ancestry_matchTrees", "Ancestry_ICW", "FTDNA_Matches2",
                    "FTDNA_Chromo2", "FTDNA_ICW2", "FTDNA_Tree", "MeAnd23W_Relatives", "MeAnd23W_FIANew", "GM_Match", "MH_Match",
                    "MH_Ancestors", "DNA_Schedule", "Gather_History" })
                    Assert.Contains(t, tables);
                var indexes = conn.QueryScalars<string>("select name from sqlite_master where type='index'");
                Assert.Contains("IDX_FTDNA_Matches2", indexes);
                Assert.Contains("IDX_Ancestry_matchTrees2", indexes);
            }

            var again = new DBManager { ExportDir = dir };
            // false opens the file built above, and the new file has no kits yet.
            Assert.True(again.initDB("test.db", false));
            Assert.Empty(again.GetKits());
        }

        /// <summary>
        /// Every row is in the closeMatches group. Only the kit, the match and the cM differ.
        /// </summary>
        static Ancestry_matchGroups Match(string test, string match, float cM) => new Ancestry_matchGroups
        {
            testGuid = test, matchGuid = match, matchTestDisplayName = match, matchTestAdminDisplayName = "",
            sharedCentimorgans = cM, groupName = "closeMatches"
        };

        [Fact]
        public void AncestryMatchesAndIcws_ComeBackForTheKitAndRange()
        {
            var db = new DBManager { ExportDir = Ui.NewFolder("alnotro-db") };
            Assert.True(db.initDB("kit.db", true));
            db.StartTransaction();
            db.AddGroupItem(Match("KIT", "A", 120));
            db.AddGroupItem(Match("KIT", "B", 60));
            // C at 500 cM is still returned by GetCLMatch below. D belongs to OTHER and is left
            // out.
            db.AddGroupItem(Match("KIT", "C", 500));
            db.AddGroupItem(Match("OTHER", "D", 90));
            db.AddICWtem(new Ancestry_ICW { matchid = "A", icwid = "B", created_date = "2026-01-01" });
            db.AddICWtem(new Ancestry_ICW { matchid = "A", icwid = "C", created_date = "2026-01-01" });
            db.EndTransaction();

            var matches = db.GetCLMatch("KIT", "Ancestry", 20, 400, "");
            Assert.Equal(new[] { "A", "B", "C" }, matches.Select(m => m.MatchID).OrderBy(x => x));

            // The shared pair A-C comes back in neither direction, and the one stored A-B row
            // comes back as both A-B and B-A.
            var icws = db.GetCLICW("KIT", 20, 400, 0);
            var pairs = icws.Select(i => i.MatchID + "-" + i.ICWID).OrderBy(x => x).ToList();
            Assert.Equal(new[] { "A-B", "B-A" }, pairs);
        }
    }
}
