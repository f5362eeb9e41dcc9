/*
 * Shows a two-level history of data-gathering runs: a filterable, sortable summary list and, for a
 * tapped summary row, the matching detail rows. The constructor loads both lists once from the
 * database into memory. Every later filter or sort rebuilds an observable collection from those
 * lists and rebinds it to its list view. Header buttons pass their text as the sort key, and the
 * curOrder fields remember the column clicked last so that a second click reverses the order.
 * Changes to the company picker or the kit text box reapply the filters without toggling the sort
 * direction.
 */
using DatabaseCore;
using DNAParse;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Xamarin.Forms;
using Grid = Xamarin.Forms.Grid;
using Button = Xamarin.Forms.Button;
using Color = Xamarin.Forms.Color;
using Point = Xamarin.Forms.Point;
using Label = Xamarin.Forms.Label;
using TextDecorations = Xamarin.Forms.TextDecorations;
using TextAlignment = Xamarin.Forms.TextAlignment;

namespace RalvoVo.Views
{
    public partial class GatherHistory : ContentPage
    {
        /// <summary>
        /// Holds every detail row loaded at construction. DisplayDetail(kitSummary) picks rows from
        /// it by company and kit identifier, and nothing reloads it while the page lives.
        /// </summary>
        List<Gather_History> detail = new List<Gather_History>();
        /// <summary>
        /// Holds the full, unfiltered summary rows. DisplaySummary always filters from this list,
        /// so clearing a filter brings rows back.
        /// </summary>
        private List<Gather_History_Summary> summary = new List<Gather_History_Summary>();

        /// <summary>
        /// Each header collection holds one blank item, so its list view renders a single header
        /// row from its template.
        /// </summary>
        private ObservableCollection<Gather_History> detailHeaderCollection;
        private ObservableCollection<Gather_History> detailCollection;
        private ObservableCollection<Gather_History_Summary> summaryCollection;
        private ObservableCollection<Gather_History_Summary> summaryHeaderCollection;
        /// <summary>
        /// Holds the column text whose next header click sorts descending. An empty value means the
        /// next click on any column sorts ascending. Example: clicking Kit sets it to "Kit", and
        /// clicking Kit again sets it back to "".
        /// </summary>
        private string curOrderSummary = "";
        private string curOrderDetail = "";


        public GatherHistory()
        {
            InitializeComponent();
            // The empty first entry stands for no company filter, because DisplaySummary skips the
            // filter when the selection is empty.
            comboCompany.Items.Add("");
            comboCompany.Items.Add("Ancestry");
            comboCompany.Items.Add("23andMe");
            comboCompany.Items.Add("FTDNA");
            comboCompany.Items.Add("My Heritage");
            comboCompany.Items.Add("Gedmatch");
            // Both lists are read once here, and nothing on this page writes back to the database.
            DBManager dbManager = new DBManager();
            dbManager.ExportDir = AppSettings.DBFolder;
            dbManager.initDB(AppSettings.DBName, false);
            summary = dbManager.LoadGatherHistorySummary();
            detail = dbManager.LoadGatherHistory();

            // Copies the rows into an observable collection so that the list view tracks later
            // changes to it.
            SummaryCollection = new ObservableCollection<Gather_History_Summary>();
            foreach (Gather_History_Summary item in summary)
            {
                SummaryCollection.Add(item);
            }

            listSummary.ItemsSource = SummaryCollection;

            SummaryHeaderCollection = new ObservableCollection<Gather_History_Summary>();
            // A single blank row gives the header list exactly one row to show.
            SummaryHeaderCollection.Add(new Gather_History_Summary());
            listSummaryHeader.ItemsSource = SummaryHeaderCollection;

            // The detail list and its header start hidden until a summary row with more than one
            // run is tapped.
            listDetail.IsVisible = false;
            DetailCollection = new ObservableCollection<Gather_History>();
            listDetail.ItemsSource = DetailCollection;

            DetailHeaderCollection = new ObservableCollection<Gather_History>();
            DetailHeaderCollection.Add(new Gather_History());
            listDetailHeader.ItemsSource = DetailHeaderCollection;
            listDetailHeader.IsVisible = false;
        }

        /// <summary>
        /// These are plain wrappers. The display methods replace these collections rather than only
        /// editing them, so the list views must be rebound each time.
        /// </summary>
        public ObservableCollection<Gather_History> DetailHeaderCollection { get => detailHeaderCollection; set => detailHeaderCollection = value; }
        public ObservableCollection<Gather_History> DetailCollection { get => detailCollection; set => detailCollection = value; }
        public ObservableCollection<Gather_History_Summary> SummaryCollection { get => summaryCollection; set => summaryCollection = value; }
        public ObservableCollection<Gather_History_Summary> SummaryHeaderCollection { get => summaryHeaderCollection; set => summaryHeaderCollection = value; }

        public async void SortSummary(object sender, EventArgs args)
        {
            // The button's text is the sort key, so it must match a case label in DisplaySummary
            // exactly.
            Button btn = sender as Button;
            // Sorting runs before the toggle below, so it sees the previous click. If the same
            // column was clicked last, this click sorts descending.
            DisplaySummary(btn.Text, true);
            // A repeated column clears the state, so a third click sorts ascending again. A
            // different column becomes the new state.
            if (curOrderSummary == btn.Text)
                curOrderSummary = "";
            else
                curOrderSummary = btn.Text;
        }
        private void DisplaySummary(string sortBy, bool newClick)
        {
            try
            {
                // Empties the collection still bound to the list before a new one is built.
                SummaryCollection.Clear();
            }
            catch (Exception) { }
            // Starts from the full list. Each Where(...).ToList() makes a new list, so the stored
            // summary list is not changed.
            List<Gather_History_Summary> newList = summary;

            try
            {
                // Keeps exact company matches only. The blank picker entry, or no selection,
                // leaves every company in.
                if (comboCompany.SelectedItem != null && !string.IsNullOrEmpty(comboCompany.SelectedItem.ToString()))
                    newList = newList.Where(x => x.company == comboCompany.SelectedItem.ToString()).ToList();
            }
            catch { }
            try
            {
                // Matches a case-insensitive substring, and drops rows with no description while
                // text is entered. Example: typing "alp" keeps "Kit Alpha".
                if (!string.IsNullOrEmpty(txtKit.Text))  // filter on kit description
                    newList = newList.Where(x => x.kitDescription != null && x.kitDescription.ToLower().Contains(txtKit.Text.ToLower())).ToList();
            }
            catch { }
            // Sorts descending only when the same column was clicked last and this call came from
            // a click. Filter changes pass newClick false and keep ascending order. An empty or
            // unknown key falls to default, which keeps the filtered rows in load order.
            switch (sortBy)
            {
                case "Company":
                    if ((curOrderSummary == sortBy) & newClick)
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderByDescending(x => x.company));
                    else
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderBy(x => x.company));
                    break;
                case "Kit":
                    if ((curOrderSummary == sortBy) & newClick)
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderByDescending(x => x.kitDescription));
                    else
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderBy(x => x.kitDescription));
                    break;
                case "Last Requested":
                    if ((curOrderSummary == sortBy) & newClick)
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderByDescending(x => x.LastRequestDate));
                    else
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderBy(x => x.LastRequestDate));
                    break;
                case "cM":
                    if ((curOrderSummary == sortBy) & newClick)
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderByDescending(x => x.MinCM));
                    else
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderBy(x => x.MinCM));
                    break;
                case "Matches":
                    if ((curOrderSummary == sortBy) & newClick)
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderByDescending(x => x.MatchCount));
                    else
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderBy(x => x.MatchCount));
                    break;
                case "ICW":
                    if ((curOrderSummary == sortBy) & newClick)
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderByDescending(x => x.ICWCount));
                    else
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderBy(x => x.ICWCount));
                    break;
                case "Trees":
                    if ((curOrderSummary == sortBy) & newClick)
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderByDescending(x => x.TreeCount));
                    else
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderBy(x => x.TreeCount));
                    break;
                case "Chromo":
                    if ((curOrderSummary == sortBy) & newClick)
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderByDescending(x => x.ChromoCount));
                    else
                        SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList.OrderBy(x => x.ChromoCount));
                    break;
                default:
                    SummaryCollection = new ObservableCollection<Gather_History_Summary>(newList);
                    break;
            }
            // Rebinding is needed because the list view still points to the collection that was
            // replaced above.
            listSummary.ItemsSource = SummaryCollection;
        }

        public async void SortDetail(object sender, EventArgs args)
        {
            // Uses the same two-step toggle as SortSummary, with the state kept in curOrderDetail.
            Button btn = sender as Button;
            DisplayDetail(btn.Text, true);
            if (curOrderDetail == btn.Text)
                curOrderDetail = "";
            else
                curOrderDetail = btn.Text;
        }
        /// <summary>
        /// Sorts the runs shown, those of the kit last tapped.
        /// </summary>
        private void DisplayDetail(string sortBy, bool newClick)
        {
            // Copies the rows before the Clear below, because clearing first would leave nothing
            // to sort. Sorting therefore works only on the runs of the kit last tapped.
            List<Gather_History> newList = DetailCollection.ToList();
            try
            {
                DetailCollection.Clear();
            }
            catch (Exception ) {  }
            // The case labels must match the detail header button texts. An unknown key keeps the
            // current row order.
            switch (sortBy)
            {
                case "Requested Date":
                    if ((curOrderDetail == sortBy) & newClick)
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderByDescending(x => x.requestDate));
                    else
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderBy(x => x.requestDate));
                    break;
                case "Start Date":
                    if ((curOrderDetail == sortBy) & newClick)
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderByDescending(x => x.startDate));
                    else
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderBy(x => x.startDate));
                    break;
                case "End Date":
                    if ((curOrderDetail == sortBy) & newClick)
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderByDescending(x => x.endDate));
                    else
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderBy(x => x.endDate));
                    break;
                case "cM Request":
                    if ((curOrderDetail == sortBy) & newClick)
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderByDescending(x => x.minCM));
                    else
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderBy(x => x.minCM));
                    break;
                // The range column sorts by its lower bound, metricMinCM, only.
                case "Final cM Range":
                    if ((curOrderDetail == sortBy) & newClick)
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderByDescending(x => x.metricMinCM));
                    else
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderBy(x => x.metricMinCM));
                    break;
                case "Matches":
                    if ((curOrderDetail == sortBy) & newClick)
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderByDescending(x => x.metricMatchCount));
                    else
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderBy(x => x.metricMatchCount));
                    break;
                case "ICW":
                    if ((curOrderDetail == sortBy) & newClick)
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderByDescending(x => x.metricICWCount));
                    else
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderBy(x => x.metricICWCount));
                    break;
                case "Trees":
                    if ((curOrderDetail == sortBy) & newClick)
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderByDescending(x => x.metricTreeCount));
                    else
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderBy(x => x.metricTreeCount));
                    break;
                case "Chromo":
                    if ((curOrderDetail == sortBy) & newClick)
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderByDescending(x => x.metricChromoCount));
                    else
                        DetailCollection = new ObservableCollection<Gather_History>(newList.OrderBy(x => x.metricChromoCount));
                    break;
                default:
                    DetailCollection = new ObservableCollection<Gather_History>(newList);
                    break;
            }
            // Rebinds the list view to the new collection, which DisplayDetail(kitSummary) then
            // clears and refills on the next tap.
            listDetail.ItemsSource = DetailCollection;
        }

        private void SummaryTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                DisplayDetail(e.Item as Gather_History_Summary);
            }
        }
        private void DisplayDetail(Gather_History_Summary kitSummary)
        {
            try
            {
                // Edits the collection that is currently bound rather than replacing it, so no
                // rebind is needed.
                DetailCollection.Clear();
            }
            catch (Exception) { }
            // A run is selected only when both its company and its kit identifier equal those of
            // the tapped summary row.
            foreach (Gather_History hist in detail)
            {
                if (hist.company == kitSummary.company && hist.kitIdentifier == kitSummary.kitIdentifier)
                    DetailCollection.Add(hist);
            }
            // Shows the list only for two or more runs. With one or zero runs, the rows are still
            // added, but the list and header are hidden and the labels are blanked.
            if (DetailCollection.Count > 1)
            {
                listDetail.IsVisible = true;
                listDetailHeader.IsVisible = true;
                lblCompany.Text = kitSummary.company;
                lblKitDescription.Text = kitSummary.kitDescription;
                // The identifier label gets a fixed text prefix before the kit identifier.
                lblKitIdentifier.Text = "GMP ID: " + kitSummary.kitIdentifier;
            }
            else
            {
                listDetail.IsVisible = false;
                listDetailHeader.IsVisible = false;
                lblCompany.Text = "";
                lblKitDescription.Text = "";
                lblKitIdentifier.Text = "";
            }
        }

        /// <summary>
        /// Reapplies both filters with the current column. Passing newClick false keeps the
        /// direction ascending and leaves curOrderSummary unchanged.
        /// </summary>
        private async void comboCompany_SelectedIndexChanged(object sender, EventArgs e)
        {
            DisplaySummary(curOrderSummary,false);
        }
        private void txtKit_Changed(object sender, TextChangedEventArgs e)
        {
            // Runs on every text change, so the summary list refilters as the kit text is typed.
            DisplaySummary(curOrderSummary, false);
        }
    }
}
