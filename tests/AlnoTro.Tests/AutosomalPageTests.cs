using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DatabaseCore;
using RalvoVo;
using RalvoVo.Utilities;
using RalvoVo.Views;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>
    /// The Autosomal page's two tools, CLM3D and CMA, opened from their cards and run on kit A
    /// (FTDNA, the CMA fixture files) stored through DBManager's own writers, on those files, and
    /// on the demo data.
    /// </summary>
    [Collection("MakerService")]
    public class AutosomalPageTests
    {
        readonly MakerServiceFixture maker;
        GalveTra.MainWindow window;
        string folder;

        public AutosomalPageTests(MakerServiceFixture maker) { this.maker = maker; }

        /// <summary>Signs in with the level, stores kit A (M2 tagged "Jones line", M1 "Smith line") and opens the Autosomal page.</summary>
        AutosomalPage Start(string level)
        {
            folder = Ui.NewFolder("AutosomalPageTests");
            window = Ui.StartPaid(folder, level: level);
            var db = new DBManager { ExportDir = folder };
            db.initDB(AppSettings.DBName, true); // the Demo's HomePage creates no database
            db.Add_DNAKit(new DNA_Kits { company = "FTDNA", guid = "KA", name = "Kit A" });
            StoreKitA(db);
            foreach (var (match, tag) in new[] { ("M2", "Jones line"), ("M1", "Smith line") })
                db.Add_DNATag(new DNA_Tag { company = "FTDNA", testguid = "KA", matchguid = match, name = tag });
            return Ui.Open(window, new AutosomalPage());
        }

        static string Fixture(string name) => Sites.Fixture(Path.Combine("CMA", name));

        static string[][] Csv(string name) => File.ReadLines(Fixture(name)).Skip(1).Select(l => l.Split(',')).ToArray();

        // Kit A's data: M1-M2 and M2-M3 overlap on 3 and share matches, M1-M3 overlap on X only,
        // M1-M7 only share matches; M4 has no shared match, M5's segment is under minSNPs and M6
        // is over maxcM.
        /// <summary>Stores kit A's matches, shared matches and segments (the fixture files) through DBManager's own writers.</summary>
        static void StoreKitA(DBManager db)
        {
            foreach (var m in Csv("Kit_A_Family_Finder_Matches.csv"))
                db.AddFTDNA_matchitem2(new FTDNA_Matches2() { eKit1 = "KA", eKit2 = m[11], Name = m[0], totalCM = m[4], totalCMf = float.Parse(m[4]) });
            foreach (var i in Csv("Kit_A_ICW.csv"))
                db.AddFTDNA_icw2(new FTDNA_ICW2() { eKitKit = "KA", eKitMatch1 = i[5], eKitMatch2 = i[6] });
            foreach (var c in Csv("Kit_A_ChromosomeBrowser.csv"))
                db.AddFTDNA_Chromo2(new FTDNA_Chromo2() { eKit1 = "KA", eKit2 = c[7], chromosome = c[2] == "X" ? 23 : int.Parse(c[2]), p1 = int.Parse(c[3]), p2 = int.Parse(c[4]), cmfloat = float.Parse(c[5]), snpsI = int.Parse(c[6]) });
            foreach (string m in new[] { "M1", "M3" })
                db.Add_DGIndividual(new DGIndividual() { source = "FTDNA", personId = "P" + m, surname = "O'Neil", given = "John", treeid = db.Add_DGTree(new DGTree() { source = "FTDNA", treeid = "T" + m, matchID = m }) });
        }

        T Card<T>(AutosomalPage autosomal, string card) where T : Page => Ui.Card<T>(window, autosomal, card);

        static void Browse(Page page, string button, string file)
        {
            Console.SetIn(new StringReader(file + "\n"));
            Ui.Tap(page, button);
        }

        /// <summary>Taps the run button; gives what read takes from the report (its .html file), or else the status. The run's files are then removed.</summary>
        string Run(Page page, string prefix, Func<string, string> read)
        {
            Ui.Tap(page, "btnGroup");
            Ui.WaitFor(() => page.FindByName<Button>("btnGroup").IsEnabled, e => e);
            string html = Directory.GetFiles(folder, prefix + "*.html").SingleOrDefault();
            string result = html == null ? page.FindByName<Label>("labelStatus").Text : read(html);
            foreach (string f in Directory.GetFiles(folder, prefix + "*"))
                File.Delete(f);
            return result;
        }

        /// <summary>Runs CLM3D: the report's name, kit and options and its common ancestors (.html), its clusters (_clusters.csv), beside the .xlsx.</summary>
        string RunCLM3D(CLM3D page) => Run(page, "clm3d_", html =>
        {
            Assert.True(File.Exists(html.Replace(".html", ".xlsx")));
            string text = File.ReadAllText(html);
            var options = Regex.Matches(text, "name='(Name|KitID|SortBy|Threshold|ClusterSort|TagWeight)' content='([^']*)'").Select(m => m.Groups[2].Value);
            var ancestors = Regex.Matches(text, "\"Surname\":\"(\\w+)\",\"Given\":\"(\\w+)\"").Select(m => m.Groups[2].Value + " " + m.Groups[1].Value).Distinct();
            var clusters = File.ReadLines(html.Replace(".html", "_clusters.csv")).Skip(1).Select(l => l.Split(',')).Select(r => r[2] + ":" + r[0].Trim('"').Split(' ')[1]);
            return string.Join(" ", options) + " / " + string.Join(" ", clusters) + " / " + string.Join(", ", ancestors);
        });

        /// <summary>Runs CMA: the report's name and the pairs in its _pairs.csv (first names, and common ancestors).</summary>
        string RunCMA(CMA page) => Run(page, "cma_", html =>
            Regex.Replace(Path.GetFileName(html), "_\\d{12}", "") + " / " + string.Join(" ", File.ReadLines(html.Replace(".html", "_pairs.csv")).Skip(1).Select(l => l.Split(','))
                .Select(r => r[0].Trim('"').Split(' ')[0] + "-" + r[2].Trim('"').Split(' ')[0] + (r[8] == "\"\"" ? "" : "(" + r[8].Trim('"') + ")"))));

        /// <summary>Runs body while the bridge, signed in as user, is the app's GFLocal.</summary>
        void WithBridge(string user, Action<ElvoNo.CLM3D.GFLocal, string> body)
        {
            var bridge = BridgeTests.StartBridge(maker.SignIn(user), out string url);
            AppSettings.GFLocal = bridge;
            try
            {
                body(bridge, url);
            }
            finally
            {
                AppSettings.GFLocal = null;
                bridge.Stop();
            }
        }

        [Fact]
        public void CLM3D_FromDatabaseAndFiles_WithTagsFromDatabaseAndBridge() => WithBridge("clm", (bridge, url) =>
            {
                MakerServiceFixture.Post(url + "Match/AssociateTag", new { Kit1Identifier = "KA", KitIdentifierList = "[\"M2\",\"M3\"]", TagText = "Jones line" });
                var autosomal = Start(CommonFields.Gold);
                var db = new DBManager { ExportDir = folder };
                db.initDB(AppSettings.DBName);
                db.Add_DNAKit(new DNA_Kits { company = "FTDNA", guid = "KB", name = "Kit B" });
                var page = Card<CLM3D>(autosomal, "tpCLM3D");
                Assert.Equal(new[] { "(FTDNA) Kit A", "(FTDNA) Kit B", "Ancestry Match/ICW Files", "FTDNA Match/ICW Files", "GEDmatch Match/ICW Files" }, page.FindByName<Picker>("comboKit").Items);
                Assert.Equal(new[] { "Jones line" }, page.FullTags.Select(t => t.Name));
                Ui.Pick(page, "comboKit", 0);
                Assert.Equal(new[] { "Jones line", "Smith line" }, page.FullTags.Select(t => t.Name));
                // Kit B has no tags of its own: it lists the bridge's, none marked, not kit A's.
                page.FullTags[1].Include = true;
                Ui.Pick(page, "comboKit", 1);
                Assert.Equal(new[] { "Jones line" }, page.FullTags.Select(t => t.Name));
                Assert.DoesNotContain(page.FullTags, t => t.Include || t.Exclude);
                Ui.Pick(page, "comboKit", 0);

                // Each choice reaches the report; forced tag clustering puts Jones line (M2, tagged
                // in the bridge and the database, and M3) in a cluster of its own. The shared
                // matches are listed one way only (Alice lists Bob and Eve, Bob lists Carol), and
                // no one is put with members none of whom shares a match with them.
                string[] expected =
                {
                    "ByInclusion Standard BySize None / 1:Smith 1:Black 1:Jones",
                    "BycM Strict BycM ClusterWeight / 1:Smith 1:Black 2:Jones 2:White",
                    "ByInclusion Standard BySizeMulti ClusterFull / 1:White 1:Jones 2:Smith 2:Black",
                    "BycM Strict BycMMulti SuperCluster / 1:Smith 1:Black 2:Jones 2:White",
                };
                for (int i = 0; i < 4; i++)
                {
                    Ui.Pick(page, "comboSort", i % 2);
                    Ui.Pick(page, "comboInclusion", i % 2);
                    Ui.Pick(page, "comboCluster", i);
                    Ui.Pick(page, "comboTagWeight", i);
                    Assert.Equal("Kit A KA " + expected[i] + " / ", RunCLM3D(page));
                }

                // So do the files.
                page.FullTags[1].Include = true;
                Ui.Pick(page, "comboKit", 3);
                Assert.Equal(new[] { "Jones line" }, page.FullTags.Select(t => t.Name));
                Assert.DoesNotContain(page.FullTags, t => t.Include || t.Exclude);
                Browse(page, "btnBrowseMatch", Fixture("Kit_A_Family_Finder_Matches.csv"));
                Assert.Equal(Fixture("Kit_A_ICW.csv"), page.FindByName<Entry>("txtICW").Text);
                Assert.Equal("Kit A  " + expected[3] + " / ", RunCLM3D(page));
                Ui.Type(page, "txtICW", Fixture("none.csv"));
                Assert.Equal("Unable to open ICW file, is it open in another program?", RunCLM3D(page));
                Ui.Type(page, "txtMatch", Fixture("Kit_A_ICW.csv"));
                Assert.Equal("Can not find required Match column: Shared_cM.", RunCLM3D(page));
            });

        [Fact]
        public void CMA_FromDatabaseAndFiles() => WithBridge("cma", (bridge, _) =>
            {
                var page = Card<CMA>(Start(CommonFields.Gold), "tpCMA");
                Assert.Equal(new[] { "(FTDNA) Kit A", "FTDNA Match/ICW Files" }, page.FindByName<Picker>("comboKit").Items);
                Ui.Pick(page, "comboKit", 0);
                // While the bridge runs the report carries the service's anonymous names.
                Assert.Equal("cma_Kit_A_1_1500.html / Anon-Anon Anon-Anon Anon-Anon Anon-Anon", RunCMA(page));
                bridge.Stop();
                // Segments are not held to the matches' cM range: each is under 40 cM.
                Ui.Type(page, "txtMin", "40");
                page.FindByName<Switch>("SwitchAncestors").IsToggled = true;
                Assert.Equal("cma_Kit_A_40_1500.html / Alice-Bob Alice-Carol(John O'Neil) Alice-Gina Bob-Carol", RunCMA(page));
                // A match with no shared match (M4) has a row only when those are included.
                page.FindByName<Switch>("SwitchNonICW").IsToggled = true;
                Assert.Equal("M1 M2 M3 M4 M7", Run(page, "cma_", html => string.Join(" ", Regex.Matches(File.ReadAllText(html), "data-kit-id='(\\w+)'").Select(m => m.Groups[1].Value))));

                Ui.Pick(page, "comboKit", 1);
                Ui.Pick(page, "comboChromo", 23);
                Browse(page, "btnBrowseMatch", Fixture("Kit_A_Family_Finder_Matches.csv"));
                Assert.Equal("cma_Kit_A_40_1500_chrX.html / Alice-Carol", RunCMA(page));
                Ui.Type(page, "txtChromo", Fixture("Kit_A_ICW.csv"));
                Assert.Equal("Can not find required Chromosome column: KitID.", RunCMA(page));
                Ui.Type(page, "txtChromo", Fixture("none.csv"));
                Assert.StartsWith("Unable to open", RunCMA(page));
            });

        [Fact]
        public void Demo_BothToolsRunOnTheEmbeddedDemoData()
        {
            var autosomal = Start(CommonFields.Demo);
            var clm = Card<CLM3D>(autosomal, "tpCLM3D");
            Assert.Equal(new[] { "Demo Data" }, clm.FindByName<Picker>("comboKit").Items);
            clm.FindByName<Switch>("SwitchAncestors").IsToggled = true;
            // A cM bound that is no number falls back to the default range.
            Ui.Type(clm, "txtMax", "abc");
            Assert.Equal("Demo Data  ByInclusion Standard BySize None / 1:Vale 1:Vale 1:Vale 2:Moss 2:Moss 2:Moss / Ezra Moss, Hanna Vale", RunCLM3D(clm));

            var cma = Card<CMA>(autosomal, "tpCMA");
            Assert.Equal(new[] { "Demo Data" }, cma.FindByName<Picker>("comboKit").Items);
            cma.FindByName<Switch>("SwitchAncestors").IsToggled = true;
            Assert.Equal("cma_Demo_Data_1_1500.html / Ada-Ben(Ezra Moss) Ada-Cleo Ben-Cleo Dirk-Erin(Hanna Vale) Dirk-Finn Erin-Finn", RunCMA(cma));
        }
    }
}
