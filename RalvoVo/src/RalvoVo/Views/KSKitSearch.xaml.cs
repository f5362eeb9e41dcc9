/*
 * Shows the kits stored in the app's database in a sortable list and opens a surname search for a
 * tapped kit. The constructor opens the database from the folder and name in AppSettings, loads
 * every kit into Kits once, and binds a sorted copy to listKit. A header button press calls
 * SortKit, which has DisplayKit rebuild KitCollection from Kits ordered by the column the button
 * text names. Repeated presses of the same button toggle between ascending and descending order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DatabaseCore;

namespace RalvoVo.Views
{
    public partial class KSKitSearch : ContentPage
    {
        #region Private stuff
        DBManager dbM = new DBManager();
        List<KSKit> Kits;
        ObservableCollection<KSKit> kitCollection;
        ObservableCollection<KSKit> kitHeaderCollection;
        /// <summary>
        /// Text of the previous sort button press, or empty. DisplayKit compares it with the new
        /// button's text to choose descending order, so it must be updated only after DisplayKit
        /// runs.
        /// </summary>
        string curOrder = "";
        #endregion

        public KSKitSearch()
        {
            InitializeComponent();
            string exportDir = AppSettings.DBFolder;
            string exportName = AppSettings.DBName;
            dbM.ExportDir = exportDir;
            dbM.initDB(exportName, false);
            Kits = dbM.KSLoadKits();
            // The initial order puts kits with the most surnames first and breaks ties by the most
            // trees.
            KitCollection = new ObservableCollection<KSKit>(Kits.OrderByDescending(x => x.SurnameCount).ThenByDescending(x => x.TreeCount).ToList());
            listKit.ItemsSource = KitCollection;
            KitHeaderCollection = new ObservableCollection<KSKit>();
            // The header list holds one empty kit, so exactly one header row is shown.
            KitHeaderCollection.Add(new KSKit());
            listKitHeader.ItemsSource = KitHeaderCollection;
        }

        public async void SortKit(object sender, EventArgs args)
        {
            Button btn = sender as Button;
            // Sorting runs before curOrder changes. For example, the first press of Kit sorts
            // ascending and sets curOrder to Kit; the second press sorts descending and clears it;
            // the third sorts ascending again.
            DisplayKit(btn.Text, true);
            if (curOrder == btn.Text)
                curOrder = "";
            else
                curOrder = btn.Text;
        }

        void DisplayKit(string sortBy, bool newClick)
        {
            try
            {
                KitCollection.Clear();
            }
            catch { }
            List<KSKit> temp = Kits;
            switch (sortBy)
            {
                case "Company":
                    // Order is descending only when this button matches the previous press and the
                    // call comes from a click.
                    if (curOrder == sortBy && newClick)
                        KitCollection = new ObservableCollection<KSKit>(temp.OrderByDescending(x => x.Company));
                    else
                        KitCollection = new ObservableCollection<KSKit>(temp.OrderBy(x => x.Company));
                    break;
                case "Kit":
                    if (curOrder == sortBy && newClick)
                        KitCollection = new ObservableCollection<KSKit>(temp.OrderByDescending(x => x.KitName));
                    else
                        KitCollection = new ObservableCollection<KSKit>(temp.OrderBy(x => x.KitName));
                    break;
                case "# Surnames":
                    if (curOrder == sortBy && newClick)
                        KitCollection = new ObservableCollection<KSKit>(temp.OrderByDescending(x => x.SurnameCount));
                    else
                        KitCollection = new ObservableCollection<KSKit>(temp.OrderBy(x => x.SurnameCount));
                    break;
                case "# Trees":
                    if (curOrder == sortBy && newClick)
                        KitCollection = new ObservableCollection<KSKit>(temp.OrderByDescending(x => x.TreeCount));
                    else
                        KitCollection = new ObservableCollection<KSKit>(temp.OrderBy(x => x.TreeCount));
                    break;
                // Any other button text leaves the kits in the order they were loaded.
                default:
                    KitCollection = new ObservableCollection<KSKit>(temp);
                    break;
            }
            // Each case builds a new collection instance, so the list must be bound again to show
            // it.
            listKit.ItemsSource = KitCollection;
        }

        async void KitTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                KSKit selected = e.Item as KSKit;
                // Passes the tapped kit's company and identifier to the surname search, which is
                // shown modally over this page.
                KSSurnameSearch sPage = new KSSurnameSearch(selected.Company, selected.KitIdentifier);
                await this.Navigation.PushModalAsync(sPage);
            }
        }

        public ObservableCollection<KSKit> KitCollection
        {
            get { return kitCollection; }
            set { kitCollection = value; }
        }

        public ObservableCollection<KSKit> KitHeaderCollection
        {
            get { return kitHeaderCollection; }
            set { kitHeaderCollection = value; }
        }
    }
}
