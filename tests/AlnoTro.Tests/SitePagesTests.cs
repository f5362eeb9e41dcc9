using System;
using System.IO;
using System.Linq;
using DatabaseCore;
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

        /// <summary>The rows of a file the run wrote in the folder, its header not counted.</summary>
        int Rows(string file) => File.ReadAllLines(Path.Combine(folder, file)).Length - 1;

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
            var page = Ui.Card<FTDNA>(window, Ui.WaitFor(() => window.CurrentPage, p => p is GatherPage), "tpFtdna");
            Ui.Type(page, "UserName", "");
            Ui.Tap(page, "Logon");
            Assert.Equal("Please enter username and password", Status(page));

            Ui.Type(page, "UserName", "B12345");
            Ui.Type(page, "Password", "secret");
            Ui.Tap(page, "Logon");
            Assert.Equal("Logged into FTDNA", Status(page));
            Assert.Equal("1001", page.FindByName<Entry>("textGMP").Text);

            Run(page, "buttonGatherMatches");
            // The log-on's and the gather's match requests name the kit (the fixture serves any query).
            Assert.Equal(2, site.Requests.Count(r => r.Path.Contains("/matches?ekit=KTE1&page=1&")));
            Assert.Equal(3, Count("select count(*) from FTDNA_Matches"));
            Assert.Equal(3, Count("select count(*) from FTDNA_Chromo"));
            Assert.Equal(4, Count("select count(*) from FTDNA_ICW"));
            Assert.Equal(3, Rows("B12345_Family_Finder_Matches.csv"));
            Assert.Equal(3, Rows("B12345_ChromosomeBrowser.csv"));
            Assert.Equal(4, Rows("B12345_ICW.csv"));
            // The shared match's cM are the tester's segments with it; a kit with '+' is sent encoded.
            Assert.Contains("Bob Jones,Ann Smith,60.2,60.2,", File.ReadAllText(Path.Combine(folder, "B12345_ICW.csv")));

            // Reset Kit, then a second gather cancelled at once asks for no shared matches; a full
            // one asks for each match's again.
            Ui.Tap(page, "buttonReset");
            Assert.Equal(3, Count("select count(*) from FTDNA_Matches where icw_date is null"));
            site.ClearLog();
            Assert.Equal("Error Gathering Matches.", Run(page, "buttonGatherMatches", true));
            Assert.DoesNotContain(site.Requests, r => r.Path.Contains("/in-common"));
            Run(page, "buttonGatherMatches");
            Assert.Equal(3, site.Requests.Count(r => r.Path.Contains("/in-common?")));

            // A tree file that cannot be written shows the error; Cara's tree link has no share key.
            string trees = Path.Combine(folder, "B12345_Family_Finder_Trees.csv");
            Directory.CreateDirectory(trees);
            Assert.Equal("Gathering Trees in error.", Run(page, "buttonGatherTrees"));
            Directory.Delete(trees);
            Assert.Equal("Gathering Trees completed.", Run(page, "buttonGatherTrees"));
            Assert.Equal(3, Count("select count(*) from FTDNA_Tree"));
            Assert.Contains("Carl", File.ReadAllText(trees));

            // Shared matches answered by the sign-in page (session over) ask for a new log-in.
            var parse = new FTDNAParse(folder, "ui.db", "", "");
            Assert.True(parse.Login("B12345", "secret"));
            parse.Reset();
            File.WriteAllText(Path.Combine(folder, "site", "www.familytreedna.com", "api", "family-finder", "in-common@ekit=ENC1&page=1&pageSize=1500"), "<!doctype html><html><title>Sign In</title></html>");
            Assert.StartsWith("Need to login again", Assert.Throws<Exception>(() => parse.GatherICW(System.Threading.CancellationToken.None, Sites.NoProgress)).Message);

            File.WriteAllText(Path.Combine(folder, "site", "www.familytreedna.com", "api", "account", "sign-in"), "<p>The password you entered was incorrect.</p>");
            Ui.Type(page, "Password", "wrong");
            Ui.Tap(page, "Logon");
            Assert.Equal("Invalid login.  Please retry", Status(page));
        }

        [Fact]
        public void GEDmatch_LogonMatchesCancel()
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
            // The log-on runs off the UI thread: while the page's context is held, the page still
            // shows its status.
            Assert.StartsWith("Attempting to login to GEDmatch.", Ui.WhileHeld(() => Ui.Tap(page, "Logon"), () => Status(page)));
            Assert.Equal("Invalid login.  Please retry", Ui.WaitFor(() => Status(page), t => !t.StartsWith("Attempting")));

            File.WriteAllText(check, good);
            Ui.Type(page, "Password", "p&w");
            Ui.Tap(page, "Logon");
            Ui.WaitFor(() => page.FindByName<Button>("buttonGatherMatches").IsEnabled, on => on);
            Assert.Equal("Logged into GEDmatch", Status(page));
            Assert.Contains(site.Requests, r => r.Method == "POST" && r.Path == "/app.gedmatch.com/login_check.php" && r.Body == "email=me@example.com&password=p%26w");
            Ui.Type(page, "KitNumber", "T123456");
            long timers = System.Threading.Timer.ActiveCount;
            // Cancelled while the gather waits to ask again for the match list: it stops after the first match.
            Sites.CancelWhileHeld(site, "app.gedmatch.com/onetomany_json.php@kit_num=T123456&limit=5000&offset=0", () => Ui.Tap(page, "buttonGatherMatches"), () => Ui.Tap(page, "buttonCancel"));
            Ui.WaitFor(() => page.FindByName<Button>("buttonCancel").IsEnabled, e => !e);
            Assert.Equal(1, Count("select count(*) from GM_Match"));
            Run(page, "buttonGatherMatches");
            Assert.Equal(3, Count("select count(*) from GM_Match where kita='T123456'"));
            var db = new DBManager { ExportDir = folder };
            db.initDB("ui.db", false);
            Assert.Equal(new[] { "A111111", "B222222", "C333333" }, db.SPGMKit().Select(k => k.kit_num).OrderBy(k => k));
            Assert.All(db.SPGMMatch(), m => Assert.True(m.kita == "T123456" && db.GM_HasICW(m)));
            Assert.Equal(12, db.SPGMChromo().Count);
            Assert.Contains(db.SPGMICW(), i => i.kita == "A111111" && i.kitb == "B222222");
            Assert.Equal(new[] { "Bob", "Mary", "Tom" }, db.Get_DGIndividual("WikiTree", "Jones-12").Select(i => i.given).OrderBy(g => g));
            string tree = Path.Combine(folder, "tree.csv");
            using (var sw = new StreamWriter(tree)) new DGedcom(folder, "ui.db").DGCreateCSV(sw, "WikiTree", "Jones-12");
            // Bob (1), his father (2) and mother (3), each row ending at its 16th field as the report header does.
            Assert.Equal(new[] { "1", "2", "3" }, File.ReadAllLines(tree).Select(l => l.EndsWith("\"") ? l.Split("\",\"")[10] : l));
            Assert.Equal(3, Rows("T123456_GEDmatch_Matches.csv"));
            Assert.Equal(6, Rows("T123456_ChromosomeBrowser.csv"));
            // Pairs of matches that share: Alice-Bob and Bob-Carol, each way.
            Assert.Equal(4, Rows("T123456_ICW.csv"));
            // The kit typed with a leading space (the site takes it so): its files hold its matches,
            // and an ICW file that cannot be written (a folder by that name) shows an error.
            string json = Path.Combine(folder, "site", "app.gedmatch.com", "onetomany_json.php@kit_num=");
            File.Copy(json + "T123456&limit=5000&offset=0", json + "%20T123456&limit=5000&offset=0");
            Directory.CreateDirectory(Path.Combine(folder, " T123456_ICW.csv"));
            Ui.Type(page, "KitNumber", " T123456");
            Assert.StartsWith("Error Writing Files to ", Run(page, "buttonGatherMatches"));
            Assert.Equal(3, Rows(" T123456_GEDmatch_Matches.csv"));
            Ui.WaitFor(() => System.Threading.Timer.ActiveCount, n => n <= timers); // the status timers stopped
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
            Assert.Equal(new[] { "dnakit-D-11111111-1111-1111-1111-111111111111", "dnakit-D-55555555-5555-5555-5555-555555555555" },
                page.FindByName<Picker>("comboProfile").ItemsSource.Cast<ProfileItem>().Select(p => p.guid));

            Ui.Pick(page, "comboProfile", 0);
            // The gather's requests name the account by its siteID, whose reading used to keep only
            // the opening quote.
            Assert.Equal("Gathering Matches Completed", Run(page, "buttonGatherMatches"));
            Assert.Equal(3, Count("select count(*) from MH_Match"));
            using (var db = new SQLite.SQLiteConnection(Path.Combine(folder, "ui.db")))
            {
                Assert.Equal(new[] { "Alice Smith 120.5 True", "Bob Jones 80 False", "Carol White 60 False" },
                    db.Query<MH_Match>("select * from MH_Match order by Id").Select(m => m.name + " " + m.totalCM + " " + m.has_tree));
                Assert.Equal("https://www.myheritage.com/site-2/tree", db.ExecuteScalar<string>("select treeurl from MH_Tree"));
            }
            Assert.Equal(4, Count("select count(*) from MH_Chromo"));
            Assert.Equal(4, Count("select count(*) from MH_ICW"));
            // The cluster and matrix tools read the kit's matches and segments at once, as the pages do.
            var dbm = new DBManager { ExportDir = folder };
            dbm.initDB("ui.db", false);
            Assert.Equal(3, dbm.GetCLMatch("D-11111111-1111-1111-1111-111111111111", "MyHeritage", 0, 9000, "").Count);
            Assert.Equal(4, dbm.GetCMAChromo("D-11111111-1111-1111-1111-111111111111", "MyHeritage", 0, 9000).Count);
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
            using (var db = new SQLite.SQLiteConnection(Path.Combine(folder, "ui.db")))
            {
                var segs = db.Query<MH_Chromo>("select * from MH_Chromo where guid like 'dnamatch-AAAAAAAA%' order by chromosome");
                // The segment without a match ID is found by match name; the unreadable row is
                // skipped.
                Assert.Equal(new[] { "dnamatch-AAAAAAAA-1111:1:9000000", "dnamatch-AAAAAAAA-1111:5:8000000", "dnamatch-AAAAAAAA-2222:7:9500000" },
                    segs.Select(s => s.guid + ":" + s.chromosome + ":" + s.end));
                Assert.Equal(22.0f, segs[2].cm);
            }

            File.WriteAllText(Path.Combine(folder, "site", "www.myheritage.com", "account", "login"), "{\"success\":false}");
            Ui.Type(page, "Password", "wrong");
            Ui.Tap(page, "buttonLogon");
            Assert.Equal("Invalid MyHeritage login.  Please retry", Status(page));
            Assert.Contains(site.Requests, r => r.Body == "email=jane%40example.com&password=wrong");
        }
    }
}
