/*
 * Lists surnames from a database in one list and, when a surname is tapped, shows the people who
 * carry it in a second list. The constructor opens the database named in AppSettings, loads the
 * surnames once and binds each ListView to an ObservableCollection. Sort buttons rebuild the bound
 * collection from the cached `summary` or `detail` list rather than querying again. Each list
 * remembers the text of the last sort button, so repeated clicks on the same button alternate
 * between ascending and descending order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DatabaseCore;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;

namespace RalvoVo.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SurnameSearch : ContentPage
	{

        /// <summary>
        /// One manager serves the page: the constructor initialises it, and LoadSurname queries it
        /// again each time a surname is tapped.
        /// </summary>
        private DBManager dbM = new DBManager();
        private List<GWDSurname> summary;
        private List<GWDPerson> detail;
        private ObservableCollection<GWDPerson> detailHeaderCollection;
        private ObservableCollection<GWDPerson> detailCollection;
        private ObservableCollection<GWDSurname> summaryCollection;
        private ObservableCollection<GWDSurname> summaryHeaderCollection;

        /// <summary>
        /// Holds the text of the button whose last click sorted ascending; an empty string means
        /// the next click on any button sorts ascending.
        /// </summary>
        string curOrderSummary = "";
        string curOrderDetail = "";
        public SurnameSearch()
		{
			InitializeComponent ();


            string dbFolder = AppSettings.DBFolder;
            string dbName = AppSettings.DBName;

            this.dbM.ExportDir = dbFolder;
            this.dbM.initDB(dbName, false);

            // The loaded list is kept in `summary` so DisplaySummary can reorder it later without
            // another query.
            summary = dbM.LoadSurname("", 0, 9000);
            SummaryCollection = new ObservableCollection<GWDSurname>(summary);
            this.listSummary.ItemsSource = SummaryCollection;

            this.listDetail.IsVisible = false;
            DetailCollection = new ObservableCollection<GWDPerson>();
            this.listDetail.ItemsSource = DetailCollection;

            SummaryHeaderCollection = new ObservableCollection<GWDSurname>();
            // Each header list is bound to one blank item, so its template shows a single row.
            SummaryHeaderCollection.Add(new GWDSurname());
            this.listSummaryHeader.ItemsSource = SummaryHeaderCollection;

            DetailHeaderCollection = new ObservableCollection<GWDPerson>();
            DetailHeaderCollection.Add(new GWDPerson());
            this.listDetailHeader.ItemsSource = DetailHeaderCollection;
            // The detail header stays hidden until LoadSurname finds at least one person.
            listDetailHeader.IsVisible = false;
        }



        public async void SortDetail(object sender, EventArgs args)
        {
            var btn = sender as Button;
            DisplayDetail(btn.Text, true);

            // Example: from "", a first "Last Name" click sorts ascending and stores "Last Name";
            // the second click sorts descending and resets to ""; the third sorts ascending again.
            if (this.curOrderDetail == btn.Text)
                this.curOrderDetail = "";
            else
                this.curOrderDetail = btn.Text;

        }

        private void DisplayDetail(string sortBy, bool newClick)
        {
            try
            {

                // Clearing is wrapped in try because the old collection is replaced below anyway;
                // the ListView is rebound at the end.
                this.DetailCollection.Clear();
            }
            catch { }
            List<GWDPerson> tempList = this.detail;


            // Only "Last Name" sorts; any other button text shows the people in the order they
            // were loaded.
            switch (sortBy)
            {
                case "Last Name":
                    // Descending needs both a repeat of the remembered button and a click; with
                    // newClick false the result is always ascending.
                    if (this.curOrderDetail == sortBy && newClick)
                        DetailCollection = new ObservableCollection<GWDPerson>(tempList.OrderByDescending(x => x.LastName));
                    else
                        DetailCollection = new ObservableCollection<GWDPerson>(tempList.OrderBy(x => x.LastName));

                    
                    break;
                default:
                    // A new collection is built here too, so ItemsSource must be reassigned below
                    // for the list to show it.
                    DetailCollection = new ObservableCollection<GWDPerson>(tempList);
                    break;
            }

            this.listDetail.ItemsSource = DetailCollection;
        }


        public async void SortSummary(object sender, EventArgs args)
        {
            var btn = sender as Button;
            DisplaySummary(btn.Text, true);

            // Same toggle as SortDetail: the stored text is updated after sorting, so
            // DisplaySummary compares against the previous click.
            if (this.curOrderSummary == btn.Text)
                this.curOrderSummary = "";
            else
                this.curOrderSummary = btn.Text;

        }

        private void DisplaySummary(string sortBy, bool newClick)
        {

            try
            {
                this.SummaryCollection.Clear();
            }
            catch { }
            List<GWDSurname> tempList;
            tempList = this.summary;


            // Only "Last Name" sorts; other button text restores the order returned by the
            // database.
            switch (sortBy)
            {
                case "Last Name":
                    if (this.curOrderSummary == sortBy && newClick)
                        SummaryCollection = new ObservableCollection<GWDSurname>(tempList.OrderByDescending(x => x.LastName));
                    else
                        SummaryCollection = new ObservableCollection<GWDSurname>(tempList.OrderBy(x => x.LastName));

                    break;
                default:
                    SummaryCollection = new ObservableCollection<GWDSurname>(tempList);
                    break;
            }


            this.listSummary.ItemsSource = SummaryCollection;


        }



        private void SummaryTapped(object sender, ItemTappedEventArgs e)
        {
            // Taps that carry no item are ignored.
            if (e.Item == null) return;

            this.LoadSurname(e.Item as GWDSurname);

        }



        private void LoadSurname(GWDSurname surname)
        {
            //load details
            try
            {

                // The `detail` cache is replaced before the Files check, so later sorts work on
                // this surname's people even when the list stays hidden.
                detail = this.dbM.LoadSurnamePeople(surname.LastName);
                if (surname.Files == 0)
                {
                    this.listDetail.IsVisible = false;
                    return;
                }
                this.DetailCollection = new ObservableCollection<GWDPerson>(detail);
                this.listDetail.ItemsSource = this.DetailCollection;
                
                // Header and list are shown together only when there are rows, so an empty result
                // hides the header too.
                if (this.DetailCollection.Count > 0)
                { listDetailHeader.IsVisible = true; listDetail.IsVisible = true; }
                else { listDetailHeader.IsVisible = false; listDetail.IsVisible = false; }
            }
            catch { }
          }

        public ObservableCollection<GWDPerson> DetailHeaderCollection
        {
            get
            {
                return detailHeaderCollection;
            }
            set
            {
                detailHeaderCollection = value;
            }
        }

        /// <summary>
        /// These properties only store the collection; assigning one does not rebind a ListView,
        /// which is why callers set ItemsSource themselves afterwards.
        /// </summary>
        public ObservableCollection<GWDPerson> DetailCollection
        {
            get
            {
                return detailCollection;
            }
            set
            {
                detailCollection = value;
            }
        }
        public ObservableCollection<GWDSurname> SummaryCollection
        {
            get
            {
                return summaryCollection;
            }
            set
            {
                summaryCollection = value;
            }
        }

        public ObservableCollection<GWDSurname> SummaryHeaderCollection
        {
            get
            {
                return summaryHeaderCollection;
            }
            set
            {
                summaryHeaderCollection = value;
            }
        }




    }
}
