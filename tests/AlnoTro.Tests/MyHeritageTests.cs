using System;
using System.IO;
using System.Threading;
using DatabaseCore;
using DNAParse;
using SiteStandIn;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>
    /// MHParse's report with trees (MHGather gathers none), against SiteStandIn serving a copy of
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

        // With trees on: the tree request went to the match-list address and the person address lost
        // a character; the matches file asked for a column MH_Match lacks, so no file after it was written.
        [Fact]
        public void RunReport_WritesTheKitsReports()
        {
            Assert.True(mh.Login("jane@example.com", "secret"));
            mh.RunTree = true;
            mh.GatherMatches(Kit, CancellationToken.None, Sites.NoProgress);
            mh.RunReport(Kit, CancellationToken.None, Sites.NoProgress);

            Assert.Equal(4, File.ReadAllLines(Path.Combine(dir, "m_MH_Test_Person.csv")).Length);
            Assert.Contains("Smith,John,1920,1990,,,0,MyHeritage", File.ReadAllText(Path.Combine(dir, "a_MH_MH_Test_Person.csv")));
            Assert.Equal(4, File.ReadAllLines(Path.Combine(dir, "MH_Test_Person_Matches.csv")).Length);
            Assert.Equal(5, File.ReadAllLines(Path.Combine(dir, "MH_Test_Person_ChromosomeBrowser.csv")).Length);
            Assert.Equal(5, File.ReadAllLines(Path.Combine(dir, "MH_Test_Person_ICW.csv")).Length);
        }
    }
}
