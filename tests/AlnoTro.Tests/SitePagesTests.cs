using System;
using System.IO;
using DNAParse;
using RalvoVo.ViewModels;
using RalvoVo.Views;
using SiteStandIn;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>
    /// The FTDNA, GEDmatch and MyHeritage pages, opened from the Gather page behind the
    /// subscription check, against SiteStandIn on the sites' test fixtures.
    /// </summary>
    [Collection("Sites")]
    public sealed class SitePagesTests : IDisposable
    {
        string folder;

        /// <summary>Pops to the root, so the Gather page's shared site pages are free for the next test's window.</summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SiteAddress.Variable, null);
            Application.Current.MainPage.Navigation.PopToRootAsync(false);
        }

        /// <summary>Serves the fixtures and starts the paid app with its database made.</summary>
        GalveTra.MainWindow Start(out SiteServer site, params string[] fixtures)
        {
            folder = Ui.NewFolder("SitePagesTests");
            site = Sites.Serve(folder, fixtures);
            var window = Ui.StartPaid(folder);
            return window;
        }

        static string Status(Page page) => page.FindByName<Label>("labelStatus").Text;

        /// <summary>Taps a gather button (and Cancel at once if asked) and waits until the run is over.</summary>
        static string Run(Page page, string button, bool cancel = false)
        {
            Ui.Tap(page, button);
            if (cancel) Ui.Tap(page, "buttonCancel");
            Ui.WaitFor(() => page.FindByName<Button>("buttonCancel").IsEnabled, e => !e);
            return Status(page);
        }

        long Count(string sql)
        {
            using var db = new SQLite.SQLiteConnection(Path.Combine(folder, "ui.db"));
            return db.ExecuteScalar<long>(sql);
        }

        [Fact]
        public void FTDNA_LogonMatchesTreesResetCancel()
        {
            var window = Start(out var site, "FTDNA/Parse");
            using var _ = site;
            new NavigationViewModel().GatherCommand.Execute(null);
            var tap = Ui.WaitFor(() => window.CurrentPage, p => p is GatherPage).FindByName<TapGestureRecognizer>("tpFtdna");
            tap.SendTapped((View)tap.Parent);
            var page = (FTDNA)Ui.WaitFor(() => window.CurrentPage, p => p is FTDNA);
            Ui.Type(page, "UserName", "");
            Ui.Tap(page, "Logon");
            Assert.Equal("Please enter username and password", Status(page));

            Ui.Type(page, "UserName", "B12345");
            Ui.Type(page, "Password", "secret");
            Ui.Tap(page, "Logon");
            Assert.Equal("Logged into FTDNA", Status(page));
            Assert.Equal("1001", page.FindByName<Entry>("textGMP").Text);

            Run(page, "buttonGatherMatches");
            Assert.Equal(3, Count("select count(*) from FTDNA_Matches"));
            Assert.Equal(4, File.ReadAllLines(Path.Combine(folder, "B12345_ICW.csv")).Length - 1);

            // Reset Kit, then a second gather cancelled at once asks for no shared matches.
            Ui.Tap(page, "buttonReset");
            Assert.Equal(3, Count("select count(*) from FTDNA_Matches where icw_date is null"));
            site.ClearLog();
            Assert.Equal("Error Gathering Matches.", Run(page, "buttonGatherMatches", true));
            Assert.DoesNotContain(site.Requests, r => r.Path.Contains("/in-common"));

            Assert.Equal("Gathering Trees completed.", Run(page, "buttonGatherTrees"));
            Assert.Equal(3, Count("select count(*) from FTDNA_Tree"));
        }

        [Fact]
        public void GEDmatch_LogonMatchesTreesResetCancel()
        {
            var window = Start(out var site, "GEDmatch", "WikiTree");
            using var _ = site;
            // Its card in GatherPage.xaml is disabled: the page is made as the card's handler does.
            var page = Ui.Open(window, new GEDmatch());
            // An empty password: the site answers that it is not a valid log in.
            string check = Path.Combine(folder, "site", "app.gedmatch.com", "login_check.php"), good = File.ReadAllText(check);
            File.WriteAllText(check, "<p>Invalid log in.</p>");
            Ui.Type(page, "UserName", "me@example.com");
            Ui.Type(page, "Password", "");
            Ui.Tap(page, "Logon");
            Assert.Equal("Invalid login.  Please retry", Status(page));
            Assert.False(page.FindByName<Button>("buttonReset").IsEnabled);

            File.WriteAllText(check, good);
            Ui.Type(page, "Password", "p&w");
            Ui.Tap(page, "Logon");
            Assert.Equal("Logged into GEDmatch", Status(page));
            Ui.Type(page, "KitNumber", "T123456");
            long timers = System.Threading.Timer.ActiveCount;
            Run(page, "buttonGatherMatches", true);
            Assert.True(Count("select count(*) from GM_Match") < 3);
            Run(page, "buttonGatherMatches");
            Assert.Equal(3, Count("select count(*) from GM_Match where kita='T123456'"));
            Assert.Equal(4, File.ReadAllLines(Path.Combine(folder, "T123456_ICW.csv")).Length - 1);
            Assert.True(System.Threading.Timer.ActiveCount <= timers, "the status timers still run");
            Assert.Equal("Gathering Trees completed.", Run(page, "buttonGatherTrees"));
            Assert.StartsWith("Match_Name,", File.ReadAllText(Path.Combine(folder, "T123456_GEDmatch_Trees.csv")));
            Ui.Tap(page, "buttonReset");
            Assert.False(File.Exists(Path.Combine(folder, "GEDmatchError.txt")));
        }

        [Fact]
        public void MyHeritage_SignInKitsGatherReportLoadFiles()
        {
            var window = Start(out var site, "MyHeritage");
            using var _ = site;
            // Its card in GatherPage.xaml is disabled too: the page is made as the card's handler does.
            var page = Ui.Open(window, new MHGather());
            Ui.Type(page, "UserName", "jane@example.com");
            Ui.Type(page, "Password", "");
            Ui.Tap(page, "buttonLogon");
            Assert.Equal("Please enter username and password", Status(page));
            Ui.Type(page, "Password", "secret");
            Ui.Tap(page, "buttonLogon");
            Assert.Equal(new[] { "Test Person", "Other Kit" }, page.FindByName<Picker>("comboProfile").Items);

            Ui.Pick(page, "comboProfile", 0);
            Assert.Equal("Gathering Matches Completed", Run(page, "buttonGatherMatches"));
            Assert.Equal(3, Count("select count(*) from MH_Match"));
            Assert.Equal("Running Report Completed", Run(page, "buttonReport"));
            Assert.Equal(5, File.ReadAllLines(Path.Combine(folder, "MH_Test_Person_ChromosomeBrowser.csv")).Length);

            // Load Files with only the match file chosen, then with both.
            Console.SetIn(new StringReader(Sites.Fixture("Offline/mh_matches.csv") + "\n" + Sites.Fixture("Offline/mh_segments.csv") + "\n"));
            Ui.Tap(page, "buttonBrowseMatch");
            Ui.WaitFor(() => page.FindByName<Entry>("txtMatch").Text, t => t != null);
            Ui.Tap(page, "buttonLoadFiles");
            Assert.Equal("Please choose the match file and the chromosome file", Status(page));
            Ui.Tap(page, "buttonBrowseChromo");
            Ui.WaitFor(() => page.FindByName<Entry>("txtChromo").Text, t => t != null);
            Assert.Equal("Loading Files Completed", Run(page, "buttonLoadFiles"));
            Assert.Equal(4 + 3, Count("select count(*) from MH_Chromo"));
        }
    }
}
