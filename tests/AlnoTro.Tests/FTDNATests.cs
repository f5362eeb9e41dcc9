/*
 * Runs GatherFTDNA against FTDNA site fixture files that are served from the test folder. It logs
 * in, gathers matches with segments, shared matches and trees, writes the CSV reports, and resets
 * each kind of data. It then replaces fixture replies with sign-in pages and checks how the
 * gatherer reports the lost session. The upload test fills a database directly, calls SyncToGF
 * twice and checks the uploads the shared service recorded for its user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DatabaseCore;
using DNAParse;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>
    /// GatherFTDNA against SiteStandIn serving Fixtures/FTDNA/Gather: kit B12345 (encrypted KTE1) with
    /// three matches (one kit with a '+', asked for URL-encoded), shared matches, one segment each
    /// and one shared tree.
    /// </summary>
    [Collection("Sites")]
    public class FTDNATests
    {
        /// <summary>A temp folder with a new database.</summary>
        static string NewDir()
        {
            // A new temp folder each time, so runs never share a database.
            string dir = Directory.CreateTempSubdirectory().FullName;
            new DBManager { ExportDir = dir }.initDB("ftdna.db", true);
            return dir;
        }

        static long Count(string dir, string sql)
        {
            using var db = new SQLite.SQLiteConnection(Path.Combine(dir, "ftdna.db"));
            return db.ExecuteScalar<long>(sql);
        }

        /// <summary>
        /// The file name carries the kit number as prefix, and 1 is taken off for the header line.
        /// </summary>
        static int Rows(string dir, string file) => File.ReadAllLines(Path.Combine(dir, "B12345_" + file)).Length - 1;

        [Fact]
        public void GatherFTDNA_LogsInGathersReportsAndResets()
        {
            string dir = NewDir();
            using var site = Sites.Serve(dir, "FTDNA/Gather");

            // These flags switch on gathering of segments, shared matches and trees along with the
            // match list.
            var g = new GatherFTDNA(dir, "ftdna.db", "") { RunChromo = true, RunICW = true, RunTree = true };
            Assert.True(g.Login("B12345", "secret"));
            // Login leaves one profile, and its guid is the encrypted kit (KTE1) that every later
            // call takes.
            string ekit = g.pil.Single().guid;
            g.GatherMatches(ekit, CancellationToken.None, Sites.NoProgress);
            Assert.Equal(3, Count(dir, "select count(*) from FTDNA_Matches2 where eKit1='KTE1'"));
            Assert.Equal(3, Count(dir, "select count(*) from FTDNA_Chromo2"));
            Assert.Equal(4, Count(dir, "select count(*) from FTDNA_ICW2"));
            // Gathering shared matches sets icw_date on every match row.
            Assert.Equal(0, Count(dir, "select count(*) from FTDNA_Matches2 where icw_date is null"));
            Assert.Equal(3, Count(dir, "select count(*) from DGIndividual"));

            // Bounds of 0 to 99999 let every match into the reports.
            g.RunReports(ekit, CancellationToken.None, Sites.NoProgress, "Jane Tester", 0, 99999);
            Assert.Equal(3, Rows(dir, "Family_Finder_Matches.csv"));
            Assert.Equal(3, Rows(dir, "ChromosomeBrowser.csv"));
            Assert.Equal(4, Rows(dir, "ICW.csv"));
            Assert.Equal(3, Rows(dir, "Family_Finder_Trees.csv"));

            g.Reset(ekit, "Chromosome");
            g.Reset(ekit, "ICW");
            g.Reset(ekit, "Tree");
            Assert.Equal(0, Count(dir, "select count(*) from FTDNA_Chromo2") + Count(dir, "select count(*) from DGTree"));
            // The ICW reset sets icw_date back to null on all three matches.
            Assert.Equal(3, Count(dir, "select count(*) from FTDNA_Matches2 where icw_date is null"));

            // Session over: shared matches answered by the sign-in page log that a new log-in is
            // needed, and a match list answered so stops the gather with an error to its caller.
            string api = Path.Combine(dir, "site", "www.familytreedna.com", "api", "family-finder");
            // The file name is the request path and query joined by '@', so writing it replaces
            // that served reply.
            File.WriteAllText(Path.Combine(api, "in-common@ekit=M1E&page=0&pageSize=100"), "<!doctype html><html><title>Sign In</title></html>");
            // This gather does not throw. The sign-in reply is only written to FTDNAError.txt.
            g.GatherMatches(ekit, CancellationToken.None, Sites.NoProgress);
            Assert.Contains("Need to login again", File.ReadAllText(Path.Combine(dir, "FTDNAError.txt")));
            File.WriteAllText(Path.Combine(api, "matches@ekit=KTE1&page=0&pageSize=100"), "<html><title>Family Tree DNA - Sign In</title></html>");
            // A sign-in page in place of the match list makes GatherMatches throw to its caller.
            Assert.Equal("Please login again", Assert.Throws<Exception>(() => g.GatherMatches(ekit, CancellationToken.None, Sites.NoProgress)).Message);
        }
    }

    /// <summary>GatherFTDNA.SyncToGF against the maker's-service stand-in.</summary>
    [Collection("MakerService")]
    public class FTDNAUploadTests
    {
        readonly MakerServiceFixture maker;

        public FTDNAUploadTests(MakerServiceFixture maker) { this.maker = maker; }

        [Fact]
        public void SyncToGF_SendsGatheredKitOnce()
        {
            // The kit as GatherFTDNA stores it: three matches, two shared-match pairs, one segment.
            string dir = Directory.CreateTempSubdirectory().FullName;
            var db = new DBManager { ExportDir = dir };
            db.initDB("ftdna.db", true);
            // The kit is stored under the encrypted guid KTE1, while SyncToGF is called with the
            // kit number B12345.
            db.Add_DNAKit(new DNA_Kits { company = "FTDNA", guid = "KTE1", id2 = "B12345", id3 = "", name = "Jane Tester" });
            foreach (string m in new[] { "M1E", "M2E", "M3E" })
                db.AddFTDNA_matchitem2(new FTDNA_Matches2 { eKit1 = "KTE1", eKit2 = m, Name = m });
            // The pair is stored in both directions, giving two shared-match rows.
            db.AddFTDNA_icw2(new List<FTDNA_ICW2> { new FTDNA_ICW2 { eKitKit = "KTE1", eKitMatch1 = "M1E", eKitMatch2 = "M2E" }, new FTDNA_ICW2 { eKitKit = "KTE1", eKitMatch1 = "M2E", eKitMatch2 = "M1E" } });
            db.AddFTDNA_Chromo2(new FTDNA_Chromo2 { eKit1 = "KTE1", eKit2 = "M1E", chromosome = 1, p1 = 1000, p2 = 9000, cmfloat = 30 });

            string token = maker.SignIn("ftdna-uploader");
            var g = new GatherFTDNA(dir, "ftdna.db", token);
            g.SyncToGF("B12345", token, CancellationToken.None, Sites.NoProgress, 0, 99999, true, true);
            // The second call finds nothing new to send but still records an upload that ends.
            g.SyncToGF("B12345", token, CancellationToken.None, Sites.NoProgress, 0, 99999, true, true);

            // Filtered by username, because other tests upload to the same shared service.
            var uploads = maker.Service.Uploads.Where(u => u.Username == "ftdna-uploader").ToList();
            Assert.Equal(new[] { "KTE1", "KTE1" }, uploads.Select(u => u.KitIdentifier));
            Assert.True(uploads.All(u => u.Ended));
            Assert.Equal(3, uploads[0].Inserts);
            // The six rows are the three matches, then the two shared-match rows read through
            // eKitMatch1, then the one segment. Inserts counts only the three matches.
            Assert.Equal(new[] { "M1E", "M2E", "M3E", "M1E", "M2E", "M1E" }, uploads[0].Rows.Select(r => (string)(r["eKit2"] ?? r["eKitMatch1"])));
            Assert.Empty(uploads[1].Rows);
        }
    }
}
