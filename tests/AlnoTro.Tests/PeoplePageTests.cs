/*
 * Tests the People page's cards by driving ListViews and buttons through the Xamarin.Forms
 * controller interfaces: surnames, kits with their surname, name and tree lists, and the WikiTree
 * ancestor gather. Each test instance owns a new folder and starts one paid window on first use,
 * and People opens a fresh page through the navigation command. Fill writes the data directly
 * through DBManager's add methods. A row is compared as the space-joined texts of its cell's
 * labels and buttons, so a blank field shows as a double space. Tap returns the page shown after a
 * row tap, and Opened returns the console output printed during a tap.
 */
using System;
using System.IO;
using System.Linq;
using DatabaseCore;
using DNAParse;
using RalvoVo.ViewModels;
using RalvoVo.Views;
using RalvoVo.Views.People;
using SiteStandIn;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>
    /// The People page's cards behind a paid sign-in, on a database filled through DBManager's writers:
    /// Ancestry kit K1 (Jane Doe) with matches M1 and M2, whose trees hold John Smith (born 1850, death unknown) in both,
    /// Mary Smith, Tom Jones and Ann Jones; MyHeritage kit D-7 (Jane MH) with Xavier and Yvonne, whose
    /// trees hold Karl Berg in both and Eva Berg.
    /// </summary>
    [Collection("Sites")]
    public class PeoplePageTests
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder and database.
        /// </summary>
        readonly string folder = Ui.NewFolder("People");
        GalveTra.MainWindow window;

        /// <summary>A new People page as the header's People button opens it.</summary>
        PeoplePage People()
        {
            // The window starts only on the first call, so Fill, the card pages and later calls
            // all use the same people.db.
            window ??= Ui.StartPaid(folder, "people.db");
            Page before = window.CurrentPage;
            new NavigationViewModel().PeopleCommand.Execute(null);
            // Waiting for a page other than before makes a repeat call return the newly opened
            // page rather than the one already current.
            return (PeoplePage)Ui.WaitFor(() => window.CurrentPage, p => p is PeoplePage && p != before);
        }

        T Card<T>(Page page, string card) where T : Page => Ui.Card<T>(window, page, card);

        /// <summary>
        /// Walks all descendants of the cell's view in order and keeps Label and Button texts; an
        /// empty Label text is kept, giving for example "1855  1" for an unknown death date.
        /// </summary>
        static string Texts(Cell cell) => string.Join(" ", ((IElementController)((ViewCell)cell).View).Descendants()
            .Select(v => (v as Label)?.Text ?? (v as Button)?.Text).Where(t => t != null));

        /// <summary>The rows a list shows, each as the texts of its cell.</summary>
        static string Rows(Page page, string list) => string.Join("|", page.FindByName<ListView>(list).TemplatedItems.Select(Texts));

        /// <summary>
        /// The header is the first cell of a separate ListView; clicking its named button sorts,
        /// and the Surnames test shows that a second click on the same button reverses the order.
        /// </summary>
        static void Sort(Page page, string header, string button) =>
            ((IButtonController)((IElementController)((ViewCell)page.FindByName<ListView>(header).TemplatedItems[0]).View).Descendants().OfType<Button>().Single(b => b.Text == button)).SendClicked();

        /// <summary>Taps the row whose cell starts with text; returns the page shown then.</summary>
        Page Tap(Page page, string list, string text)
        {
            var lv = page.FindByName<ListView>(list);
            // Requiring a space after text selects a row whose leading words equal text, so
            // "Ancestry" picks the first Ancestry kit row; FindIndex gives -1 when nothing
            // matches.
            int i = lv.TemplatedItems.ToList().FindIndex(c => Texts(c).StartsWith(text + " "));
            lv.NotifyRowTapped(i, lv.TemplatedItems[i]);
            // The wait ends when another page is current, or at once when the page is not one of
            // the three search pages, because those cards show their detail in place.
            return Ui.WaitFor(() => window.CurrentPage, p => p != page || !(p is KSKitSearch || p is KSSurnameSearch || p is KSNameSearch), 5);
        }

        /// <summary>What the program prints during tap (the platform prints each link it opens).</summary>
        static string Opened(Action tap)
        {
            // Console.Out is replaced by a StringWriter only for the tap, so an OPEN line the
            // platform prints is captured, and then the old writer is put back.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            tap();
            Console.SetOut(console);
            return output.ToString();
        }

        void Fill()
        {
            var db = new DBManager { ExportDir = folder };
            db.initDB("people.db");
            db.AddAncestryProfile(new Ancestry_Profiles { guid = "K1", name = "Jane Doe" });
            // Two matches at 210.5 and 150 cM; these values decide the tree order checked after
            // the cM sort.
            foreach (var (m, cM) in new[] { ("M1", 210.5f), ("M2", 150f) })
                db.AddGroupItem(new Ancestry_matchGroups { testGuid = "K1", matchGuid = m, matchTestDisplayName = "Match " + m, matchTestAdminDisplayName = m, sharedCentimorgans = cM, matchTreeId = "T" + m });
            // n counts up across both matches, so the people get ids P1 to P5 and R1 to R5 and
            // none repeats.
            int n = 0;
            // John Smith 1850 is in both M1's and M2's trees, which gives him the count 2; one
            // death is null and the others are empty strings.
            foreach (var (m, given, surname, born, died) in new[] { ("M1", "John", "Smith", "1850", null), ("M1", "Mary", "Smith", "1855", ""), ("M1", "Tom", "Jones", "1820", ""), ("M2", "John", "Smith", "1850", null), ("M2", "Ann", "Jones", "1822", "") })
                db.AddMatchTreeItem(new Ancestry_matchTrees { matchid = m, personId = "P" + ++n, relid = "R" + n, given = given, surname = surname, birthdate = born, deathdate = died, birthplace = "Leeds" });

            db.Add_DNAKit(new DNA_Kits { company = "MyHeritage", guid = "dnakit-7", name = "Jane MH" });
            foreach (var (id, name, cM, people) in new[] { ("X1", "Xavier", 99.5f, new[] { "Karl", "Eva" }), ("X2", "Yvonne", 50.25f, new[] { "Karl" }) })
            {
                // Each match gets its own tree row, and the id AddMH_Tree returns ties that tree's
                // ancestors to it.
                int tree = db.AddMH_Tree(new MH_Tree { treeurl = "https://mh/tree/" + id });
                db.AddMH_Match(new MH_Match { guid = "dnamatch-" + id, name = name, testid = "D-7", matchid = id, totalCM = cM, tree_url = "https://mh/tree/" + id });
                // Karl goes into both trees and Eva only into X1's, which gives the counts 2 and 1
                // and makes Eva's row open X1's link.
                foreach (string given in people)
                    db.AddMH_Ancestors(new MH_Ancestors { TreeId = tree, personId = given, given = given, surname = "Berg", birthdate = "1801" });
            }
        }

        [Fact]
        public void Surnames_ListPeopleAndSort()
        {
            // Opened before any tree was gathered: no surnames and no error.
            Assert.Equal("", Rows(Card<SurnameSearch>(People(), "tpSurname"), "listSummary"));
            Fill();
            var page = Card<SurnameSearch>(People(), "tpSurname");
            // Before any sort, Smith comes first; the first click on Last Name sorts ascending and
            // the second restores the descending order.
            Assert.Equal("Smith 2 3|Jones 2 2", Rows(page, "listSummary"));
            Sort(page, "listSummaryHeader", "Last Name");
            Assert.Equal("Jones 2 2|Smith 2 3", Rows(page, "listSummary"));
            Sort(page, "listSummaryHeader", "Last Name");
            Assert.Equal("Smith 2 3|Jones 2 2", Rows(page, "listSummary"));

            Tap(page, "listSummary", "Smith");
            Assert.True(page.FindByName<ListView>("listDetail").IsVisible);
            // Tapping a summary row fills the detail list on the same page, which is why Tap
            // returns at once here.
            Assert.Equal("Smith John 1850  Leeds  U|Smith Mary 1855  Leeds  U", Rows(page, "listDetail"));
            Assert.False(File.Exists(Path.Combine(folder, "SurnameError.txt")));
        }

        [Fact]
        public void WikiTree_GatherAncestorsWritesTheFile()
        {
            // The finally clears SiteAddress.Variable so that later tests do not reach this
            // server.
            using var site = Sites.Serve(Ui.NewFolder("PeopleSite"), "WikiTree");
            try
            {
                var page = Card<WikiTreePage>(People(), "tpWikiTree");
                // The gather button is looked up by its text among all of the page's descendants.
                var gather = ((IElementController)page).Descendants().OfType<Button>().Single(b => b.Text == "Gather Ancestors");
                // No id typed.
                ((IButtonController)gather).SendClicked();
                Ui.WaitFor(() => page.FindByName<Label>("Status").Text, t => t == "Error loading file");

                Ui.Type(page, "WikiTreeID", "Jones-12");
                // On a German system too the full dates are read (Mary born in June, Tom died in March).
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                // The culture is switched only around the click; the dates must still come out in
                // GEDCOM's English month form, such as 30 JUN 1925.
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                try { ((IButtonController)gather).SendClicked(); }
                finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
                Ui.WaitFor(() => page.FindByName<Label>("Status").Text, t => t == "File saved at " + Path.Combine(folder, "Jones-12.ged"));
                Assert.Contains("1 NAME Bob /Jones/", File.ReadAllText(Path.Combine(folder, "Jones-12.ged")));
                Assert.Contains("2 DATE 30 JUN 1925", File.ReadAllText(Path.Combine(folder, "Jones-12.ged")));
                Assert.Contains("2 DATE 15 MAR 1990", File.ReadAllText(Path.Combine(folder, "Jones-12.ged")));
                // Parsing the file with the GEDCOM reader checks that it reads back as three
                // individuals.
                Assert.Equal(3, GeneGenie.Gedcom.Parser.GedcomRecordReader.CreateReader(Path.Combine(folder, "Jones-12.ged")).Database.Individuals.Count());

                // An id WikiTree does not know is reported and not saved.
                Ui.Type(page, "WikiTreeID", "Nobody-1");
                ((IButtonController)gather).SendClicked();
                Ui.WaitFor(() => page.FindByName<Label>("Status").Text, t => t == "Invalid WikiTree ID");
                // Still only one .ged file: the unknown id wrote nothing.
                Assert.Single(Directory.GetFiles(folder, "*.ged"));
            }
            finally { Environment.SetEnvironmentVariable(SiteAddress.Variable, null); }
        }

        [Fact]
        public void Kits_SurnamesNamesAndTrees()
        {
            // The page is opened before Fill, and the kit card opened afterwards lists the data
            // written since.
            var people = People();
            Fill();
            var db = new DBManager { ExportDir = folder };
            db.initDB("people.db");
            // K2 has a match but no tree entries, which gives its 0 0 row and an empty surname
            // list.
            db.AddAncestryProfile(new Ancestry_Profiles { guid = "K2", name = "Joe Doe" });
            db.AddGroupItem(new Ancestry_matchGroups { testGuid = "K2", matchGuid = "M9", matchTestDisplayName = "M9", matchTestAdminDisplayName = "M9", sharedCentimorgans = 30 });
            var kits = Card<KSKitSearch>(people, "tpKits");
            Assert.Equal("Ancestry Jane Doe 2 2|MyHeritage Jane MH 1 2|Ancestry Joe Doe 0 0", Rows(kits, "listKit"));
            // A kit whose trees were never gathered lists no surnames.
            Assert.Equal("", Rows(Tap(kits, "listKit", "Ancestry Joe"), "listSurname"));
            // Tap pushed the surname list as a modal page, so popping it returns to the kits card.
            Application.Current.MainPage.Navigation.PopModalAsync();
            Ui.WaitFor(() => window.CurrentPage, p => p == kits);

            var surnames = Tap(kits, "listKit", "Ancestry");
            Assert.Equal("Jones 2 2|Smith 2 2", Rows(surnames, "listSurname"));
            // Each Tap goes one level deeper: kit, then surname, then name, then the trees that
            // hold that person.
            var names = Tap(surnames, "listSurname", "Smith");
            Assert.Equal("John Smith 1850 2|Mary Smith 1855  1", Rows(names, "listName"));
            var trees = Tap(names, "listName", "John");
            Sort(trees, "listTreeHeader", "cM");
            // After the cM sort the 150 cM match is listed before 210.5, so the sort is ascending.
            Assert.Equal("Ancestor: John Smith Match: Match M2 150 1|Ancestor: John Smith Match: Match M1 210.5 1", Rows(trees, "listTree"));

            // Each of the three Taps pushed one modal page over the kits card, so three pops
            // return to it.
            Application.Current.MainPage.Navigation.PopModalAsync();
            Application.Current.MainPage.Navigation.PopModalAsync();
            Application.Current.MainPage.Navigation.PopModalAsync();
            Ui.WaitFor(() => window.CurrentPage, p => p == kits);
            surnames = Tap(kits, "listKit", "MyHeritage");
            // This kit's surname list shows the surname in capitals, while the names below keep
            // their own case.
            Assert.Equal("BERG 2 2", Rows(surnames, "listSurname"));
            names = Tap(surnames, "listSurname", "BERG");
            Assert.Equal("Eva Berg 1801 1|Karl Berg 1801 2", Rows(names, "listName"));
            // A person in one tree opens that tree's link, as does a tree's button.
            Assert.Contains("OPEN https://mh/tree/X1", Opened(() => names.FindByName<ListView>("listName").NotifyRowTapped(0, null)));
            trees = Tap(names, "listName", "Karl");
            Sort(trees, "listTreeHeader", "cM");
            Assert.Equal("Ancestor: Karl Berg Match: Yvonne 50.25 1|Ancestor: Karl Berg Match: Xavier 99.5 1", Rows(trees, "listTree"));
            // The tree link is a GridButton in the first row's cell; after the sort that row is
            // the 50.25 cM match, so its tree X2 is opened.
            var tree = ((IElementController)((ViewCell)trees.FindByName<ListView>("listTree").TemplatedItems[0]).View).Descendants().OfType<RalvoVo.CustomRenderer.GridButton>().First();
            Assert.Contains("OPEN https://mh/tree/X2", Opened(() => ((IButtonController)tree).SendClicked()));
        }
    }
}
