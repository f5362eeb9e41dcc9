/*
 * Drives a page that signs in to an Ancestry account, lists the account's profiles, shows per-kit
 * stats and runs long jobs on the shared GatherAncestry object dc. dc is created by either login
 * path: credentials with an optional MFA second step, or cookies taken from a web login page.
 * PerformGather then copies dc.pil into profileList and the profile picker. The match, report,
 * sync and reset handlers all index profileList with comboProfile.SelectedIndex, so they need a
 * finished login first; Buttons_Off and Buttons_On gate them. Each long job runs on a worker
 * thread, reports progress through Progress<ProgressClass> and leaves its cancel action in
 * _cancelWork.
 */
using DatabaseCore;
using RalvoVo.CustomRenderer;
using RalvoVo.Utilities;
using DNAParse;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AncestryGather : ContentPage
    {
        /// <summary>
        /// Rows for the stats list. GatherStats clears and refills this one collection on the UI
        /// thread and hands it to lstStats.ItemsSource, so it is never replaced, only refilled.
        /// </summary>
        public ObservableCollection<KitStat> ks { get; set; }
        /// <summary>
        /// Null until a login path creates it; the profile picker handler checks for null so
        /// selections before login do nothing. Login keeps the existing instance while an MFA code
        /// is pending.
        /// </summary>
        protected GatherAncestry dc;
        /// <summary>
        /// dc.pil sorted by name, in the same order as the profile picker's items, so a picker
        /// index is also an index here.
        /// </summary>
        public List<ProfileItem> profileList;
        /// <summary>
        /// Cancels the most recently started job's token source; each job overwrites it, and a
        /// successful match or report run sets it back to null.
        /// </summary>
        private Action _cancelWork;

        public string username;
        public string password;
        private bool _hidden;
        private EventHandler h;
        string filter = string.Empty;

        /// <summary>
        /// Picker index to restore when the credential list is rebuilt. Index 0 is "Manual Entry",
        /// so the start value 1 picks the first saved credential when there is one.
        /// </summary>
        public int CredSelected = 1;
        /// <summary>
        /// Set when a failed login's message mentions MFA. The next Login then sends the typed code
        /// with the same dc instead of building a new one.
        /// </summary>
        bool needmfa = false;

        public AncestryGather()
        {
            InitializeComponent();
            BindingContext = this;
            // Actions stay disabled until a login fills dc and profileList.
            Buttons_Off();
            UserName.Text = AppSettings.AUsername;
            Password.Text = AppSettings.APassword;
            SwitchRemember.IsToggled = AppSettings.ARememberMe;
            labelRemaining.IsVisible = false;
            labelStatus.IsVisible = true;
            gridStatus.IsVisible = true;
            #region remove debug file
            // Starts each page session with an empty debug log, which GatherStats appends to. Any
            // exception from the delete is ignored so the page still opens.
            try
            {
                File.Delete(Path.Combine(AppSettings.DBFolder, "AncestryDebug.txt"));
            }
            catch { }
            #endregion

            // Assigned after the binding context is set, so GatherStats gives it to lstStats
            // directly rather than relying on a binding.
            ks = new ObservableCollection<KitStat>();
            LoadCredentialList();


        }

        private void viewAncestryLoginCompleted(object sender, WebNavigatedEventArgs args)
        {
            var wvsl = new List<Uri>();
            wvsl.Add(new Uri("https://www.ancestry.com"));

            foreach (var url in wvsl)
            {
            }
        }
        /// <summary>
        /// Opens the credential editor modally and rebuilds the picker when it closes, so added or
        /// removed credentials appear. The rebuild keeps CredSelected if that index still exists.
        /// </summary>
        public async void Credentials_Clicked(object sender, System.EventArgs args)
        {
            var credentialPage = new CredentialPage("Ancestry");

            credentialPage.Disappearing += (sender2, e2) =>
            {
                LoadCredentialList();
            };
            await Navigation.PushModalAsync(credentialPage);



        }
        /// <summary>
        /// Rebuilds the picker as "Manual Entry" followed by the saved Ancestry usernames in
        /// alphabetical order, then restores CredSelected. Example: CredSelected 3 with two saved
        /// credentials gives a Count of 3, which is not greater than 3, so index 0 is chosen.
        /// </summary>
        void LoadCredentialList()
        {
            comboCredential.Items.Clear();
            comboCredential.Items.Add("Manual Entry");
            foreach (var i in AppSettings.Credentials.Where(x => x.Company == "Ancestry").OrderBy(x => x.Username))
            {
                comboCredential.Items.Add(i.Username);
            }
            try
            {
                if (comboCredential.Items.Count > CredSelected)
                    comboCredential.SelectedIndex = CredSelected;
                else
                    comboCredential.SelectedIndex = 0;
            }
            catch
            {
                // Falls back to "Manual Entry" if setting the index throws.
                comboCredential.SelectedIndex = 0;
            }

        }
        /// <summary>
        /// Fills the username and password fields from the chosen credential. A null selection
        /// happens while the items are cleared; it selects index 0 if any item exists and returns,
        /// and that selection re-enters this handler with a real item.
        /// </summary>
        private async void comboCredential_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboCredential.SelectedItem == null)
            {
                if (comboCredential.Items != null)
                    if (comboCredential.Items.Count >= 1)
                    {
                        comboCredential.SelectedIndex = 0;
                    }
                return;
            }
            // Remembered so a later LoadCredentialList reselects the same position.
            CredSelected = comboCredential.SelectedIndex;
            if (comboCredential.SelectedItem.ToString() == "Manual Entry")
            {
                // Manual entry starts with empty fields instead of keeping the previous account's
                // values.
                UserName.Text = "";
                Password.Text = "";
            }
            else
            {
                // Matches the username exactly, case included. If no credential matches, the
                // fields keep their current text.
                DNA_Credential cred = AppSettings.Credentials.Where(x => x.Company == "Ancestry" && x.Username == comboCredential.SelectedItem.ToString()).FirstOrDefault();
                if (cred != null)
                {
                    UserName.Text = cred.Username;
                    Password.Text = cred.Password;
                }
                cred = null;
            }
            return;
        }
        private async void OnAppearing(object sender, EventArgs args)
        {
            base.OnAppearing();
        }

        /// <summary>
        /// Loads stats for the chosen profile. The guard skips calls before login and any index
        /// outside profileList. textGMP gets the kit guid, which GatherStats also reads to tell
        /// whether its result is still wanted. ks is cleared first so rows of the previous kit
        /// vanish at once.
        /// </summary>
        private async void comboProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (dc != null && comboProfile.SelectedIndex >= 0 && !(comboProfile.SelectedIndex >= profileList.Count))
            {
                ProfileItem pi = profileList[comboProfile.SelectedIndex];
                // The dc.pil entry with the selected profile's guid; its guid is the one shown and
                // queried.
                var piv = dc.pil.Find(obj => obj.guid == pi.guid);
                textGMP.Text = piv.guid;
                ks.Clear();


                // The UI waits at most 2 seconds for the stats. After a timeout the task keeps
                // running and fills ks later, if its kit is still the selected one.
                int timeout = 2000;  //2 seconds

                // dc.GatherStats runs on the thread pool so the UI thread is free while it works.
                Task t = Task.Run(() => GatherStats(piv.guid));

                // a little tricky because t.Wait() will have deadlock issues (eventually runs out of threads
                if (t == await Task.WhenAny(t, Task.Delay(timeout)))
                {
                    //all good
                }
                else
                {
                    //timeout
                }

            }
        }

        /// <summary>
        /// Runs inside Task.Run. It calls dc.GatherStats synchronously on the worker and posts the
        /// result to the UI thread. Any exception is appended to AncestryDebug.txt, which the
        /// constructor deletes, instead of reaching the caller.
        /// </summary>
        private async Task GatherStats(string guid)
        {
            try
            {

                var ksl = dc.GatherStats(guid);
                //this is the secret sauce to getting the grid to load without displaying left over rows
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The rows go in on the UI thread, and only while this kit is still the selected
                    // one: a late task of an earlier selection adds nothing.
                    if (textGMP.Text != guid) return;
                    // Cleared again on the UI thread right before adding, so the list holds only
                    // this result's rows even if rows were added after the selection handler's
                    // clear.
                    ks.Clear();
                    foreach (KitStat ksi in ksl)
                    {
                        ks.Add(ksi);
                    }
                    lstStats.ItemsSource = ks;
                });
            }
            catch (Exception ex)
            {
                // The true argument appends, so several errors in one session pile up in the file.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryDebug.txt"), true))
                {
                    sw.Write("error in stats" + ex.Message);
                }

            }
        }
        /// <summary>
        /// Keeps the entries it is attached to numeric. Empty text becomes "0", and text that does
        /// not parse reverts to the old value; for example typing "12a" after "12" restores "12".
        /// Setting Text raises this handler again with a value that passes.
        /// </summary>
        private async void cMChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.NewTextValue))
            {

                ((Entry)sender).Text = "0";
                return;
            }
            double number;
            if (!Double.TryParse(e.NewTextValue, out number))
                ((Entry)sender).Text = e.OldTextValue;
        }

        private async void Logon_Clicked(object sender, EventArgs args)
        {
            // Login is async void and is not awaited, so this handler returns as soon as Login
            // reaches its first await.
            Login();
        }
        /// <summary>
        /// Web login path: the shared AncestryLogin page is shown modally, and when it disappears
        /// handler h reads its cookie container. Cookies present means a session exists, so dc gets
        /// them and the profiles are loaded; none means the login failed and actions stay off. Any
        /// exception ends the handler with no message.
        /// </summary>
        public async void WebLogon_Clicked(object sender, EventArgs args)
        {
            try
            {
                Device.BeginInvokeOnMainThread(() => (labelStatus).Text = "Starting to Login.  Please be patient");
                bool valid = false;
                this.username = UserName.Text.Trim();
                this.password = Password.Text.Trim();

                bool isValid = false;
                dc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
                // Kept in a field so the lambda can unsubscribe itself.
                h = (sender2, e2) =>
                {
                    var x = (sender2 as AncestryLogin).CookieResult;
                    System.Net.CookieContainer cc = (sender2 as AncestryLogin).CookieContainerR;

                    if (cc.Count > 0)
                    {

                        // dc takes the browser session's cookies before any profile request is
                        // made.
                        dc.SetCookies(cc);
                        dc.GatherProfiles();
                        PerformGather();
                    }
                    else
                    {
                        gridStatus.IsVisible = true;
                        Device.BeginInvokeOnMainThread(() => labelStatus.Text = "Invalid Ancestry login");
                        labelStatus.TextColor = CommonFields.RedColor;
                        Buttons_Off();
                    }

                    // Removed after one run so a later visit to the shared login page does not
                    // fire this page's handler again.
                    AppSettings.ancestryLoginPage.Disappearing -= h;
                };
                AppSettings.ancestryLoginPage.Disappearing += h;
                await Navigation.PushModalAsync(AppSettings.ancestryLoginPage);
                // Blocks the UI thread for one second after the modal push, before the view is
                // reset.
                Thread.Sleep(1000);

                AppSettings.ancestryLoginPage.ResetView();

            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Credential login. The fields are checked first. dc.Login and dc.GatherProfiles then run
        /// on worker threads. A failure whose message mentions MFA shows the code entry and keeps
        /// dc for the retry; other failures only show the message. On success the credential may be
        /// saved before PerformGather fills the profile picker. If GatherProfiles returns false,
        /// nothing further happens and the status keeps its last text. Exceptions, including a null
        /// entry text hitting Trim, are swallowed.
        /// </summary>
        public async void Login()
        {
            try
            {
                bool valid = false;
                this.username = UserName.Text.Trim();
                this.password = Password.Text.Trim();
                bool isValid = false;

                isValid = CommonUtility.IsUserAndPasswordValid(username, password);

                //this is done as we need the user name and password first.
                if (!isValid)
                {
                    gridStatus.IsVisible = true;
                    // Set directly because this point is still on the UI thread, before any await.
                    labelStatus.Text = "Please enter username and password";
                    return;
                }
                Device.BeginInvokeOnMainThread(() => (labelStatus).Text = "Starting to Login.  Please be patient");
                string mfa = null;
                // On the MFA retry, the existing dc carries the pending login, so only the code is
                // added.
                if (needmfa)
                { mfa = mfaInfo.Text.Trim(); }
                else
                {
                    dc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);

                }
                valid = await Task.Run(() => dc.Login(username, password, mfa));
                if (!valid)
                {
                    // ToLower makes the "mfa" test ignore case in the error text.
                    if (dc.ErrorMsg.ToLower().Contains("mfa"))
                    {
                        needmfa = true;
                        mfaInfo.IsVisible = true;
                        mfaLabel.IsVisible = true;
                        mfaInfo.Text = "";
                        Device.BeginInvokeOnMainThread(() => labelStatus.Text = dc.ErrorMsg);

                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() => labelStatus.Text = dc.ErrorMsg);
                    }
                }
                else
                {

                    if (await Task.Run(() => dc.GatherProfiles()))
                    {
                        Device.BeginInvokeOnMainThread(() => labelStatus.Text = "Logged into Ancestry");
                        AppSettings.ARememberMe = SwitchRemember.IsToggled;
                        if (SwitchRemember.IsToggled)
                        {
                            // Compares usernames ignoring case, so "Ann" and "ann" update one
                            // saved entry instead of adding a second.
                            DNA_Credential cred = AppSettings.Credentials.Where(x => x.Company == "Ancestry" && x.Username.ToLower() == username.ToLower()).FirstOrDefault();
                            if (cred == null)
                                AppSettings.Credentials.Add(new DNA_Credential() { Company = "Ancestry", Username = username, Password = password });
                            else
                                cred.Password = password;
                            AppSettings.SaveSettings();
                            // The rebuilt picker reselects CredSelected by position, not the
                            // username just saved.
                            LoadCredentialList();
                        }
                        PerformGather();
                    }



                }

            }
            catch (Exception ex)
            {

            }

        }
        /// <summary>
        /// Must run on the UI thread because it sets picker and label properties directly. It
        /// orders dc.pil by name into profileList, shows the names, selects the first profile and
        /// enables the actions. An exception inside shows a retry message; the outer catch only
        /// sees exceptions thrown by that inner catch block.
        /// </summary>
        public void PerformGather()
        {
            try
            {
                try
                {

                    profileList = dc.pil.OrderBy(x => x.name).ToList();
                    List<string> names = new List<string>();
                    foreach (var i in profileList)
                    {
                        names.Add(i.name);

                    }
                    comboProfile.ItemsSource = names;
                    // Selecting the first name lets the profile picker's change handler load that
                    // kit's stats.
                    comboProfile.SelectedIndex = 0;
                    gridStatus.IsVisible = true;
                    Device.BeginInvokeOnMainThread(() => labelStatus.Text = "You are logged into Ancestry");
                    labelStatus.TextColor = CommonFields.GreenColor;
                    Buttons_On();
                }
                catch (Exception ex)
                {
                    gridStatus.IsVisible = true;
                    Device.BeginInvokeOnMainThread(() => labelStatus.Text = "Problem Accessing Ancestry.  Please retry later.");
                    labelStatus.TextColor = CommonFields.RedColor;
                }

            }
            catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.TextColor = CommonFields.RedColor;
                labelStatus.Text = ex.Message;
            }
        }
        /// <summary>
        /// Turns off the actions that need a finished login or an idle page, and turns on Cancel.
        /// It also shows a green progress bar for running jobs.
        /// </summary>
        void Buttons_Off()
        {
            buttonGatherMatches.IsEnabled = false;
            buttonRunReport.IsEnabled = false;
            buttonCancel.IsEnabled = true;
            gridStatus.IsVisible = true;
            DNAProgressBar.IsVisible = true;
            DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(CommonFields.Green);
            buttonResetICW.IsEnabled = false;
            buttonResetEthnicity.IsEnabled = false;
            buttonResetTree.IsEnabled = false;
            buttonSyncToGF.IsEnabled = false;
        }
        /// <summary>
        /// Reverse of Buttons_Off for an idle, logged-in page. Sync is enabled only when a GF token
        /// is stored in settings.
        /// </summary>
        void Buttons_On()
        {
            gridStatus.IsVisible = true;
            DNAProgressBar.IsVisible = false;
            buttonGatherMatches.IsEnabled = true;
            buttonRunReport.IsEnabled = true;
            labelRemaining.IsVisible = false;
            buttonCancel.IsEnabled = false;
            buttonResetICW.IsEnabled = true;
            buttonResetEthnicity.IsEnabled = true;
            buttonResetTree.IsEnabled = true;
            if (!string.IsNullOrEmpty(AppSettings.Token))
                buttonSyncToGF.IsEnabled = true;

        }
        /// <summary>
        /// Gathers matches for the selected profile, then builds its reports. The Progress object
        /// is created on the UI thread, so its callback runs there and can set controls directly.
        /// Switches and the cM range are copied into dc before the worker starts. A cancel ends
        /// quietly inside DoMatchWork, so it still counts as a completed gather and the report run
        /// follows. Errors show for 15 seconds and then re-enable the buttons.
        /// </summary>
        private async void Matches_Clicked(object sender, EventArgs args)
        {
            float mincM = 0;
            float maxcM = 0;
            DateTime starttime = DateTime.UtcNow;
            DateTime lastTimeOne = DateTime.UtcNow;
            DateTime lastTimeTen = DateTime.UtcNow;
            int prevOne = 1;
            int prevTen = 10;
            TimeSpan timespentOne=TimeSpan.FromSeconds(0);
            TimeSpan timespentTen = TimeSpan.FromSeconds(0);
            Buttons_Off();
            try
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = "Starting to gather Ancestry Information";


                //create a cancel button and setup the call backs
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => cancellationTokenSource.Cancel();

                //This is the secret sauce to updating the window (and variables) while a task is running
                var progressReport = new Progress<ProgressClass>(i =>
                {
                        float percentage = i.percent;

                        labelStatus.Text = i.message + " " + percentage.ToString("N1") + "% Complete " + i.cnt.ToString() + " of " +
                            i.tot.ToString();
                        DNAProgressBar.Progress = Convert.ToDouble(percentage / 100);
                        Buttons_Off();
                        try
                        {
                            TimeSpan ts = DateTime.UtcNow - starttime;
                            // Linear estimate from elapsed time. Example: 50 s elapsed at 25%
                            // gives 50 / 25 × 75 = 150 s. At 0% the division yields infinity and
                            // TimeSpan.FromSeconds throws, which the empty catch absorbs, so the
                            // label keeps the raw seconds text.
                            double tr = (ts.TotalSeconds / (percentage)) * (100 - percentage);
                            //there seems to be a whole in the system.  some functions run 1 second per %, while others 10 seconds per count
                            //one second will be up to 10 increments, ten second will be 10 increments.  So we want to average the two.  get a sense of how ti is running

                            //section1
                            if (percentage > 1)
                            {
                                // When the whole percent rises, the time since the previous rise
                                // becomes the one-percent step time. The estimate is then averaged
                                // with step × 100. Example: a 2 s step and 150 s give (150 + 200)
                                // / 2 = 175 s.
                                if ((int)percentage > prevOne)
                                {
                                    timespentOne = DateTime.UtcNow - lastTimeOne;
                                    lastTimeOne = DateTime.UtcNow;
                                }
                                tr += timespentOne.TotalSeconds * 1 * 100;
                                tr /= 2;
                                prevOne = (int)percentage;
                            }

                            //section 2
                            if (percentage > 10)
                            {
                                // Same blending above 10%, using the time of a ten-point step
                                // scaled by 10 and halving the sum again.
                                if ((int)percentage >= prevTen + 10)
                                {
                                    timespentTen = DateTime.UtcNow - lastTimeTen;
                                    lastTimeTen = DateTime.UtcNow;
                                }
                                tr += timespentTen.TotalSeconds * 10;
                                tr /= 2;
                                prevTen = (int)percentage;

                            }


                            this.labelRemaining.Text = "Time remaining is " + tr.ToString() + " seconds";
                            labelRemaining.IsVisible = true;
                            TimeSpan l_ts = TimeSpan.FromSeconds(tr);
                            // Formats with days only when needed. Example: 90000 s prints as
                            // 1.01:00:00, while 3700 s prints as 1:01:40.
                            if (l_ts.Days > 0)
                                this.labelRemaining.Text = "Time remaining is " + (l_ts).ToString(@"d\.hh\:mm\:ss");
                            else
                                this.labelRemaining.Text = "Time remaining is " + (l_ts).ToString(@"h\:mm\:ss");
                        }
                        catch { }
                });

                //perform the work
                var token = cancellationTokenSource.Token;
                // Throws if no profile is selected (index -1); the outer catch then shows the
                // message.
                ProfileItem pi = profileList[comboProfile.SelectedIndex];
                dc.RunICW = SwitchICW.IsToggled;
                dc.RunTree = SwitchTree.IsToggled;
                dc.RunEthnicity = SwitchEthnicity.IsToggled;
                // A failed parse leaves 0. A max of 0 becomes 99999, which is no practical upper
                // limit. Reversed bounds are swapped, so min 400 and max 20 become the range 20 to
                // 400.
                float.TryParse(txtMin.Text, out mincM);
                dc.mincM = mincM;
                float.TryParse(txtMax.Text, out maxcM);
                if (maxcM == 0) maxcM = 99999;
                dc.maxcM = maxcM;
                if (dc.mincM > dc.maxcM) {
                    var tmp = dc.mincM;
                    dc.mincM=dc.maxcM;
                    dc.maxcM=tmp;
                }
                try
                {
                    // Passing the token makes Task.Run throw at once if it is already cancelled
                    // before the worker starts.
                    await Task.Run(() => DoMatchWork(pi.guid, token, progressReport), token);
                }
                catch (Exception ex)
                {
                    gridStatus.IsVisible = true;
                    labelStatus.Text = ex.Message;
                    labelStatus.TextColor = CommonFields.RedColor;
                    // Keeps the error readable for 15 seconds before the buttons return and the
                    // method ends without the report run.
                    await Task.Delay(15000);
                    Buttons_On();
                    return;
                }
                this.labelRemaining.IsVisible = false;
            }
            catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = ex.Message;
                labelStatus.TextColor = CommonFields.RedColor;
                await Task.Delay(15000);
                Buttons_On();
                return;
               
            }
            // Reached only when the gather did not fail, so an error stays on the page.
            _cancelWork = null;
            gridStatus.IsVisible = true;
            labelStatus.Text = "Gathering Ancestry Data Completed";
            DNAProgressBar.IsVisible = false;
            Buttons_On();
            // Reports are built straight after every gather, using the same switches and cM
            // range, once the gather has ended.
            Report_Clicked(sender, args);

        }
        /// <summary>
        /// Sends the selected kit's matches, and ICW when its switch is on, to GF after the user
        /// confirms. A max of 0 becomes 99999, and both limits travel as arguments to SyncToGF. A
        /// cancel or any other failure shows its message, because DoGFSyncWork does not catch
        /// cancellation. The buttons come back either way, with the last progress text left in
        /// place on success.
        /// </summary>
        private async void GFSync_Clicked(object sender, EventArgs args)
        {
            bool shouldGather = await DisplayAlert("Sync to GF", "Sync Matches" + (SwitchICW.IsToggled ? "/ICW " : "") + " for this kit?", "Yes", "No");
            if (!shouldGather)
                return;
            Buttons_Off();
            // Read before the worker starts, so changing the picker during the sync does not
            // change the kit.
            ProfileItem pi = profileList[comboProfile.SelectedIndex];
            var progressReportGF = new Progress<ProgressClass>(i =>
            {

                float percentage = i.percent;

                //usually do not update UI controls directly from a task, BeginInvokeOnMainThread is the way to go
                //but we need pi.guid too.  So this will keep  the user from changing the profile while running the task.
                gridStatus.IsVisible = true;
                labelStatus.Text = "Syncing to GF" + i.message + "- " + percentage.ToString("0") + "% Complete " + i.cnt.ToString() + " of " +
                    i.tot.ToString();
                DNAProgressBar.Progress = Convert.ToDouble(percentage / 100);

            });

            //create a cancel button and setup the call backs
            _cancelWork = null;
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            _cancelWork = () => cancellationTokenSource.Cancel();
            var token = cancellationTokenSource.Token;
            float mincM = 0;
            float maxcM = 0;
            float.TryParse(txtMin.Text, out mincM);
            dc.mincM = mincM;
            float.TryParse(txtMax.Text, out maxcM);
            if (maxcM == 0) maxcM = 99999;
            try
            {
                await Task.Run(() => DoGFSyncWork(pi.guid, AppSettings.Token, token, progressReportGF, mincM, maxcM, SwitchICW.IsToggled), token);
            }
            catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = ex.Message;
                labelStatus.TextColor = CommonFields.RedColor;
            }
            Buttons_On();

        }
        /// <summary>
        /// Builds reports for the selected kit using the same switch and cM handling as the gather.
        /// It can be called after a gather, from the Report button, or from ReportCommand with null
        /// arguments. A cancel is swallowed in DoReportWork and ends as "Completed". Other errors
        /// show for 15 seconds before the buttons return.
        /// </summary>
        private async void Report_Clicked(object sender, EventArgs args)
        {
            float mincM = 0;
            float maxcM = 0;
            try
            {
                gridStatus.IsVisible = true;
                Buttons_Off();
                gridStatus.IsVisible = true;
                DNAProgressBar.IsVisible = true;
                DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(CommonFields.Green);
                _cancelWork = null;
                //create a cancel button and setup the call backs
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => cancellationTokenSource.Cancel();

                //perform the work
                var token = cancellationTokenSource.Token;

                ProfileItem pi = profileList[comboProfile.SelectedIndex];
                dc.RunICW = SwitchICW.IsToggled;
                dc.RunTree = SwitchTree.IsToggled;
                dc.RunEthnicity = SwitchEthnicity.IsToggled;
                float.TryParse(txtMin.Text, out mincM);
                dc.mincM = mincM;
                float.TryParse(txtMax.Text, out maxcM);
                if (maxcM == 0) maxcM = 99999;
                dc.maxcM = maxcM;
                if (dc.mincM > dc.maxcM)
                {
                    var tmp = dc.mincM;
                    dc.mincM = dc.maxcM;
                    dc.maxcM = tmp;
                }
                labelStatus.Text = "Starting to create reports";
                // Blocks the UI thread for 100 ms before the progress handler and worker are set
                // up.
                Thread.Sleep(100);

                var progressReport = new Progress<ProgressClass>(i =>
                {

                    float percentage = i.percent;

                    //usually do not update UI controls directly from a task, BeginInvokeOnMainThread is the way to go
                    //but we need pi.guid too.  So this will keep  the user from changing the profile while running the task.
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Running Report " + i.message + " - " + percentage.ToString() + "% Complete " + i.cnt.ToString() + " of " +
                        i.tot.ToString();
                    DNAProgressBar.Progress = Convert.ToDouble(percentage / 100);

                });

                // Copied before the first await. ReportCommand clears filter as soon as this
                // method yields, and the worker still receives the kit name.
                string reportFilter = filter;
                await Task.Run(() => DoReportWork(pi.guid, token, progressReport, pi.name, mincM, maxcM, reportFilter), token);
            }
            catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = ex.Message;
                labelStatus.TextColor = CommonFields.RedColor;
                await Task.Delay(15000);
                gridStatus.IsVisible = true;

                DNAProgressBar.IsVisible = false;
                Buttons_On();
                return;
            }
            _cancelWork = null;
            gridStatus.IsVisible = true;
            labelStatus.Text = "Creating Ancestry Reports Completed";
            DNAProgressBar.IsVisible = false;
            Buttons_On();
        }
        /// <summary>
        /// Lets a cancel end quietly so Matches_Clicked treats it as completion. Any other
        /// exception propagates to that method's inner catch.
        /// </summary>
        private async Task DoMatchWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            try
            {
                await dc.GatherMatches(guid, token, progressReport);
            }
            catch (OperationCanceledException)
            {
            }

        }
        /// <summary>
        /// Runs the reports synchronously on the worker thread. A cancel is swallowed; other
        /// exceptions reach Report_Clicked's catch.
        /// </summary>
        private void DoReportWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport, string name, float mincM, float maxcM, string filter = null)
        {
            try
            {
                dc.RunReports(guid, token, progressReport, name, mincM, maxcM, filter);
            }
            catch (OperationCanceledException)
            {
            }

        }
        /// <summary>
        /// Has no catch, so a cancel surfaces in GFSync_Clicked as an exception and its message is
        /// shown.
        /// </summary>
        private void DoGFSyncWork(string guid, string gfToken, CancellationToken token, IProgress<ProgressClass> progressReport, float mincM, float maxcM, bool includeICW)
        {
            dc.SyncToGF(guid, gfToken, token, progressReport, mincM, maxcM, includeICW);

        }
        private async void Cancel_Clicked(object sender, EventArgs args)
        {
            // Does nothing when no job has been started, or after the last match or report run
            // finished and cleared the action.
            if (_cancelWork != null)
                _cancelWork();
        }
        /// <summary>
        /// The pressed button's ClassId is passed to dc.Reset as the reset kind, so one handler
        /// serves each reset button. It runs synchronously on the UI thread and needs a selected
        /// profile.
        /// </summary>
        private async void Reset_Clicked(object sender, EventArgs args)
        {
            Button b = (Button)sender;
            ProfileItem pi = profileList[comboProfile.SelectedIndex];
            dc.Reset(pi.guid, b.ClassId);
        }

        /// <summary>
        /// Tap handler that flips the ICW switch, so tapping next to it works like tapping the
        /// switch.
        /// </summary>
        private void TPSwitchICW(object sender, EventArgs e)
        {
            SwitchICW.IsToggled = !SwitchICW.IsToggled;
        }

        /// <summary>
        /// Tap handler that flips the tree switch.
        /// </summary>
        private void TPSwitchTrees(object sender, EventArgs e)
        {
            SwitchTree.IsToggled = !SwitchTree.IsToggled;
        }

        /// <summary>
        /// Tap handler that flips the ethnicity switch.
        /// </summary>
        private void TPSwitchEthnicity(object sender, EventArgs e)
        {
            SwitchEthnicity.IsToggled = !SwitchEthnicity.IsToggled;
        }

        public ICommand GatherCommand
        {
            get
            {
                return new Command<object>((e) =>
                {
                    var ki = e as KitStat;
                });
            }
        }
        /// <summary>
        /// Each get returns a new command. It runs a report limited to the tapped stat row's name
        /// by setting filter, calling Report_Clicked, and clearing filter. This works because
        /// Report_Clicked copies filter before its first await, which is where control comes back
        /// here.
        /// </summary>
        public ICommand ReportCommand
        {
            get
            {
                return new Command<object>((e) =>
                {
                    var ki = e as KitStat;
                    filter = ki.name;
                    Report_Clicked(null, null);
                    filter = string.Empty;
                });
            }
        }



    }


}
