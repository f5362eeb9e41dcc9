/*
 * Shows the names loaded from the local database for one company, kit identifier and surname, and
 * lets the user sort and open them. The constructor opens the database, fills the name list and a
 * one-row header list. Header buttons call SortName, which rebuilds the displayed collection
 * through DisplayName from the loaded Names and tracks the sort direction in curOrder. Tapping a
 * name either opens its single tree link or opens a tree search page for it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using DatabaseCore;
using Xamarin.Forms;

namespace RalvoVo.Views {
    
    public partial class KSNameSearch : ContentPage
    {
        private DBManager dbM = new DBManager();
        private List<KSName> Names;
        /// <summary>
        /// Button text of the column last sorted ascending; empty means the next click on any
        /// column sorts ascending.
        /// </summary>
        private string curOrder = "";
        private string Company;
        private string KitIdentifier;
        private string Surname;
        private ObservableCollection<KSName> nameCollection;
        private ObservableCollection<KSName> nameHeaderCollection;

        public KSNameSearch(string company, string kitIdentifier, string surname)
        {
            InitializeComponent();
            KitIdentifier = kitIdentifier;
            Company = company;
            Surname = surname;
            string dbFolder = AppSettings.DBFolder;
            string DBName = AppSettings.DBName;
            dbM.ExportDir = dbFolder;
            dbM.initDB(DBName, false);
            Names = dbM.KSLoadNames(Company, KitIdentifier, Surname);
            this.NameCollection = new ObservableCollection<KSName>(Names);
            listName.ItemsSource = NameCollection;
            this.NameHeaderCollection = new ObservableCollection<KSName>();
            // A single blank KSName gives the header list exactly one row.
            KSName headerKSName = new KSName();
            this.NameHeaderCollection.Add(headerKSName);
            listNameHeader.ItemsSource = NameHeaderCollection;
        }
        public async void SortName(object sender, EventArgs args)
        {
            Button btn = (sender as Button);
            DisplayName(btn.Text, true);
            // This runs after DisplayName, so the sort just applied was chosen from the previous
            // state. Example: the first click on Name sorts ascending and stores "Name"; the
            // second click finds a match, sorts descending and clears it; the third click sorts
            // ascending again.
            if (curOrder == btn.Text) curOrder = ""; else curOrder = btn.Text;
        }

        private void DisplayName(string sortBy, bool newClick)
        {
            try
            {
                // Failures while clearing are swallowed so the sort still goes on.
                NameCollection.Clear();
            }
            catch
            {

            }
            // Sorting always starts from the list loaded in the constructor, not from the order
            // currently shown.
            List<KSName> _names = Names;
            switch (sortBy)
            {
                case "Name":
                    if (curOrder == sortBy && newClick) NameCollection = new ObservableCollection<KSName>(_names.OrderByDescending(x => x.Name));
                    else NameCollection = new ObservableCollection<KSName>(_names.OrderBy(x => x.Name));
                    break;
                case "Surname":
                    if (curOrder == sortBy && newClick) NameCollection = new ObservableCollection<KSName>(_names.OrderByDescending(x => x.Surname));
                    else NameCollection = new ObservableCollection<KSName>(_names.OrderBy(x => x.Surname));
                    break;
                case "# Trees":
                    if (curOrder == sortBy && newClick) NameCollection = new ObservableCollection<KSName>(_names.OrderByDescending(x => x.TreeCount));
                    else NameCollection = new ObservableCollection<KSName>(_names.OrderBy(x => x.TreeCount));
                    break;
                // Button text matching no known column shows the names in their loaded order.
                default:
                    NameCollection = new ObservableCollection<KSName>(_names);
                    break;
            }

            // ItemsSource is reset because NameCollection now refers to a new collection.
            listName.ItemsSource = NameCollection;
        }

        async void NameTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                KSName nKSName = (e.Item as KSName);
                // A name in exactly one tree goes straight to that tree's link. The Uri
                // constructor throws on a null or malformed link, and that exception is swallowed,
                // so the tap then does nothing.
                if (nKSName.TreeCount == 1)
                {
                    try
                    {
                        Device.OpenUri(new Uri(nKSName.TreeLink));
                    }
                    catch
                    {

                    }
                }
                else
                {
                    // Otherwise the tree search page is shown modally with the same filters plus
                    // the tapped name.
                    KSTreeSearch sPage = new KSTreeSearch(Company, KitIdentifier, Surname, nKSName);
                    await Navigation.PushModalAsync(sPage);
                }
            }
        }

        public ObservableCollection<KSName> NameCollection
        {
            get { return this.nameCollection; }
            set { this.nameCollection = value; }
        }

        public ObservableCollection<KSName> NameHeaderCollection
        {
            get { return this.nameHeaderCollection; }
            set { this.nameHeaderCollection = value; }
        }
    }
}
