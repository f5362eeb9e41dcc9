using System;
using System.IO;
using System.Linq;
using System.Threading;
using DatabaseCore;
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

        /// <summary>The texts status shows from the start of run until done holds for them.</summary>
        static string[] Said(Label status, Action run, Func<string[], bool> done)
        {
            var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
            System.ComponentModel.PropertyChangedEventHandler watch = (s, e) => { if (e.PropertyName == "Text") seen.Enqueue(((Label)s).Text); };
            status.PropertyChanged += watch;
            run();
            Assert.True(SpinWait.SpinUntil(() => done(seen.ToArray()), 30000), string.Join(" / ", seen));
            status.PropertyChanged -= watch;
            return seen.ToArray();
        }

        /// <summary>The matches column of the report that run starts, once the report has ended.</summary>
        /// The page's report runs on after its run has returned, so the end is the "Completed All
        /// Reports" step that follows this run's own start.
        static string[] Report(string folder, Label status, Action run)
        {
            Said(status, run, seen => seen.SkipWhile(t => t != "Starting to create reports").Any(t => t.Contains("Completed All Reports")));
            return File.ReadAllLines(Path.Combine(folder, "m_Jane_Doe.csv")).Skip(1).Select(l => l.Split(',')[1]).ToArray();
        }

        [Fact]
        public void Ancestry_CredentialMfaLoginProfileGatherReportSyncResetCancel()
        {
            // A copy of the site whose sign-in first refuses the password, then asks for an MFA code.
            string site = Ui.NewFolder("AncestrySite");
            using var server = Sites.Serve(site, "Ancestry");
            string authenticate = Path.Combine(site, "site/www.ancestry.com/account/signin/frame/authenticate");
            string mfaReply = Path.Combine(site, "site/www.ancestry.com/account/signin/frame/mfa");
            File.WriteAllText(mfaReply, "{\"status\":\"attCreated\"}");
            try
            {
                string folder = Ui.NewFolder("AncestryPage");
                var window = Ui.StartPaid(folder);
                AppSettings.Token = maker.SignIn("jane");
                AppSettings.Credentials.Add(new DNA_Credential() { Company = "Ancestry", Username = "jane@example.com", Password = "secret" });
                var page = Ui.Open(window, new AncestryGather());
                var status = page.FindByName<Label>("labelStatus");

                // The log-on runs off the UI thread: what it says once it is done.
                string LogIn(string done = null)
                {
                    Ui.Tap(page, "Login");
                    return Ui.WaitFor(() => status.Text, t => done == null ? !t.StartsWith("Starting to Login") : t == done);
                }
                Ui.Pick(page, "comboCredential", 0);
                // Nothing else is said: under a UI loop a status queued before the check lands after it.
                Assert.Equal(new[] { "Please enter username and password" }, Said(status, () => Ui.Tap(page, "Login"), _ => true));
                Ui.Pick(page, "comboCredential", page.FindByName<Picker>("comboCredential").Items.IndexOf("jane@example.com"));
                File.WriteAllText(authenticate, "{\"status\":\"invalidCredentials\"}");
                // While the page's context is held, the page still shows its status.
                Assert.Equal("Starting to Login.  Please be patient", Ui.WhileHeld(() => Ui.Tap(page, "Login"), () => status.Text));
                Assert.Equal("Password is incorrect", Ui.WaitFor(() => status.Text, t => !t.StartsWith("Starting to Login")));
                Assert.Contains(server.Requests, r => r.Method == "POST" && r.Body.Contains("\"password\":\"secret\""));
                // A quote and a backslash in the password stay part of it in the JSON sent.
                Ui.Type(page, "Password", "se\"c\\ret");
                Assert.Equal("Password is incorrect", LogIn());
                Assert.Contains(server.Requests, r => r.Body == "{\"username\":\"jane@example.com\",\"password\":\"se\\\"c\\\\ret\"}");
                Ui.Type(page, "Password", "secret");
                File.WriteAllText(authenticate, "{\"status\":\"mfa\",\"sms\":\"S1\"}");
                LogIn();
                Assert.True(page.FindByName<Entry>("mfaInfo").IsVisible);
                // A code the site refuses is not a login.
                File.WriteAllText(mfaReply, "HTTP/1.1 401 Unauthorized\n\n");
                Ui.Type(page, "mfaInfo", "135790");
                Assert.Equal("MFA code not accepted.  Please retry or use Web Login.", LogIn());
                Assert.Null(page.profileList);
                File.WriteAllText(mfaReply, "{\"status\":\"attCreated\"}");
                Ui.Type(page, "mfaInfo", "246810");
                Assert.Equal("You are logged into Ancestry", LogIn("You are logged into Ancestry"));
                Assert.Contains(server.Requests, r => r.Path.EndsWith("/frame/mfa") && r.Body.Contains("246810"));

                Assert.Equal("K1 Jane Doe|K2 J.D.", string.Join("|", page.profileList.OrderBy(p => p.guid).Select(p => p.guid + " " + p.name)));
                Assert.Equal("K1 Jane Doe|K2 J.D.", Rows(folder, "select guid || ' ' || name from Ancestry_Profiles order by guid"));
                // Switching on to K2 (no stats) before K1's stats are in: K1's rows do not turn up.
                Ui.Pick(page, "comboProfile", page.FindByName<Picker>("comboProfile").Items.IndexOf("Jane Doe"));
                Ui.Pick(page, "comboProfile", page.FindByName<Picker>("comboProfile").Items.IndexOf("J.D."));
                Assert.False(SpinWait.SpinUntil(() => page.ks.Count > 0, 3000));
                Ui.Pick(page, "comboProfile", page.FindByName<Picker>("comboProfile").Items.IndexOf("Jane Doe"));
                Assert.Equal("K1", page.FindByName<Entry>("textGMP").Text);
                Ui.WaitFor(() => page.ks.Count, n => n == 17);
                // Group 9 is not among the tags: it keeps its id as name.
                Assert.Equal("all 3,new 1,close 1,distant 2,starred 1,ignored 0,p1 1,p2 1,both 0,unassigned 1,customMaternal 0,customPaternal 0,customBoth 0,maternal 1,paternal 1,Smith line 2,9 1",
                    string.Join(",", page.ks.Select(s => s.name + " " + s.size)));
                foreach (string s in new[] { "SwitchICW", "SwitchTree", "SwitchEthnicity" })
                    page.FindByName<Switch>(s).IsToggled = true;
                Ui.Type(page, "txtMin", "100");

                // Cancel while the gather has no match list: no match is stored, the report still runs.
                Assert.Empty(Report(folder, status, () => Sites.CancelWhileHeld(server, "www.ancestry.com/discoveryui-matchesservice/api/samples/K1/matches",
                    () => Ui.Tap(page, "buttonGatherMatches"), () => Ui.Tap(page, "buttonCancel"))));
                Assert.Equal("0", Rows(folder, "select count(*) from Ancestry_matchGroups"));

                Assert.Equal(new[] { "M1", "M2" }, Report(folder, status, () => Ui.Tap(page, "buttonGatherMatches")));
                string stored = "select (select count(*) from Ancestry_ICW) || ' ' || (select count(*) from Ancestry_matchTrees) || ' ' || (select count(*) from Ancestry_matchEthnicity)";
                Assert.Equal("4 3 2", Rows(folder, stored));
                Assert.Equal("M1 close 210.5 True|M2 distant 150.0 False",
                    Rows(folder, "select matchGuid || ' ' || groupName || ' ' || printf('%.1f', sharedCentimorgans) || ' ' || starred from Ancestry_matchGroups where testGuid = 'K1' order by sharedCentimorgans desc"));
                Assert.Equal(new[] { "matchid,matchname,matchadmin,icwid,icwname,icwadmin,Source", "M1,Anna Brown,Anna Brown,M2,Bert Brown,Bert Brown,Ancestry", "M2,Bert Brown,Bert Brown,M1,Anna Brown,Anna Brown,Ancestry" },
                    File.ReadAllLines(Path.Combine(folder, "icw_Jane_Doe.csv")));
                // The tree's oldest people, who have no parents, are in the ancestors' report too.
                Assert.Equal(new[] { "1 P1", "2 P2", "3 P3" }, File.ReadAllLines(Path.Combine(folder, "a_Jane_Doe.csv")).Skip(1).Select(l => l.Split(',')[10] + " " + l.Split(',')[12]));
                // A statistic's own report keeps its filter (group "close") while it runs.
                Assert.Equal(new[] { "M1" }, Report(folder, status, () => page.ReportCommand.Execute(page.ks.First(k => k.name == "close"))));

                string Sync()
                {
                    Ui.WaitFor(() => page.FindByName<Button>("buttonSyncToGF").IsEnabled, on => on);
                    int uploads = maker.Service.Uploads.Count;
                    Console.SetIn(new StringReader("Yes\n"));
                    Ui.Tap(page, "buttonSyncToGF");
                    var upload = Ui.WaitFor(() => maker.Service.Uploads.LastOrDefault(), u => maker.Service.Uploads.Count > uploads && u.Ended);
                    return upload.KitIdentifier + " " + string.Join("|", upload.Rows.Select(r => (string)r["matchGuid"] ?? r["matchid"] + ">" + r["icwid"]));
                }
                // A cancelled sync says so in red and gives the buttons back; it has marked nothing sent.
                Ui.WaitFor(() => page.FindByName<Button>("buttonSyncToGF").IsEnabled, on => on);
                Console.SetIn(new StringReader("Yes\n"));
                Ui.Tap(page, "buttonSyncToGF");
                Ui.Tap(page, "buttonCancel");
                Ui.WaitFor(() => page.FindByName<Button>("buttonSyncToGF").IsEnabled, on => on);
                Assert.Equal(RalvoVo.Utilities.CommonFields.RedColor, status.TextColor);
                Assert.Equal("K1 M1|M2|M1>M2|M2>M1", Sync());
                // What was sent is not sent again.
                Assert.Equal("K1 ", Sync());

                // Reset ICW clears the shared matches among the kit's matches; M3 is out of the cM range.
                Ui.WaitFor(() => page.FindByName<Button>("buttonResetICW").IsEnabled, on => on);
                foreach (string reset in new[] { "buttonResetICW", "buttonResetTree" })
                    Ui.Tap(page, reset);
                Assert.Equal("M2>M3,M3>M2 0 2", Rows(folder, "select (select group_concat(matchid || '>' || icwid) from (select * from Ancestry_ICW order by matchid)) || ' ' || (select count(*) from Ancestry_matchTrees) || ' ' || (select count(*) from Ancestry_matchEthnicity)"));
                // The next gather asks again for what was reset (shared matches of M1 and M2, M1's tree), and only for that.
                string[] extras = { "/shared/", "/tree/", "/ethnicity/" };
                server.ClearLog();
                Report(folder, status, () => Ui.Tap(page, "buttonGatherMatches"));
                Assert.Equal(3, server.Requests.Count(r => extras.Any(r.Path.Contains)));
                Assert.Equal("4 3 2", Rows(folder, stored));
                Ui.WaitFor(() => page.FindByName<Button>("buttonResetEthnicity").IsEnabled, on => on);
                Ui.Tap(page, "buttonResetEthnicity");
                Assert.Equal("4 3 0", Rows(folder, stored));

                // The report that follows a gather starts once the gather has said it is done.
                Ui.WaitFor(() => page.FindByName<Button>("buttonGatherMatches").IsEnabled, on => on);
                string[] said = Said(status, () => Ui.Tap(page, "buttonGatherMatches"), s => s.Contains("Creating Ancestry Reports Completed"));
                Assert.Equal("Gathering Ancestry Data Completed", said.TakeWhile(t => t != "Starting to create reports").Last());
                // A match list the gatherer cannot read: its error stays, and no report follows.
                string matches = Path.Combine(server.Folder, "www.ancestry.com/discoveryui-matchesservice/api/samples/K1/matches");
                File.WriteAllText(matches, "{\"matchGroups\":[]}");
                Ui.WaitFor(() => page.FindByName<Button>("buttonGatherMatches").IsEnabled, on => on);
                string unread = new NullReferenceException().Message;
                said = Said(status, () => Ui.Tap(page, "buttonGatherMatches"), s => s.Contains("Gathering Ancestry Data Completed") || s.Contains(unread));
                Assert.DoesNotContain("Gathering Ancestry Data Completed", said);
                Assert.Equal(unread, status.Text);
                // A report file held open by another program: the report says so, not that it completed.
                using (File.Open(Path.Combine(folder, "m_Jane_Doe.csv"), FileMode.Open, FileAccess.Read, FileShare.None))
                    said = Said(status, () => page.ReportCommand.Execute(page.ks.First(k => k.name == "all")), s => s.Any(t => t.Contains("Completed") || t.Contains("m_Jane_Doe.csv")));
                Assert.DoesNotContain("Creating Ancestry Reports Completed", said);
                // Neither error gives way to a "Completed" once the page's pause after it is over.
                Assert.Empty(Said(status, () => { Ui.WaitFor(() => page.FindByName<Button>("buttonRunReport").IsEnabled, on => on); Thread.Sleep(2000); }, _ => true));
                Assert.Contains("m_Jane_Doe.csv", status.Text);
            }
            finally
            {
                Environment.SetEnvironmentVariable(SiteAddress.Variable, null);
            }
        }

        [Fact]
        public void MeAnd23_LoginProfileMatchesOverlapIcwCancel()
        {
            const string Jane = "aaaa000000000001", Ann = "bbbb000000000001", Bob = "bbbb000000000002";
            string site = Ui.NewFolder("MeAnd23Site");
            using var server = Sites.Serve(site, "MeAnd23");
            try
            {
                string folder = Ui.NewFolder("MeAnd23Page");
                var window = Ui.StartPaid(folder);
                var page = Ui.Open(window, new Meand23Page());
                var status = page.FindByName<Label>("labelStatus");
                var gather = page.FindByName<Button>("buttonGatherMatches");

                Ui.Type(page, "textUsername", "");
                Ui.Type(page, "textPassword", "wrong");
                Ui.Tap(page, "Login");
                Assert.Equal("Please enter username and password", status.Text);
                string login = Path.Combine(site, "site", "auth.23andme.com", "login", "index"), good = File.ReadAllText(login);
                File.WriteAllText(login, "{\"status\":\"error\",\"error\":\"Invalid email or password.\"}");
                Ui.Type(page, "textUsername", "jane@example.com");
                // The log-on runs off the UI thread: while the page's context is held, the page
                // still shows its status, and the rest follows once it is free.
                Assert.Equal("Attempting to login to 23andMe.  Please be patient while we connect", Ui.WhileHeld(() => Ui.Tap(page, "Login"), () => status.Text));
                Assert.Equal("Invalid login.  Please retry Invalid email or password.", Ui.WaitFor(() => status.Text, t => !t.StartsWith("Attempting")));
                Assert.Contains(server.Requests, r => r.Body == "username=jane%40example.com&password=wrong");
                File.WriteAllText(login, good);
                Ui.Type(page, "textPassword", "secret");
                Ui.Tap(page, "Login");
                Ui.WaitFor(() => page.FindByName<Picker>("comboProfile").Items.Count, n => n > 0);
                var drained = new ManualResetEventSlim(); // and the rest of the log-on, in the same piece, has run
                SynchronizationContext.Current.Post(_ => drained.Set(), null);
                drained.Wait();
                Assert.Equal("Logged into 23andMe", status.Text);
                Assert.Equal(Jane, page.FindByName<Entry>("textGMP").Text);
                Assert.Equal(new[] { "Jane Doe", "John Doe" }, page.FindByName<Picker>("comboProfile").Items);

                Ui.Pick(page, "comboProfile", 0);
                Ui.WaitFor(() => page.FindByName<Picker>("comboFIA").Items.Count, n => n == 5);
                Assert.Equal(Jane, page.FindByName<Entry>("textGMP").Text);
                var db = new DBManager { ExportDir = folder };
                db.initDB("ui.db", false);
                Assert.Equal(new[] { "Jane Doe", "John Doe" }, db.SP23DNAKit().Select(k => k.name).OrderBy(n => n));
                Assert.Equal(new[] { "Ann Smith", "Bob Smith", "Jane Doe" }, page.FindByName<Picker>("comboFIA").Items.Skip(2).OrderBy(n => n));
                Assert.Equal(3, db.SP23Share().Count(s => s.psid == Jane));
                page.FindByName<Switch>("SwitchICW").IsToggled = true;
                page.FindByName<Switch>("SwitchSegment").IsToggled = true;

                Ui.Tap(page, "buttonGatherMatches");
                Ui.Tap(page, "buttonCancel");
                Ui.WaitFor(() => gather.IsEnabled, on => on);
                Assert.Equal("0", Rows(folder, "select count(*) from MeAnd23W_Relatives"));

                Ui.Tap(page, "buttonGatherMatches");
                Ui.WaitFor(() => gather.IsEnabled, on => on);
                Assert.Equal("Ann Smith|Bob Smith|Carl Brown", Rows(folder, "select Name from MeAnd23W_Relatives order by Name"));
                var relatives = db.GetM23Relatives(Jane);
                Assert.Equal("0.0213", relatives.Single(r => r.ehid == Ann).dnashared);
                Assert.All(relatives, r => Assert.False(db.Todo_MEICW(Jane, r.ehid)));
                Assert.Equal(4, db.GetCLICW(Jane, 0, 4000, 0, "23andMe").Count);
                Assert.Equal(Ann + " 1|" + Ann + " 7|" + Bob + " 1", Rows(folder, $"select ShareID || ' ' || Chromosome from MeAnd23W_FIANew where ShareID1 = '{Jane}' order by 1"));

                // "Gather Matches that Overlap each other" (the first share entry) for the profile:
                // Jane with each share not compared by the gather above, then Ann with Bob because their
                // segments with Jane overlap on chromosome 1.
                Ui.Tap(page, "buttonGatherICW");
                Ui.WaitFor(() => gather.IsEnabled, on => on);
                Assert.False(db.Todo_FIA(Ann, Bob));
                var lines = File.ReadAllLines(Path.Combine(folder, "Jane Doe_Overlap_23andMe_FIA.csv"));
                Assert.Equal("Person1,Person2,Chromosome,StartPoint,EndPoint,GeneticDistance,SNPs,ShareID1,ShareID2", lines[0]);
                Assert.Equal(new[] { "Ann Smith,Bob Smith,1", "Jane Doe,Ann Smith,1", "Jane Doe,Ann Smith,7", "Jane Doe,Bob Smith,1" },
                    lines.Skip(1).Select(l => string.Join(",", l.Split(',').Take(3))).OrderBy(l => l));
            }
            finally
            {
                Environment.SetEnvironmentVariable(SiteAddress.Variable, null);
            }
        }
    }
}
