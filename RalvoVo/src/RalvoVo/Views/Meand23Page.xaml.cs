/*
 * Drives a page that logs in through a MeAnd23Loader, lists the account's profiles, and for a
 * chosen profile gathers shares, matches and ICW/FIA data on worker threads before writing CSV
 * files into AppSettings.DBFolder. Logon_Clicked must run first because it creates mel, which
 * every other handler uses. Picking a profile calls ChangeProfile and GatherShares, then fills
 * comboFIA with two fixed entries followed by mel.sil; the match and ICW buttons then run their
 * loader work through Task.Run. Each gathering handler stores a closure over its own
 * CancellationTokenSource in _cancelWork for Cancel_Clicked, and reports progress through
 * Progress<ProgressClass> callbacks that update labelStatus and DNAProgressBar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalvoVo.CustomRenderer;
using RalvoVo.Utilities;
using DNAParse;
using DatabaseCore;

namespace RalvoVo.Views
{
    public partial class Meand23Page : ContentPage
    {
        /// <summary>
        /// Replaced on every logon attempt that passes input validation, even if the login then
        /// fails; null until the first such attempt.
        /// </summary>
        protected MeAnd23Loader mel;
        /// <summary>
        /// Cancels whichever gathering task is running. Each gathering handler replaces it with a
        /// closure over its own token source, and the match and ICW handlers reset it to null when
        /// they finish.
        /// </summary>
        Action _cancelWork;
        /// <summary>
        /// Built from mel.pil with duplicate names made unique, then sorted by name; it is
        /// comboProfile's ItemsSource, so comboProfile.SelectedIndex indexes straight into it.
        /// </summary>
        public List<ProfileItem> profileList { get; set; }
        /// <summary>
        /// comboFIA's items: index 0 and 1 are name-only command entries matched by their text in
        /// ICW_ClickedWith, and mel.sil entries follow from index 2.
        /// </summary>
        public List<ProfileItem> sharedList { get; set; }
        public string Filter { get; set; }
        /// <summary>
        /// The guid handed to GatherFIA and WriteFIA; the ICW handlers assign it before Task.Run
        /// because the DoFIA methods read it on the worker thread.
        /// </summary>
        protected string shareId = String.Empty;
        ProfileItem selectedShare;
        bool bQuicker = false;
        /// <summary>
        /// Copied from the text boxes at each logon click, before validation.
        /// </summary>
        public string username;
        public string password;

        /// <summary>
        /// Restores remembered credentials and the remember switch from AppSettings, and keeps the
        /// gathering controls off until a profile's shares have been gathered.
        /// </summary>
        public Meand23Page()
        {
            InitializeComponent ();

            textUsername.Text = AppSettings.TUsername;
            textPassword.Text = AppSettings.TPassword;
            SwitchRemember.IsToggled = AppSettings.TRememberMe;

            buttonGatherMatches.IsEnabled = false;
            buttonGatherICW.IsEnabled = false;
            comboFIA.IsEnabled = false;
        }

        /// <summary>
        /// Logs in on a worker thread and counts the login as valid only if the loader also holds
        /// at least one profile. On success it saves or clears the remembered credentials, gathers
        /// profiles and fills comboProfile; any exception ends with its message in labelStatus.
        /// </summary>
        async void Logon_Clicked(object sender, EventArgs e)
        {
            bool isValid = false;
            try
            {
                username = textUsername.Text;
                password = textPassword.Text;
                isValid = CommonUtility.IsUserAndPasswordValid(username, password);
                // Invalid input returns before a loader is created, so any earlier mel stays in
                // place.
                if (!isValid)
                {
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Please enter username and password";
                    labelStatus.TextColor = CommonFields.RedColor;
                    return;
                }
                else
                {
                    labelStatus.TextColor = CommonFields.GreenColor;
                }
                String strDir = AppSettings.DBFolder;
                String strDBName = AppSettings.DBName;

                mel = new MeAnd23Loader(textUsername.Text, textPassword.Text, strDir, strDBName);
                gridStatus.IsVisible = true;
                labelStatus.Text = "Attempting to login to 23andMe.  Please be patient while we connect";
                Thread.Sleep(10);
                profileList = new List<ProfileItem>();
                sharedList = new List<ProfileItem>();
                // Login runs off the UI thread, and the await resumes on the UI context, so the
                // control updates below run on the main thread.
                bool valid = await Task.Run(() => mel.Login(textUsername.Text, textPassword.Text, true));

                textGMP.Text = mel.psid;
                // A successful Login with an empty pil counts as a failure, and so does a null
                // pil, because reading Count then throws into the catch.
                try
                {
                    int profileCnt = mel.pil.Count;
                    if (profileCnt <= 0) valid = false;
                }
                catch { valid = false; }

                if (valid)
                {
                    // The switch state is saved on every successful login; when it is off, the
                    // stored username and password are overwritten with empty strings.
                    AppSettings.TRememberMe = SwitchRemember.IsToggled;
                    if (SwitchRemember.IsToggled)
                    {
                        AppSettings.TUsername = textUsername.Text;
                        AppSettings.TPassword = textPassword.Text;
                    }
                    else
                    {
                        AppSettings.TUsername = "";
                        AppSettings.TPassword = "";
                    }
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Logged into 23andMe";
                    labelStatus.TextColor = CommonFields.GreenColor;
                    Thread.Sleep(20);
                    await Task.Run(() => mel.GatherProfiles());
                    // Cleared so that profiles from the current login are the only ones added.
                    profileList.Clear();
                    foreach (ProfileItem pi in mel.pil)
                    {
                        // Only entries already added are checked, so the first "Ann" keeps its
                        // name and a second "Ann" with guid "x1" becomes "Ann(x1)". The name is
                        // changed on the loader's own ProfileItem.
                        if (profileList.Exists(x => x.name == pi.name)) pi.name = pi.name + "(" + pi.guid + ")";
                        profileList.Add(pi);
                    }
                    comboProfile.ItemsSource = null;
                    // Sorting happens after the duplicates are renamed, and ItemsSource was nulled
                    // first so the picker reloads. Picker positions then match profileList
                    // indices.
                    profileList = new List<ProfileItem>(profileList.OrderBy(x => x.name));
                    comboProfile.ItemsSource = profileList;
                    List<String> dataf = new List<String>();
                    // After login only the profile picker is enabled; matches and ICW wait until
                    // shares are gathered for a selection.
                    buttonGatherMatches.IsEnabled = false;
                    buttonGatherICW.IsEnabled = false;
                    comboFIA.IsEnabled = false;
                    comboProfile.IsEnabled = true;
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Logged into 23andMe";
                }
                else
                {
                    labelStatus.TextColor = CommonFields.RedColor;
                    gridStatus.IsVisible = true;
                    // Appends the loader's ErrorMsg to the retry message.
                    labelStatus.Text = "Invalid login.  Please retry " + mel.ErrorMsg;
                    buttonGatherMatches.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = ex.Message;
            }
        }
        /// <summary>
        /// Cancels earlier work, switches the loader to the chosen profile, gathers its shares with
        /// progress, and then rebuilds comboFIA from mel.sil.
        /// </summary>
        async void comboProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Signals any running gathering to stop before the loader's profile is switched.
            if (_cancelWork != null) _cancelWork();
            String id = String.Empty;
            try
            {
                // A SelectedIndex of -1, or one out of range, throws here and the handler quietly
                // returns.
                id = profileList[comboProfile.SelectedIndex].guid;
            }
            catch { return; }
            textGMP.Text = id;
            buttonGatherMatches.IsEnabled = false;
            buttonGatherICW.IsEnabled = false;
            comboFIA.IsEnabled = false;
            // A guid of "0" is not passed on, so the loader stays on its current profile.
            if (!id.Equals("0")) mel.ChangeProfile(id);
            // With Version "Original" the handler stops here: no shares are gathered, comboFIA is
            // not rebuilt, and the gathering controls stay disabled.
            if (mel.Version.Equals("Original")) return;
            try
            {
                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => {
                    cancellationTokenSource.Cancel();
                };
                // Progress created on the UI thread posts each report back to it, so the lambda
                // may touch controls; for example, a percent of 42.5 sets Progress to 0.425, and
                // exactly 100 hides the bar.
                Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
                {
                    float fper = i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Gathering Shares " + fper.ToString() + "% Complete (" + i.cnt.ToString() + " of " + i.tot.ToString() + ")";
                    DNAProgressBar.IsVisible = true;
                    DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(CommonFields.Green);
                    DNAProgressBar.Progress = Convert.ToDouble(fper / 100.0f);
                    if (fper == 100f)
                    {
                        DNAProgressBar.IsVisible = false;
                    }
                });
                CancellationToken token = cancellationTokenSource.Token;
                // If the token is cancelled before the task starts, the await throws an
                // operation-cancelled exception; errors inside GatherShares never reach here
                // because DoShareWork swallows them.
                await Task.Run(() => DoShareWork(token, progressReport), token);
                // Reached only when the share task completes without throwing.
                buttonGatherMatches.IsEnabled = true;
                buttonGatherICW.IsEnabled = true;
                comboFIA.IsEnabled = true;

            }
            catch(Exception ex)
            {
                // Cancellation is recognised by the message prefix and stays silent; any other
                // error shows a status message.
                if(!ex.Message.StartsWith("The operation was canc"))
                {
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Error Gathering Shares.";
                }
            }
            // Runs after success, error or cancel alike, and builds the list from whatever mel.sil
            // holds at that point.
            try
            {
                if (sharedList == null) sharedList = new List<ProfileItem>();
                sharedList.Clear();
                // The texts of these two entries are compared literally in ICW_ClickedWith, so any
                // change must be made in both places.
                ProfileItem overlapItem = new ProfileItem();
                overlapItem.name = "Gather Matches that Overlap each other";
                sharedList.Add(overlapItem);
                ProfileItem allItem = new ProfileItem();
                allItem.name = "Gather ALL Matches";
                sharedList.Add(allItem);
                List<String> data = new List<String>();
                foreach (ProfileItem pi in mel.sil)
                {
                    sharedList.Add(pi);
                    data.Add(pi.name);
                }
                comboFIA.ItemsSource = null;
                comboFIA.ItemsSource = sharedList;
                try
                {
                    // Index 0 makes the overlap gather the default action of the ICW button.
                    comboFIA.SelectedIndex = 0;
                }
                catch { }
                gridStatus.IsVisible = true;
                labelStatus.Text = "Finished Gathering Shares."; ;

            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// Any exception from GatherShares, including one thrown on cancellation, is swallowed, so
        /// the awaiting handler sees a normal finish.
        /// </summary>
        private void DoShareWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            try
            {
                mel.GatherShares(token, progressReport);
            }
            catch
            { }
        }

        /// <summary>
        /// Gathers matches for the current profile on a worker thread. A two-second timer polls the
        /// loader's ICW and chromosome progress meanwhile, and SwitchICW and SwitchSegment are
        /// copied into the loader first.
        /// </summary>
        async void Matches_Clicked(object sender, EventArgs args)
        {
            // Created disabled so that a failure before it is started leaves no ticks running; its
            // Elapsed fires on a pool thread, which is why GetStatus marshals to the main thread.
            System.Timers.Timer timer = new System.Timers.Timer(2000);
            timer.Enabled = false;
            try
            {
                buttonGatherMatches.IsEnabled = false;
                buttonCancel.IsEnabled = true;
                gridStatus.IsVisible = true;
                labelStatus.Text = "Gathering Matches (DNA Relatives) 0 % Complete";
                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => {
                    cancellationTokenSource.Cancel();
                };
                Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
                {
                    float fper = i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Gathering Matches " + fper.ToString() + "% Complete (" + i.cnt.ToString() + " of " + i.tot.ToString() + ")";
                    DNAProgressBar.IsVisible = true;
                    DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(CommonFields.Green);
                    DNAProgressBar.Progress = Convert.ToDouble(fper / 100.0f);
                    if (fper == 100f)
                    {
                        DNAProgressBar.IsVisible = false;
                    }
                });
                CancellationToken token = cancellationTokenSource.Token;
                // Throws when no profile is selected, sending control to the catch before any work
                // starts.
                ProfileItem pi = profileList[comboProfile.SelectedIndex];
                timer.Elapsed += GetStatus;
                timer.AutoReset = true;
                timer.Enabled = true;
                // Both flags are set before the task starts so GetRelativeFinder sees them;
                // GetStatus also reads RunChromo on each tick.
                mel.RunICW = SwitchICW.IsToggled;
                mel.RunChromo = SwitchSegment.IsToggled;
                await Task.Run(() => DoMatchWork(token, progressReport), token);
                gridStatus.IsVisible = true;
                labelStatus.Text = "Completed Gathering Matches (DNA Relatives).";
            }
            catch (Exception ex)
            {
                timer.Enabled = false;
                gridStatus.IsVisible = true;
                labelStatus.Text = "Error Gathering Matches (DNA Relatives).";
            }
            // Runs after both success and failure: it stops polling, restores the buttons and
            // drops the cancel action.
            timer.Enabled = false;
            buttonGatherMatches.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            _cancelWork = null;
        }
        /// <summary>
        /// Gets the ICW and Chromosome Browser progress bars and percent complete
        /// </summary>
        private void GetStatus(object sender, ElapsedEventArgs e)
        {
            // The local copy makes both posted closures use the same loader even if a new logon
            // replaces mel between ticks.
            MeAnd23Loader loader = mel;
            try
            {
                // Any exception from reads on the timer thread is caught below, and that tick is
                // skipped.
                if(loader.PCValues["ICW"].tot >= 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The tot > 0 test avoids dividing by zero: cnt 30 of tot 120 gives 0.25,
                        // while tot 0 hides the ICW bar and label.
                        if (loader.PCValues["ICW"].tot > 0)
                        {
                            DNAProgressICW.IsVisible = true;
                            DNAProgressICW.Progress = 1.0 * loader.PCValues["ICW"].cnt / loader.PCValues["ICW"].tot;
                            labelStatusICW.Text = loader.PCValues["ICW"].message;
                            labelStatusICW.IsVisible = true;
                        }
                        else
                        {
                            labelStatusICW.Text = "";
                            labelStatusICW.IsVisible = false;
                            DNAProgressICW.IsVisible = false;
                            DNAProgressICW.Progress = 0;
                        }
                    });
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Chromosome status is shown only when RunChromo is set; an empty message
                        // hides the label and DNAProgressChromo, and exceptions in this closure
                        // are swallowed.
                        if (loader.RunChromo)
                        {
                            if (loader.PCValues["Chromosome"].message.Length > 0)
                            {
                                labelStatusChromo.Text = loader.PCValues["Chromosome"].message;
                                labelStatusChromo.IsVisible = true;

                            }
                            else
                            {
                                labelStatusChromo.Text = "";
                                labelStatusChromo.IsVisible = false;
                                DNAProgressChromo.IsVisible = false;
                            }
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }
        /// <summary>
        /// Gather matches on another thread to provide status.
        /// This function does the gathering of matches
        /// </summary>
        private void DoMatchWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // There is no catch here, so exceptions from GetRelativeFinder reach the await in
            // Matches_Clicked and its error status.
            mel.GetRelativeFinder(token, progressReport, bQuicker);
        }

        
        /// <summary>
        /// Identical by chromosome and/or segment button click.
        /// This function gathers matches that overlap.  The click executes a task
        /// to allow updating status and to allow the cancel button to function
        /// </summary>

        async void ICW_ClickedOver(object sender, EventArgs args)
        {
            // Gathers overlap data for the profile chosen in comboProfile using two loader passes,
            // then writes a CSV named after that profile; the write block runs even when gathering
            // failed or was cancelled.
            try
            {
                buttonGatherMatches.IsEnabled = false;
                comboFIA.IsEnabled = false;
                buttonCancel.IsEnabled = true;
                gridStatus.IsVisible = true;
                labelStatus.Text = "Started Gathering ICW.";
                // this is to be able to stop the operation if necessary
                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => {
                    cancellationTokenSource.Cancel();
                };
                // create a progress report.
                // this is used to report progress back to the status lable, thus stopping that thread from freezing while the status
                // is updated but the task is running.
                Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
                {
                    float fper = i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Gathering ICW " + fper.ToString() + "% Complete (" + i.cnt.ToString() + " of " + i.tot.ToString() + ")";
                    DNAProgressBar.IsVisible = true;
                    DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(CommonFields.Green);
                    DNAProgressBar.Progress = Convert.ToDouble(fper / 100.0f);
                    if (fper == 100f)
                    {
                        DNAProgressBar.IsVisible = false;
                    }
                });
                CancellationToken token = cancellationTokenSource.Token;
                // Takes the guid from comboProfile, not comboFIA, so shareId is the active
                // profile's own id.
                ProfileItem SelectedShare = (ProfileItem)comboProfile.SelectedItem;
                shareId = SelectedShare.guid;
                await Task.Run(() => DoFIAOverlapWork(token, progressReport), token);
                gridStatus.IsVisible = true;
                labelStatus.Text = "Completed Gathering ICW.";
            }
            catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = "Error Gathering ICW.";
            }
            String strDir = AppSettings.DBFolder;
            // Used as the fallback name; with a profile named "A/B" the name becomes
            // "A_B_Overlap_23andMe_FIA.csv", because '/' is an invalid file-name character.
            String swFile = Path.Combine(strDir, "Overlap_23andMe_FIA.csv");
            try
            {
                ProfileItem pi = profileList[comboProfile.SelectedIndex];
                try
                {
                    swFile = Path.Combine(strDir, ToFileNamePart(pi.name) + "_Overlap_23andMe_FIA.csv");
                }
                catch (Exception ex) { }
                gridStatus.IsVisible = true;
                labelStatus.Text = "Writing " + swFile;
                swFile = swFile.Replace("file://", "");
                // The id goes in the third argument here. ICW_ClickedWith puts it second, and
                // ICW_ClickedAll passes null for both.
                await Task.Run(() => mel.WriteFIA(swFile, null, shareId));
            } catch(Exception ex) { }
            // The status and control resets below run whatever the two try blocks did.
            labelStatus.Text = "Completed writing " + swFile;
            buttonGatherMatches.IsEnabled = true;
            comboFIA.IsEnabled = true;
            _cancelWork = null;
        }
        /// <summary>
        /// Runs GatherFIA and then GatherFIANew, one after the other on the same worker thread,
        /// with the same id, token and progress; exceptions reach ICW_ClickedOver's catch.
        /// </summary>
        private void DoFIAOverlapWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            this.mel.GatherFIA(shareId, false, token, progressReport);
            this.mel.GatherFIANew(shareId, false, true, token, progressReport);
        }

        /// <summary>
        /// Identical by chromosome and/or segment with button click
        /// This function gathers identical by chromosome and/or segment.  The click executes a task
        /// to allow updating status and to allow the cancel button to function
        /// </summary>

        async void ICW_ClickedWith(object sender, EventArgs args)
        {
            // Dispatches on the comboFIA selection: the two command entries hand off to the
            // overlap and all-shares handlers, and any other entry gathers data for that share's
            // guid and writes a CSV named after the share.
            try
            {
                ProfileItem selected = comboFIA.SelectedItem as ProfileItem;
                // With nothing selected no gathering happens, and the write block below throws on
                // the null item; that exception is swallowed before the controls are reset.
                if (selected != null)
                {
                    if (selected.name == "Gather Matches that Overlap each other")
                    {
                        // The called async handler runs until its first await, after which this
                        // method returns; the called handler restores the controls itself when it
                        // finishes.
                        ICW_ClickedOver(sender, args);
                        return;
                    }
                    if (selected.name == "Gather ALL Matches")
                    {
                        ICW_ClickedAll(sender, args);
                        return;
                    }
                    buttonGatherMatches.IsEnabled = false;
                    comboFIA.IsEnabled = false;
                    buttonCancel.IsEnabled = true;
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Started Gathering ICW.";
                    // this is to be able to stop the operation if necessary
                    var cancellationTokenSource = new CancellationTokenSource();
                    _cancelWork = () => {
                        cancellationTokenSource.Cancel();
                    };
                    // create a progress report.
                    // this is used to report progress back to the status lable, thus stopping that thread from freezing while the status
                    // is updated but the task is running.
                    Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
                    {
                        float fper = i.percent;
                        gridStatus.IsVisible = true;
                        labelStatus.Text = "Gathering ICW " + fper.ToString() + "% Complete (" + i.cnt.ToString() + " of " + i.tot.ToString() + ")";
                        DNAProgressBar.IsVisible = true;
                        DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(CommonFields.Green);
                        DNAProgressBar.Progress = Convert.ToDouble(fper / 100.0f);
                        if (fper == 100f)
                        {
                            DNAProgressBar.IsVisible = false;
                        }
                    });
                    CancellationToken token = cancellationTokenSource.Token;
                    ProfileItem SelectedShare = (ProfileItem)comboFIA.SelectedItem;
                    // Here shareId is the chosen share's guid, not the profile's.
                    shareId = SelectedShare.guid;
                    await Task.Run(() => DoFIAWork(token, progressReport), token);
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Completed Gathering ICW.";
                }
            } catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = "Error Gathering FIA.";
            }
            try
            {
                String strDir = AppSettings.DBFolder;
                ProfileItem pi = (ProfileItem)comboFIA.SelectedItem;
                // A share named "Bob" produces "Bob_23andMe_FIA.csv" in the database folder.
                String swFile = Path.Combine(strDir, ToFileNamePart(pi.name) + "_23andMe_FIA.csv");
                swFile = swFile.Replace("file://", "");
                await Task.Run(() => mel.WriteFIA(swFile, shareId, null));
            }
            catch (Exception ex) { }
            buttonGatherMatches.IsEnabled = true;
            comboFIA.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            _cancelWork = null;
        }
        /// <summary>
        /// A single GatherFIA pass with false as the second argument; exceptions reach
        /// ICW_ClickedWith's catch.
        /// </summary>
        private void DoFIAWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            this.mel.GatherFIA(shareId, false, token, progressReport);
        }

        /// <summary>
        /// Runs one GatherFIA pass per entry of mel.sil, one at a time, with true as the second
        /// argument, and then writes a single combined CSV named after the active profile.
        /// </summary>
        async void ICW_ClickedAll(object sender, EventArgs args)
        {
            int totShares = mel.sil.Count;
            int cnt = 1;
            try
            {
                buttonGatherMatches.IsEnabled = false;
                comboFIA.IsEnabled = false;
                buttonCancel.IsEnabled = true;
                gridStatus.IsVisible = true;
                labelStatus.Text = "Started Gathering ICW.";
                foreach(ProfileItem pi in mel.sil)
                { 
                    shareId = pi.guid;
                    // Each share gets a fresh token source and replaces _cancelWork, so Cancel
                    // reaches only the share in progress, and the check after the await then ends
                    // the loop.
                    var cancellationTokenSource = new CancellationTokenSource();
                    _cancelWork = () => {
                        cancellationTokenSource.Cancel();
                    };
                    CancellationToken token = cancellationTokenSource.Token;
                    Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
                    {
                        float fper = i.percent;
                        gridStatus.IsVisible = true;
                        labelStatus.Text = "Gathering ICW " + fper.ToString() + "% Complete (" + i.cnt.ToString() + " of " + i.tot.ToString() + ")";
                        DNAProgressBar.IsVisible = true;
                        DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(CommonFields.Green);
                        DNAProgressBar.Progress = Convert.ToDouble(fper / 100.0f);
                        if (fper == 100f)
                        {
                            DNAProgressBar.IsVisible = false;
                        }
                    });
                    // If the token is already cancelled when Task.Run starts, the await throws to
                    // the outer catch, and the combined file is not written.
                    await Task.Run(() => DoFIAAllWork(token, progressReport), token);
                    cnt++;
                    // Breaking here skips the remaining shares but still writes the combined file
                    // with whatever has been gathered.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                }
                try
                {
                    String strDir = AppSettings.DBFolder;
                    ProfileItem pi = profileList[comboProfile.SelectedIndex];
                    String swFile = Path.Combine(strDir, "Combined_23andMe_FIA.csv");
                    try
                    {
                        // With the active profile "Ann" the file becomes
                        // "Ann_Combined_23andMe_FIA.csv".
                        swFile = Path.Combine(strDir, ToFileNamePart(pi.name) + "_Combined_23andMe_FIA.csv");
                    }
                    catch (Exception ex) { }
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Writing " + swFile;
                    swFile = swFile.Replace("file://", "");
                    await Task.Run(() => mel.WriteFIA(swFile, null, null));
                }
                catch (Exception ex) { }
                gridStatus.IsVisible = true;
                labelStatus.Text = "Completed Gathering ICW.";
            }
            catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = "Error Gathering ICW.";
            }
            buttonGatherMatches.IsEnabled = true;
            comboFIA.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            _cancelWork = null;
        }
        /// <summary>
        /// There is no catch here, so one failing share ends the whole loop through
        /// ICW_ClickedAll's outer catch.
        /// </summary>
        private void DoFIAAllWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            this.mel.GatherFIA(shareId, true, token, progressReport);
        }
        /// <summary>
        /// Swaps each character that the platform disallows in file names for '_', one for one, so
        /// the length is kept; where ':' is invalid, "A:B" becomes "A_B". A null name is returned
        /// unchanged.
        /// </summary>
        private static string ToFileNamePart(string name)
        {
            if (name == null) return name;
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
        /// <summary>
        /// Running work stops only where the loader checks the token. The bar is hidden at once,
        /// while the handler that started the work resets the buttons and clears _cancelWork.
        /// </summary>
        async void Cancel_Clicked(object sender, EventArgs args)
        {
            if (_cancelWork != null)
            {
                _cancelWork();
                DNAProgressBar.IsVisible = false;
            }
        }
    }
}
