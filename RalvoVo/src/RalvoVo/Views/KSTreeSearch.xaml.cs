/*
 * Shows the trees loaded from the database for one company, kit and name, and lets the user
 * reorder them by cM or people count or open a tree's link. The constructor fills Trees once.
 * SortTree and DisplayTree then build new sorted copies and rebind them, leaving Trees in load
 * order. curOrder remembers the last ascending sort, so a repeat click on the same column reverses
 * it.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Diagnostics;
using Microsoft.Win32;
using Plugin.FilePicker;
using System.Linq;
using System.Collections.ObjectModel;
using DatabaseCore;


namespace RalvoVo.Views
{
    public partial class KSTreeSearch : ContentPage
    {
        List<KSTree> Trees;
        private string Company;
        private string KitIdentifier;
        private string Surname;
        private string Given;

        ObservableCollection<KSTree> treeCollection;
        ObservableCollection<KSTree> treeHeaderCollection;
        private DBManager dbM = new DBManager();

        public KSTreeSearch(string company, string kitIdentifier, string surname, KSName name)
        {
            InitializeComponent();

            KitIdentifier = kitIdentifier;
            Company = company;
            Surname = surname;
            Given = name.Name;

            string sDBFolder = AppSettings.DBFolder;
            string sDBName = AppSettings.DBName;

            dbM.ExportDir = sDBFolder;
            dbM.initDB(sDBName, false);
            Trees = dbM.KSLoadTrees(Company, KitIdentifier, name);
            TreeCollection = new ObservableCollection<KSTree>(Trees);
            listTree.ItemsSource = TreeCollection;
            // The header list is given a single blank tree, so it shows exactly one row.
            TreeHeaderCollection = new ObservableCollection<KSTree>();
            TreeHeaderCollection.Add(new KSTree());
            listTreeHeader.ItemsSource = TreeHeaderCollection;

        }

        /// <summary>
        /// Holds the column last sorted ascending; empty means the next click on any column sorts
        /// ascending.
        /// </summary>
        string curOrder = "";
        public async void SortTree(object sender, EventArgs args)
        {
            Button btn = sender as Button;
            // DisplayTree reads curOrder before it is updated here. For example, the first cM
            // click sorts ascending and sets curOrder to cM, the second sorts descending and
            // clears it, and the third ascends again.
            DisplayTree(btn.Text, true);
            if (curOrder == btn.Text)
                curOrder = "";
            else
                curOrder = btn.Text;
        }

        public async void ViewLink(object sender, EventArgs args)
        {
            try
            {
                // Any exception, such as from a missing LinkUrl or one Uri cannot parse, is
                // swallowed and no page opens.
                CustomRenderer.GridButton btn = sender as CustomRenderer.GridButton;
                Device.OpenUri(new Uri(btn.LinkUrl));
            }
            catch
            {
            }
        }

        private void DisplayTree(string sortBy, bool newClick)
        {
            try
            {
                // Empties the collection that is bound now before a new one replaces it.
                TreeCollection.Clear();

            }
            catch { }

            switch (sortBy)
            {
                case "cM":
                    if (curOrder == sortBy && newClick)
                        TreeCollection = new ObservableCollection<KSTree>(Trees.OrderByDescending(x => x.cM));
                    else
                        TreeCollection = new ObservableCollection<KSTree>(Trees.OrderBy(x => x.cM));
                    break;
                case "# People":
                    if (curOrder == sortBy && newClick)
                        TreeCollection = new ObservableCollection<KSTree>(Trees.OrderByDescending(x => x.NodeCount));
                    else
                        TreeCollection = new ObservableCollection<KSTree>(Trees.OrderBy(x => x.NodeCount));
                    break;

                // Any other button text shows Trees in the order they were loaded.
                default:
                    TreeCollection = new ObservableCollection<KSTree>(Trees);
                    break;
            }
            // Rebinding is needed because the TreeCollection setter raises no change notification,
            // so the list would otherwise keep showing the old collection.
            listTree.ItemsSource = TreeCollection;
        }

        private void TreeTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;

            // An item that is not a KSTree makes p null, and the exception that follows is caught
            // along with any bad link.
            KSTree p = e.Item as KSTree;
            try
            {

                Device.OpenUri(new Uri(p.TreeLink));
            }
            catch
            {
            }

        }
        #region properties

        public ObservableCollection<KSTree> TreeCollection
        {
            get { return treeCollection; }
            set { treeCollection = value; }
        }
        public ObservableCollection<KSTree> TreeHeaderCollection
        {
            get { return treeHeaderCollection; }
            set { treeHeaderCollection = value; }
        }
        #endregion
    }
}
