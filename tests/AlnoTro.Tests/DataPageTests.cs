/*
 * Drives DataPage cards in a paid-mode window that runs on a new data folder for each test. The
 * history test fills the database by gathering kit K1 from the site fixture and adds one earlier
 * run each for K1 and K2. It then checks the per-kit summary, the kit and company filters, loading
 * details by tapping a row, and the sort toggle on the detail list. The scheduling test saves an
 * empty schedule and a filled one, then reloads the second by tapping its row and edits it in
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using DNAParse;
using RalvoVo;
using RalvoVo.Views;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>DataPage's cards, on the Ancestry site fixture (kits K1 Jane Doe and K2 J.D.).</summary>
    [Collection("Sites")]
    public class DataPageTests
    {
        /// <summary>
        /// Each test gets a fresh window and folder, so history and schedules never carry over
        /// between tests.
        /// </summary>
        static GalveTra.MainWindow Start() => Ui.StartPaid(Ui.NewFolder("DataPage"));

        /// <summary>
        /// Opens a new DataPage in the window and returns the named card from it.
        /// </summary>
        static T Card<T>(GalveTra.MainWindow window, string card) where T : Page => Ui.Card<T>(window, Ui.Open(window, new DataPage()), card);

        /// <summary>The views a renderer would make from a list's template, e.g. its sort buttons.</summary>
        static List<T> Cells<T>(ListView list) where T : Element =>
            ((ITemplatedItemsView<Cell>)list).TemplatedItems.Cast<ViewCell>().SelectMany(c => ((IElementController)c.View).Descendants().OfType<T>()).ToList();

        /// <summary>
        /// Fires the list's tap for group 0 at the given row, as a user tap would. This drives the
        /// page's row-selected handling.
        /// </summary>
        static void TapRow(ListView list, int row) => list.NotifyRowTapped(0, row, null);

        [Fact]
        public async Task GatherHistory_SummaryRunsFilterAndSort()
        {
            var window = Start();
            using (Sites.Ancestry())
            {
                // Uses the AppSettings database and token that Start set up.
                var ga = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
                ga.GatherProfiles();
                // This gather records the K1 run whose range, 40.20 to 210.50, shows up in the
                // summary and the detail list.
                await ga.GatherMatches("K1", CancellationToken.None, Sites.NoProgress);
                // An earlier run of K1 and one of K2, as the gatherers record them.
                ga.eh.InsertGatherHistory(new Gather_History { company = "Ancestry", kitIdentifier = "K1", kitDescription = "Jane Doe", requestDate = DateTime.Now.AddDays(-1), metricMinCM = 150, metricMaxCM = 160, metricMatchCount = 2 });
                ga.eh.InsertGatherHistory(new Gather_History { company = "Ancestry", kitIdentifier = "K2", kitDescription = "J.D.", requestDate = DateTime.Now.AddDays(-1), metricMinCM = 20, metricMaxCM = 30, metricMatchCount = 1 });
            }
            var page = Card<GatherHistory>(window, "tpHistory");
            var summary = page.FindByName<ListView>("listSummary");
            string Kits() => string.Join("|", ((IEnumerable<Gather_History_Summary>)summary.ItemsSource).Select(s => s.CompanyDisp + " " + s.KitDescriptionDisp + " " + s.cMDisp + " " + s.MatchCountDisp));
            // K1's summary line shows the range of the run just gathered, not the earlier 150 to
            // 160 run. K2 shows its only run.
            Assert.Equal("Ancestry Jane Doe 40.20 to 210.50 3|Ancestry J.D. 20.00 to 30.00 1", Kits());

            // A kit text that no kit has empties the list.
            Ui.Type(page, "txtKit", "Smith");
            Assert.Equal("", Kits());
            // "jane" matches the kit description whatever its case, and it filters out J.D.
            Ui.Type(page, "txtKit", "jane");
            Ui.Pick(page, "comboCompany", 1);
            Assert.Equal("Ancestry Jane Doe 40.20 to 210.50 3", Kits());

            // Tapping the one remaining row shows K1's kit id and its list of runs.
            TapRow(summary, 0);
            Assert.Equal("GMP ID: K1", page.FindByName<Label>("lblKitIdentifier").Text);
            var detail = page.FindByName<ListView>("listDetail");
            Assert.True(detail.IsVisible);
            string Runs() => string.Join("|", ((IEnumerable<Gather_History>)detail.ItemsSource).Select(h => h.metriccMDisp));
            // The sort button is found by its text among the views built from the header list's
            // template.
            var sort = Cells<Button>(page.FindByName<ListView>("listDetailHeader")).Single(b => b.Text == "Final cM Range");
            ((IButtonController)sort).SendClicked();
            // The first click sorts from lowest range to highest, and the second click reverses
            // the order.
            Assert.Equal("40.20 to 210.50|150.00 to 160.00", Runs());
            ((IButtonController)sort).SendClicked();
            Assert.Equal("150.00 to 160.00|40.20 to 210.50", Runs());
        }

        [Fact]
        public void Scheduling_NewSaveListAndEdit()
        {
            var window = Start();
            // Set before the card opens, so comboCredential offers this single login at index 0.
            AppSettings.Credentials = new List<DNA_Credential> { new DNA_Credential { Company = "Ancestry", Username = "jane@example.com", Password = "secret" } };
            using var site = Sites.Ancestry();
            var page = Card<SchedulingPage>(window, "tpScheduling");
            var list = page.FindByName<ListView>("listSchedules");
            string Rows() => string.Join("|", ((IEnumerable<SchedulingEntry>)list.ItemsSource).Select(e => e.Description + "," + e.Company + "," + e.Kit));

            // Saved with no login or profile chosen: the schedule has no kit.
            Ui.Tap(page, "buttonNew");
            Ui.Tap(page, "buttonSave");
            // The default recurrence is Daily and the kit is blank. The trailing space is part of
            // the expected description.
            Assert.Equal("Daily ,Ancestry,", Rows());

            Ui.Tap(page, "buttonNew");
            Ui.Pick(page, "comboCredential", 0);
            // Picking the login fills comboProfile with that site's profiles, listed J.D. then
            // Jane Doe. Index 1 therefore picks Jane Doe.
            Assert.Equal(new[] { "J.D.", "Jane Doe" }, page.FindByName<Picker>("comboProfile").ItemsSource.Cast<string>());
            Ui.Pick(page, "comboProfile", 1);
            Ui.Pick(page, "comboRecur", 1);
            Ui.Pick(page, "comboDay", 1);
            // Time index 2 shows as 1:00 AM here, and index 4 shows as 2:00 AM below.
            Ui.Pick(page, "comboTime", 2);
            Ui.Type(page, "txtMin", "20");
            Ui.Tap(page, "buttonSave");
            Assert.Equal("Daily ,Ancestry,|Weekly Monday 1:00 AM,Ancestry,Jane Doe", Rows());

            // Tapping a row loads that schedule back into the form. Saving it again replaces the
            // row, so the list still has two entries.
            TapRow(list, 1);
            Assert.Equal("Jane Doe|Monday|20", page.FindByName<Picker>("comboProfile").SelectedItem + "|" + page.FindByName<Picker>("comboDay").SelectedItem + "|" + page.FindByName<Entry>("txtMin").Text);
            Ui.Pick(page, "comboTime", 4);
            Ui.Tap(page, "buttonSave");
            Assert.Equal("Daily ,Ancestry,|Weekly Monday 2:00 AM,Ancestry,Jane Doe", Rows());
        }
    }
}
