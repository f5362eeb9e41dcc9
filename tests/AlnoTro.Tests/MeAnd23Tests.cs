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
    /// MeAnd23Loader's jobs as Meand23Page calls them, against SiteStandIn serving a copy of
    /// Fixtures/MeAnd23 (profile Jane Doe with relatives Ann and Bob Smith, who share, and Carl
    /// Brown, who does not).
    /// </summary>
    [Collection("Sites")]
    public sealed class MeAnd23Tests : IDisposable
    {
        const string Jane = "aaaa000000000001", Ann = "bbbb000000000001", Bob = "bbbb000000000002";
        readonly string dir = Path.Combine(Path.GetTempPath(), "alnotro-23-" + Guid.NewGuid().ToString("N"));
        readonly SiteServer site;
        readonly MeAnd23Loader mel;
        readonly DBManager db;
        readonly Progress<ProgressClass> progress = new Progress<ProgressClass>();

        public MeAnd23Tests()
        {
            site = Sites.Serve(dir, "MeAnd23");
            db = new DBManager { ExportDir = dir };
            db.initDB("test.db", true);
            mel = new MeAnd23Loader("jane@example.com", "secret", dir, "test.db");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SiteAddress.Variable, null);
            site.Dispose();
        }

        void LoginAsJane()
        {
            Assert.True(mel.Login("jane@example.com", "secret", true));
            mel.ChangeProfile(Jane);
        }

        [Fact]
        public void Login_ReadsTheProfiles_AndReportsAWrongPassword()
        {
            Assert.True(mel.Login("jane@example.com", "secret", true));
            Assert.Equal(Jane, mel.psid);
            Assert.Equal(2, mel.pil.Count);

            File.WriteAllText(Path.Combine(dir, "site", "auth.23andme.com", "login", "index"), "{\"status\":\"error\",\"error\":\"Invalid email or password.\"}");
            Assert.False(mel.Login("jane@example.com", "wrong", true));
            Assert.Equal("Invalid email or password.", mel.ErrorMsg);
            Assert.Contains(site.Requests, r => r.Body == "username=jane%40example.com&password=wrong");
        }

        [Fact]
        public void GatherProfilesAndShares_StoreTheKitsAndTheShares()
        {
            Assert.True(mel.Login("jane@example.com", "secret", true));
            mel.GatherProfiles();
            mel.ChangeProfile(Jane);
            mel.GatherShares(CancellationToken.None, progress);

            Assert.Equal("Current", mel.Version);
            Assert.Equal(new[] { "Jane Doe", "John Doe" }, db.SP23DNAKit().Select(k => k.name).OrderBy(n => n));
            Assert.Equal(new[] { "Ann Smith", "Bob Smith", "Jane Doe" }, mel.sil.Select(s => s.name).OrderBy(n => n));
            Assert.Equal(3, db.SP23Share().Count(s => s.psid == Jane));
        }

        [Fact]
        public void GetRelativeFinder_StoresTheRelativesAndTheirIcw()
        {
            LoginAsJane();
            mel.RunICW = true;
            mel.GetRelativeFinder(CancellationToken.None, progress, false);

            var relatives = db.GetM23Relatives(Jane);
            Assert.Equal(new[] { "Ann Smith", "Bob Smith", "Carl Brown" }, relatives.Select(r => r.Name).OrderBy(n => n));
            Assert.Equal("0.0213", relatives.Single(r => r.ehid == Ann).dnashared);
            Assert.All(relatives, r => Assert.False(db.Todo_MEICW(Jane, r.ehid)));
            Assert.Equal(4, db.GetCLICW(Jane, 0, 4000, 0, "23andMe").Count);
            Assert.Equal(3, mel.PCValues["ICW"].cnt);
        }

        [Fact]
        public void GatherFIA_StoresSharedSegments_AndWriteFIAWritesThem()
        {
            LoginAsJane();
            mel.GatherShares(CancellationToken.None, progress);
            mel.GetRelativeFinder(CancellationToken.None, progress, false);
            // As the page's "Gather Matches that Overlap each other": Jane with each share, then
            // Ann with Bob because their segments with Jane overlap on chromosome 1.
            mel.GatherFIA(Jane, false, CancellationToken.None, progress);
            mel.GatherFIANew(Jane, false, true, CancellationToken.None, progress);
            Assert.False(db.Todo_FIA(Ann, Bob));

            string file = Path.Combine(dir, "Jane Doe_Overlap_23andMe_FIA.csv");
            mel.WriteFIA(file, null, Jane);
            var lines = File.ReadAllLines(file);
            Assert.Equal("Person1,Person2,Chromosome,StartPoint,EndPoint,GeneticDistance,SNPs,ShareID1,ShareID2", lines[0]);
            Assert.Equal(new[] { "Ann Smith,Bob Smith,1", "Jane Doe,Ann Smith,1", "Jane Doe,Ann Smith,7", "Jane Doe,Bob Smith,1" },
                lines.Skip(1).Select(l => string.Join(",", l.Split(',').Take(3))).OrderBy(l => l));
        }
    }
}
