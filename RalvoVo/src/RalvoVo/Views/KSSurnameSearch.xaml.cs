/*
 * Shows the surnames stored for one company and kit identifier in a list whose column buttons
 * re-sort it, and opens a name search for a tapped surname. The constructor opens the database
 * named in AppSettings, loads the surname list once into Surnames, and binds a copy ordered by
 * NameCount, then TreeCount, both descending. Each sort button builds a new ordered collection
 * from Surnames and rebinds it. curOrder remembers the last button so that a repeated click flips
 * between ascending and descending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using DatabaseCore;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;

namespace RalvoVo.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KSSurnameSearch : ContentPage {
        private DBManager dbM = new DBManager();
        string company;
        string kitIdentifier;
        string curOrder = ""; // captures current sort order to allow toggle
        /// <summary>
        /// Full surname list loaded once in the constructor; every re-sort is built from it, so it
        /// keeps the load order.
        /// </summary>
        List<DatabaseCore.KSSurname> Surnames = null;
        private ObservableCollection<DatabaseCore.KSSurname> surnameCollection;
        private ObservableCollection<DatabaseCore.KSSurname> surnameHeaderCollection;
        public KSSurnameSearch(string company, string kitIdentifier) {
            InitializeComponent();

            this.kitIdentifier = kitIdentifier;
            this.company = company;

            string folder = AppSettings.DBFolder;
            string dbName = AppSettings.DBName;
            dbM.ExportDir = folder;
            dbM.initDB(dbName, false);

            // load surname data
            Surnames = dbM.KSLoadSurnames(company, kitIdentifier);
            // The first view sorts by NameCount descending, with ties broken by TreeCount
            // descending. No button gives this order, so curOrder starts empty.
            SurnameCollection = new ObservableCollection<DatabaseCore.KSSurname>(Surnames.OrderByDescending(x => x.NameCount).ThenByDescending(x => x.TreeCount));
            listSurname.ItemsSource = SurnameCollection;

            SurnameHeaderCollection = new ObservableCollection<DatabaseCore.KSSurname>();
            // A single empty KSSurname gives the header list exactly one row.
            SurnameHeaderCollection.Add(new KSSurname());
            listSurnameHeader.ItemsSource = SurnameHeaderCollection;
        }

        // sorts the surname collection
        public async void SortSurname(object sender, EventArgs args) {
            Button btn = sender as Button;
            // The sort runs with the old curOrder before it is updated. The first click on a
            // button sorts ascending and stores its text. A second click on the same button
            // matches, sorts descending and resets curOrder to empty, so a third click sorts
            // ascending again.
            DisplaySurname(btn.Text, true);
            if (curOrder == btn.Text)
                curOrder = "";

            else
                curOrder = btn.Text;
        }
        
        /// <summary>
        /// display the surnames according to the sort order
        /// </summary>
        /// <param name="sortBy"></param>
        /// <param name="newClick">indicates a new click, rather than a refresh</param>
        ///
        private void DisplaySurname(string sortBy, bool newClick) {
            // Empties the currently bound collection before a new one replaces it; any exception
            // from Clear is ignored.
            try { SurnameCollection.Clear(); } catch { }
            switch (sortBy) {
                case ("Surname"):
                    // Descending only when the same button is clicked twice in a row; with
                    // newClick false this is always ascending.
                    if (curOrder == sortBy && newClick == true) // ansc/desc toggle
                        SurnameCollection = new ObservableCollection<DatabaseCore.KSSurname>(Surnames.OrderByDescending(x => x.Surname));

                    else
                        SurnameCollection = new ObservableCollection<DatabaseCore.KSSurname>(Surnames.OrderBy(x => x.Surname));

                    break;

                case ("# People"):
                    if (curOrder == sortBy && newClick == true) // ansc/desc toggle
                        SurnameCollection = new ObservableCollection<DatabaseCore.KSSurname>(Surnames.OrderByDescending(x => x.NameCount));

                    else
                        SurnameCollection = new ObservableCollection<DatabaseCore.KSSurname>(Surnames.OrderBy(x => x.NameCount));

                    break;

                case ("# Trees"):
                    if (curOrder == sortBy && newClick == true) // ansc/desc toggle
                        SurnameCollection = new ObservableCollection<DatabaseCore.KSSurname>(Surnames.OrderByDescending(x => x.TreeCount));

                    else
                        SurnameCollection = new ObservableCollection<DatabaseCore.KSSurname>(Surnames.OrderBy(x => x.TreeCount));

                    break;

                // Any other button text shows Surnames in load order.
                default:
                    SurnameCollection = new ObservableCollection<DatabaseCore.KSSurname>(Surnames);
                    break;
            }

            // Rebinding is needed because SurnameCollection now refers to a new collection, not
            // the one the list was showing.
            listSurname.ItemsSource = SurnameCollection;
        }

        private async void SurnameTapped(object sender, ItemTappedEventArgs e) {
            if (e.Item != null) {
                DatabaseCore.KSSurname sn = e.Item as DatabaseCore.KSSurname;
                // Opens a modal name search limited to the tapped surname within the same company
                // and kit.
                KSNameSearch sPage = new KSNameSearch( company, kitIdentifier, sn.Surname);
                await Navigation.PushModalAsync(sPage);
            }
        }

        public ObservableCollection<DatabaseCore.KSSurname> SurnameCollection {
            get { return surnameCollection; }
            set { surnameCollection = value; }
        }

        public ObservableCollection<DatabaseCore.KSSurname> SurnameHeaderCollection {
            get { return surnameHeaderCollection; }
            set { surnameHeaderCollection = value; }
        }
    }
}
