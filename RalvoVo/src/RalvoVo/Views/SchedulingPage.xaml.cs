/*
 * Lets the user browse, create and edit stored gathering schedules. LoadGrid reads every
 * DNA_Schedule from the database into ScheduleList, wrapping each in a SchedulingEntry with a
 * display description, and binds it to listSchedules. Tapping a row or choosing New sets
 * currentSchedulingEntry and fills the option pickers. Company, credential and recurrence choices
 * then cascade through their SelectedIndexChanged handlers into LoadCredentialList, AttemptLogin
 * and the day picker. AttemptLogin signs in with the chosen stored credential and, on success,
 * fills comboProfile from the returned profiles, which profileList keeps for Save_Clicked.
 * Save_Clicked copies the pickers back into the schedule, writes it through DBManager and reloads
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using DatabaseCore;
using RalvoVo.ViewModels;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SchedulingPage : ContentPage
    {
        NavigationViewModel vm = new NavigationViewModel();
        public ObservableCollection<SchedulingEntry> ScheduleList { get; set; }
        /// <summary>
        /// Profiles from the last successful login, in the same order as the names shown in
        /// comboProfile, so Save_Clicked can use comboProfile.SelectedIndex directly as an index
        /// into this list.
        /// </summary>
        public List<ProfileItem> profileList;
        /// <summary>
        /// The schedule being edited. A list tap or New sets it; AttemptLogin reads it to preselect
        /// the kit, and Save_Clicked and Close_Clicked write into it.
        /// </summary>
        SchedulingEntry currentSchedulingEntry;

        public SchedulingPage()
        {
            // The fixed picker choices are loaded before the grid, so they exist before any entry
            // can be tapped and selected by value.
            InitializeComponent();
            LoadComboBasics();
            LoadGrid();
        }

        /// <summary>
        /// Fills the pickers whose choices never change. comboTime gets 48 half-hour slots in
        /// 12-hour form: midnight's two slots, 1 to 11 AM, noon's two slots, then 1 to 11 PM.
        /// ItemTapped selects these by value, so stored runTime strings must match them exactly.
        /// </summary>
        private void LoadComboBasics()
        {
            comboCompany.Items.Clear();
            comboCompany.Items.Add("Ancestry");
        
            comboRecur.Items.Clear();
            comboRecur.Items.Add("Daily");
            comboRecur.Items.Add("Weekly");
            comboRecur.Items.Add("Monthly");

            comboTime.Items.Clear();
            comboTime.Items.Add("12:00 AM");
            comboTime.Items.Add("12:30 AM");
            // Eleven passes of two items each give "1:00 AM" through "11:30 AM", 22 entries; hours
            // are not zero-padded.
            for (int i = 1; i < 12; i++)
            {
                comboTime.Items.Add(i.ToString() +":00 AM");
                comboTime.Items.Add(i.ToString() + ":30 AM");
            }
            comboTime.Items.Add("12:00 PM");
            comboTime.Items.Add("12:30 PM");
            for (int i = 1; i < 12; i++)
            {
                comboTime.Items.Add(i.ToString() + ":00 PM");
                comboTime.Items.Add(i.ToString() + ":30 PM");
            }
        }

        /// <summary>
        /// Opens the database on each call and builds a new ScheduleList instead of clearing the
        /// old one, so the list view is re-bound to the fresh collection.
        /// </summary>
        private void LoadGrid()
        {
            DBManager dbM = new DBManager();
            string dbName = AppSettings.DBName;
            string saveFolder = AppSettings.DBFolder;
            dbM.ExportDir = saveFolder;
            dbM.initDB(dbName, false);

            List<DNA_Schedule>  schedules = dbM.LoadSchedules();
            ScheduleList = new ObservableCollection<SchedulingEntry>();
            foreach (DNA_Schedule item in schedules)
            {
                // Description example: recurType "Weekly", recurValue "Monday" and runTime "9:00
                // AM" give "Weekly Monday 9:00 AM". For "Daily" with a null recurValue, Trim
                // removes the substituted space, giving "Daily 9:00 AM".
                SchedulingEntry se = new SchedulingEntry()
                {
                    Schedule = item,
                    Company = item.company,
                    Kit = item.kitDescription,
                    Id = item.Id.ToString(),
                    Description = (item.recurType + " " + (item.recurValue ?? " ")).Trim() +" "+ item.runTime
                };
                ScheduleList.Add(se);
            }
            try
            {
                // A failure while binding is swallowed, so the list view keeps whatever it showed
                // before.
                listSchedules.ItemsSource = ScheduleList;
            } catch
            {

            }
        }



        /// <summary>
        /// Loads the tapped entry into the editor. Company is set first because, when it changes,
        /// comboCompany_SelectedIndexChanged refills comboCredential, so the userID can then be
        /// found among that company's usernames. Setting the credential before the company would
        /// search a stale list.
        /// </summary>
        private void ListSchedules_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            currentSchedulingEntry = e.Item as SchedulingEntry;
            comboCompany.SelectedItem = currentSchedulingEntry.Schedule.company;
            comboCredential.SelectedItem = currentSchedulingEntry.Schedule.userID;
            comboRecur.SelectedItem = currentSchedulingEntry.Schedule.recurType;
            // The recurrence set on the previous line has already rebuilt comboDay, so recurValue
            // is matched against weekday names or day numbers to suit that recurrence.
            comboDay.SelectedItem = currentSchedulingEntry.Schedule.recurValue;
            comboTime.SelectedItem = currentSchedulingEntry.Schedule.runTime;

            // We show profile once login passes
            comboProfile.IsVisible = false;
            labelProfile.IsVisible = false;

            // The switches receive the stored values even while hidden, and Save_Clicked reads
            // them whether visible or not.
            switchICW.IsToggled = currentSchedulingEntry.Schedule.gatherICW;
            switchChromo.IsToggled = currentSchedulingEntry.Schedule.gatherChromo;
            switchTree.IsToggled = currentSchedulingEntry.Schedule.gatherTree;

            // Every gather option is hidden first. The switch below then reveals only the pairs
            // that apply to the selected company; a company with no case leaves all of them
            // hidden.
            labelICW.IsVisible = false;
            labelChromo.IsVisible = false;
            labelTree.IsVisible = false;
            switchICW.IsVisible = false;
            switchChromo.IsVisible = false;
            switchTree.IsVisible = false;

            txtMin.Text =currentSchedulingEntry.Schedule.minCM.ToString();
            txtMax.Text = currentSchedulingEntry.Schedule.maxCM.ToString();

            switch (comboCompany.SelectedItem)
            {
                case "Ancestry":
                    labelICW.IsVisible = true;
                    labelTree.IsVisible = true;

                    switchICW.IsVisible = true;
                    switchTree.IsVisible = true;
                    break;
                case "23andMe":
                    labelICW.IsVisible = true;
                    labelChromo.IsVisible = true;
                    
                    switchICW.IsVisible = true;
                    switchChromo.IsVisible = true;
                    break;
                case "FTDNA":
                    labelICW.IsVisible = true;
                    labelChromo.IsVisible = true;
                    labelTree.IsVisible = true;

                    switchICW.IsVisible = true;
                    switchChromo.IsVisible = true;
                    switchTree.IsVisible = true;
                    break;
                case "My Heritage":
                    labelICW.IsVisible = true;
                    labelChromo.IsVisible = true;
                    labelTree.IsVisible = true;

                    switchICW.IsVisible = true;
                    switchChromo.IsVisible = true;
                    switchTree.IsVisible = true;
                    break;
                case "Gedmatch":
                    labelICW.IsVisible = true;
                    labelChromo.IsVisible = true;

                    switchICW.IsVisible = true;
                    switchChromo.IsVisible = true;
                    break;
            }

            // Also called directly, because reselecting the same company and credential as before
            // raises no change events that would otherwise refresh the profiles.
            AttemptLogin();

            gridOptions.IsVisible = true;
        }

        #region Context Menu
        public async void New_Clicked(object sender, EventArgs args)
        {
            // SelectedIndex 0 picks the first company and the first recurrence, which cascades
            // into loading that company's credentials and hiding the day picker. The other fields
            // keep whatever the previous entry left in them.
            currentSchedulingEntry = new SchedulingEntry();
            comboCompany.SelectedIndex = 0 ;
            comboRecur.SelectedIndex = 0;
            comboProfile.IsVisible = false;
            labelProfile.IsVisible = false;
            gridOptions.IsVisible = true;
        }
        /// <summary>
        /// Hides the editor without saving; only recurType is copied into the in-memory schedule,
        /// and nothing is written to the database.
        /// </summary>
        public async void Close_Clicked(object sender, EventArgs args)
        {
            currentSchedulingEntry.Schedule.recurType = comboRecur.SelectedItem.ToString();
            gridOptions.IsVisible = false;
        }

        /// <summary>
        /// Opens the credential editor for the chosen company as a modal page and reloads the
        /// username list when that page disappears, so added or changed credentials show up. Does
        /// nothing when no company is selected.
        /// </summary>
        public async void Credentials_Clicked(object sender, EventArgs args)
        {
            var companyIndex = comboCompany.SelectedIndex;
            if (companyIndex != -1)
            {
                CredentialPage page = new CredentialPage(comboCompany.SelectedItem.ToString());
                page.Disappearing += (sender2, e2) =>
                {
                    LoadCredentialList();
                };
                await Navigation.PushModalAsync(page);
            }
        }

        public async void Login_Clicked(object sender, EventArgs args)
        {
           AttemptLogin();
        }

        /// <summary>
        /// Hides and empties the profile picker, then tries to sign in. index stays -1 unless a
        /// profile's guid equals the schedule's kitIdentifier, so a failed login or an unmatched
        /// kit leaves no profile selected. The early returns skip the final assignment entirely.
        /// </summary>
        private void AttemptLogin()
        {
            bool loginResult = false;
            int index = -1;
            comboProfile.IsVisible = false;
            comboProfile.ItemsSource = null;
            labelProfile.IsVisible = false;
            try
            {
                if (comboCompany.SelectedItem == null)
                {
                    return;
                }

                if (comboCredential.SelectedItem == null)
                {
                    return;
                }

                // First throws when no stored credential matches the company and username; the
                // outer catch swallows it and leaves the profile picker hidden.
                DNA_Credential c = AppSettings.Credentials.Where(x => x.Company == (string)comboCompany.SelectedItem && x.Username == (string)comboCredential.SelectedItem).ToList().First();

                // Only two companies have a login branch; for any other company loginResult stays
                // false and the profile picker stays hidden.
                switch (comboCompany.SelectedItem)
                {
                    case "Ancestry":
                        DNAParse.GatherAncestry gaAncestry = new DNAParse.GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
                        loginResult = gaAncestry.Login(c.Username, c.Password, null);
                        if (loginResult == true)
                        {
                            comboProfile.IsVisible = true;
                            labelProfile.IsVisible = true;
                            try
                            {
                                gaAncestry.GatherProfiles();
                                // Sorting by name keeps profileList and the picker in the same
                                // order. Example: profiles B (guid g1) and A (guid g2) sort to A,
                                // B, so a kitIdentifier of g1 yields index 1.
                                profileList = gaAncestry.pil.OrderBy(x => x.name).ToList();

                                List<string> profileNames = new List<string>();
                                int position = 0;
                                foreach (var item in profileList)
                                {
                                    profileNames.Add(item.name);
                                    // If several profiles share the guid, the last one matched
                                    // wins.
                                    if (item.guid == currentSchedulingEntry.Schedule.kitIdentifier) index = position;
                                    position++;
                                }
                                comboProfile.ItemsSource = profileNames;
                            }
                            catch
                            {

                            }
                        }

                        break;
                    case "23andMe":
                        DNAParse.MeAnd23Loader mal = new DNAParse.MeAnd23Loader(c.Username, c.Password, AppSettings.DBFolder, AppSettings.DBName);
                        loginResult = mal.Login(c.Username, c.Password, true);
                        if (loginResult)
                        {
                            comboProfile.IsVisible = true;
                            labelProfile.IsVisible = true;
                            try
                            {
                                profileList = mal.pil;
                                // Sorted in place with the same name ordering as the other branch,
                                // so the index lookup in Save_Clicked lines up.
                                profileList.Sort((x, y) => x.name.CompareTo(y.name));

                                List<string> profileNames = new List<string>();
                                int position = 0;
                                foreach (var item in profileList)
                                {
                                    profileNames.Add(item.name);
                                    if (item.guid == currentSchedulingEntry.Schedule.kitIdentifier) index = position;
                                    position++;
                                }
                                comboProfile.ItemsSource = profileNames;
                            }
                            catch
                            {

                            }
                        }
                        break;
                }
            }
            catch
            {

            }
            // An index of -1 clears any profile selection.
            comboProfile.SelectedIndex = index;
        }

        /// <summary>
        /// Copies the editor into the schedule. An unselected company, recurrence, day or time
        /// stores null, but an unselected credential leaves the previous userID in place.
        /// </summary>
        public async void Save_Clicked(object sender, EventArgs args)
        {
            if(comboCompany.SelectedItem != null) currentSchedulingEntry.Schedule.company = comboCompany.SelectedItem.ToString(); else currentSchedulingEntry.Schedule.company = null;
            if(comboRecur.SelectedItem != null)  currentSchedulingEntry.Schedule.recurType = comboRecur.SelectedItem.ToString(); else currentSchedulingEntry.Schedule.recurType = null;
            if(comboDay.SelectedItem != null)  currentSchedulingEntry.Schedule.recurValue = comboDay.SelectedItem.ToString(); else currentSchedulingEntry.Schedule.recurValue = null;
            if(comboTime.SelectedItem != null)  currentSchedulingEntry.Schedule.runTime = comboTime.SelectedItem.ToString(); else currentSchedulingEntry.Schedule.runTime = null;
            if(comboCredential.SelectedItem != null)  currentSchedulingEntry.Schedule.userID = comboCredential.SelectedItem.ToString();
            try
            {
                // A SelectedIndex of -1, or a null profileList, throws here; the catch then clears
                // both kit fields, so the schedule is saved with no kit.
                ProfileItem pi = profileList[comboProfile.SelectedIndex];
                currentSchedulingEntry.Schedule.kitIdentifier = pi.guid;
                currentSchedulingEntry.Schedule.kitDescription = pi.name;
            }
            catch
            {
                currentSchedulingEntry.Schedule.kitIdentifier = null;
                currentSchedulingEntry.Schedule.kitDescription = null;
            }

            currentSchedulingEntry.Schedule.gatherICW = switchICW.IsToggled;
            currentSchedulingEntry.Schedule.gatherChromo = switchChromo.IsToggled;
            currentSchedulingEntry.Schedule.gatherTree = switchTree.IsToggled;

            // These defaults survive when the text is not an integer. For example, txtMin "abc"
            // and txtMax "3500" store 0 and 3500.
            currentSchedulingEntry.Schedule.minCM = 0;
            currentSchedulingEntry.Schedule.maxCM = 4000;
            try
            {
                currentSchedulingEntry.Schedule.minCM = int.Parse(txtMin.Text);
            } catch
            {

            }
            try
            {
                currentSchedulingEntry.Schedule.maxCM = int.Parse(txtMax.Text);
            }
            catch
            {

            }
            // Persists through a fresh DBManager, then LoadGrid re-reads every schedule so the
            // list shows the saved values.
            DBManager dbM = new DBManager();
            string dbName = AppSettings.DBName;
            string saveFolder = AppSettings.DBFolder;
            dbM.ExportDir = saveFolder;
            dbM.initDB(dbName, false);
            dbM.UpdateSchedule(currentSchedulingEntry.Schedule);
            gridOptions.IsVisible = false;
            LoadGrid();
        }
        #endregion

        private async void comboCredential_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Choosing a credential signs in at once, so the profile picker fills without pressing
            // Login.
            AttemptLogin();
        }
        private async void comboCompany_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A company change refreshes the usernames; clearing the items also drops any
            // credential selection.
            LoadCredentialList();
        }

        private void LoadCredentialList()
        {
            // Items are cleared before the null check, so having no company leaves an empty
            // credential list.
            comboCredential.Items.Clear();
            try
            {
                if ((string)comboCompany.SelectedItem == null) { return; }
                var creds = AppSettings.Credentials.Where(x => x.Company == (string)comboCompany.SelectedItem);
                foreach (var item in creds)
                {
                    comboCredential.Items.Add(item.Username);
                }
            }
            catch
            {

            }
        }

       async void comboRecur_SelectedIndexChanged(System.Object sender, System.EventArgs e)
        {
            // The day picker is reset and hidden first, and only Monthly or Weekly reveal it
            // again. Daily or no selection leaves it empty, so Save_Clicked stores a null
            // recurValue.
            comboDay.IsVisible = false;
            labelDay.IsVisible = false;
            comboDay.Items.Clear();
            
            if(comboRecur.SelectedItem != null)
            switch((string)comboRecur.SelectedItem)
            {
                case "Monthly":
                    comboDay.Items.Clear();
                    // Adds "1" through "31" whatever the month's length.
                    for( int i=1; i <32;i++)
                    {
                        comboDay.Items.Add(i.ToString());
                    }
                    comboDay.IsVisible = true;
                    labelDay.IsVisible = true;
                    break;
                case "Weekly":
                    // Weekdays are listed starting on Sunday, and these names are what recurValue
                    // holds for weekly schedules.
                    comboDay.Items.Add("Sunday");
                    comboDay.Items.Add("Monday");
                    comboDay.Items.Add("Tuesday");
                    comboDay.Items.Add("Wednesday");
                    comboDay.Items.Add("Thursday");
                    comboDay.Items.Add("Friday");
                    comboDay.Items.Add("Saturday");
                    comboDay.IsVisible = true;
                    labelDay.IsVisible = true;
                    break;
            }
        }
    }
}
