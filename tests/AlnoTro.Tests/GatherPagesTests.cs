using System;
using System.IO;
using System.Linq;
using System.Threading;
using DNAParse;
using RalvoVo;
using RalvoVo.Views;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>
    /// The Ancestry and 23andMe gather pages, behind the subscription check, against SiteStandIn
    /// serving the sites' fixtures and, for Sync to GF, the maker's service.
    /// </summary>
    [Collection("MakerService")]
    public class GatherPagesTests
    {
        readonly MakerServiceFixture maker;

        public GatherPagesTests(MakerServiceFixture maker) { this.maker = maker; }

        static string Rows(string folder, string sql)
        {
            using var db = new SQLite.SQLiteConnection(Path.Combine(folder, "ui.db"));
            return string.Join("|", db.QueryScalars<string>(sql));
        }

        /// <summary>The program behind the check, once HomePage has made the database.</summary>
        static GalveTra.MainWindow Start(string folder)
        {
            var window = Ui.StartPaid(folder);
            return window;
        }

        /// <summary>The matches column of the report that run starts, once the report has ended.</summary>
        static string[] Report(string folder, Label status, Action run)
        {
            run();
            Ui.WaitFor(() => status.Text, t => t.Contains("Completed All Reports") || t == "Creating Ancestry Reports Completed");
            return File.ReadAllLines(Path.Combine(folder, "m_Jane_Doe.csv")).Skip(1).Select(l => l.Split(',')[1]).ToArray();
        }

        [Fact]
        public void Ancestry_CredentialMfaLoginProfileGatherReportSyncResetCancel()
        {
            // A copy of the site whose sign-in asks for an MFA code.
            string site = Ui.NewFolder("AncestrySite");
            using var server = Sites.Serve(site, "Ancestry");
            File.WriteAllText(Path.Combine(site, "site/www.ancestry.com/account/signin/frame/authenticate"), "{\"status\":\"mfa\",\"sms\":\"S1\"}");
            File.WriteAllText(Path.Combine(site, "site/www.ancestry.com/account/signin/frame/mfa"), "{\"status\":\"ok\"}");
            try
            {
                string folder = Ui.NewFolder("AncestryPage");
                var window = Start(folder);
                AppSettings.Token = maker.SignIn("jane");
                AppSettings.Credentials.Add(new DNA_Credential() { Company = "Ancestry", Username = "jane@example.com", Password = "secret" });
                var page = Ui.Open(window, new AncestryGather());
                var status = page.FindByName<Label>("labelStatus");

                Ui.Pick(page, "comboCredential", 0);
                Ui.Tap(page, "Login");
                Assert.Equal("Please enter username and password", status.Text);
                Ui.Pick(page, "comboCredential", page.FindByName<Picker>("comboCredential").Items.IndexOf("jane@example.com"));
                Ui.Tap(page, "Login");
                Assert.True(page.FindByName<Entry>("mfaInfo").IsVisible);
                Ui.Type(page, "mfaInfo", "246810");
                Ui.Tap(page, "Login");
                Assert.Contains(server.Requests, r => r.Path.EndsWith("/frame/mfa") && r.Body.Contains("246810"));

                Ui.Pick(page, "comboProfile", page.FindByName<Picker>("comboProfile").Items.IndexOf("Jane Doe"));
                Assert.Equal("K1", page.FindByName<Entry>("textGMP").Text);
                Ui.WaitFor(() => page.ks.Count, n => n == 17);
                foreach (string s in new[] { "SwitchICW", "SwitchTree", "SwitchEthnicity" })
                    page.FindByName<Switch>(s).IsToggled = true;
                Ui.Type(page, "txtMin", "100");

                // Cancel once the gather has begun: no match is stored, the report still runs.
                Assert.Empty(Report(folder, status, () =>
                {
                    int asked = server.Requests.Count;
                    Ui.Tap(page, "buttonGatherMatches");
                    SpinWait.SpinUntil(() => server.Requests.Count > asked, 10000);
                    Ui.Tap(page, "buttonCancel");
                }));
                Assert.Equal("0", Rows(folder, "select count(*) from Ancestry_matchGroups"));

                Assert.Equal(new[] { "M1", "M2" }, Report(folder, status, () => Ui.Tap(page, "buttonGatherMatches")));
                Assert.Equal("4 3 2", Rows(folder, "select (select count(*) from Ancestry_ICW) || ' ' || (select count(*) from Ancestry_matchTrees) || ' ' || (select count(*) from Ancestry_matchEthnicity)"));
                // A statistic's own report keeps its filter (group "close") while it runs.
                Assert.Equal(new[] { "M1" }, Report(folder, status, () => page.ReportCommand.Execute(page.ks.First(k => k.name == "close"))));

                Ui.WaitFor(() => page.FindByName<Button>("buttonSyncToGF").IsEnabled, on => on);
                int uploads = maker.Service.Uploads.Count;
                Console.SetIn(new StringReader("Yes\n"));
                Ui.Tap(page, "buttonSyncToGF");
                var upload = Ui.WaitFor(() => maker.Service.Uploads.LastOrDefault(), u => maker.Service.Uploads.Count > uploads && u.Ended);
                Assert.Equal("K1 M1|M2|M1>M2|M2>M1", upload.KitIdentifier + " " + string.Join("|", upload.Rows.Select(r => (string)r["matchGuid"] ?? r["matchid"] + ">" + r["icwid"])));

                // Reset ICW clears the shared matches among the kit's matches; M3 is out of the cM range.
                Ui.WaitFor(() => page.FindByName<Button>("buttonResetICW").IsEnabled, on => on);
                foreach (string reset in new[] { "buttonResetICW", "buttonResetTree", "buttonResetEthnicity" })
                    Ui.Tap(page, reset);
                Assert.Equal("M2>M3,M3>M2 0 0", Rows(folder, "select (select group_concat(matchid || '>' || icwid) from (select * from Ancestry_ICW order by matchid)) || ' ' || (select count(*) from Ancestry_matchTrees) || ' ' || (select count(*) from Ancestry_matchEthnicity)"));
            }
            finally
            {
                Environment.SetEnvironmentVariable(SiteAddress.Variable, null);
            }
        }

        [Fact]
        public void MeAnd23_LoginProfileMatchesOverlapIcwCancel()
        {
            using var server = Sites.Serve(Ui.NewFolder("MeAnd23Site"), "MeAnd23");
            try
            {
                string folder = Ui.NewFolder("MeAnd23Page");
                var window = Start(folder);
                var page = Ui.Open(window, new Meand23Page());
                var status = page.FindByName<Label>("labelStatus");
                var gather = page.FindByName<Button>("buttonGatherMatches");

                Ui.Type(page, "textUsername", "");
                Ui.Type(page, "textPassword", "secret");
                Ui.Tap(page, "Login");
                Assert.Equal("Please enter username and password", status.Text);
                Ui.Type(page, "textUsername", "jane@example.com");
                Ui.Tap(page, "Login");
                Assert.Equal("Logged into 23andMe", status.Text);

                Ui.Pick(page, "comboProfile", 0);
                Ui.WaitFor(() => page.FindByName<Picker>("comboFIA").Items.Count, n => n == 5);
                Assert.Equal("aaaa000000000001", page.FindByName<Entry>("textGMP").Text);
                page.FindByName<Switch>("SwitchICW").IsToggled = true;

                Ui.Tap(page, "buttonGatherMatches");
                Ui.Tap(page, "buttonCancel");
                Ui.WaitFor(() => gather.IsEnabled, on => on);
                Assert.Equal("0", Rows(folder, "select count(*) from MeAnd23W_Relatives"));

                Ui.Tap(page, "buttonGatherMatches");
                Ui.WaitFor(() => gather.IsEnabled, on => on);
                Assert.Equal("Ann Smith|Bob Smith|Carl Brown", Rows(folder, "select Name from MeAnd23W_Relatives order by Name"));

                // "Gather Matches that Overlap each other" (the first share entry) for the profile.
                Ui.Tap(page, "buttonGatherICW");
                Ui.WaitFor(() => gather.IsEnabled, on => on);
                Assert.Equal(new[] { "Ann Smith,Bob Smith,1", "Jane Doe,Ann Smith,1", "Jane Doe,Ann Smith,7", "Jane Doe,Bob Smith,1" },
                    File.ReadAllLines(Path.Combine(folder, "Jane Doe_Overlap_23andMe_FIA.csv")).Skip(1).Select(l => string.Join(",", l.Split(',').Take(3))).OrderBy(l => l));
            }
            finally
            {
                Environment.SetEnvironmentVariable(SiteAddress.Variable, null);
            }
        }
    }
}
