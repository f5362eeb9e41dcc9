/*
 * Signs a user in to a DNA match site, lists the account's profiles, and runs long gathering jobs
 * for the chosen profile. Logon_Clicked must succeed first: it builds the shared anc object from
 * AppSettings, fills profileList and enables the job buttons. Each job handler disables the
 * buttons, copies the cM limits into anc, and runs anc.GatherMatches on a worker thread. The tree
 * and ICW variants set a flag on anc before that call. Progress reports are marshalled to the main
 * thread to update the label and bar, and Cancel_Clicked reaches the running job through the
 * _cancelWork delegate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

using DNAParse;
using System.IO;
using DatabaseCore;
using static RalvoVo.Utilities.CommonFields;
using RalvoVo.CustomRenderer;
using System.Timers;
using static DNAParse.DGCQueueing;
using RalvoVo.Utilities;
using Newtonsoft.Json;

namespace RalvoVo.Views
{
    public partial class Ancestry : ContentPage
    {
        /// <summary>
        /// Created by Logon_Clicked once the input check passes; every job handler reads and writes
        /// it, so a job assumes a prior successful logon.
        /// </summary>
        protected GatherAncestry anc;
        /// <summary>
        /// Taken from anc.pil at logon and sorted by name; comboProfile indexes map straight into
        /// this list, so its order must stay the same as the ItemsSource.
        /// </summary>
        public List<ProfileItem> profileList;
        /// <summary>
        /// Closure over the running job's CancellationTokenSource; set when a job starts and reset
        /// to null after it ends, so it is null whenever no job is running.
        /// </summary>
        Action _cancelWork = null;
        string username;
        string password;
        /// <summary>
        /// Restores the saved credentials and remember switch from AppSettings, and seeds the
        /// minimum cM box with 40, which each job handler parses later.
        /// </summary>
        public Ancestry()
        {
            InitializeComponent();
            UserName.Text = AppSettings.AUsername;
            Password.Text = AppSettings.APassword;
            SwitchRemember.IsToggled = AppSettings.ARememberMe;
            mincM.Text = "40";
        }

        public async void Logon_Clicked(object sender, EventArgs args)
        {
            bool isValid = false;
            try
            {
                username = UserName.Text;
                password = Password.Text;
                // When this check fails, no GatherAncestry is built and anc keeps whatever it held
                // before.
                isValid = CommonUtility.IsUserAndPasswordValid(username, password);
                if (!isValid)
                {
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Please enter username and password";
                    labelStatus.TextColor = RedColor;
                }
                else
                {
                    // Set green up front so the success message shows green; every failure path
                    // below sets it back to red.
                    labelStatus.TextColor = GreenColor;
                    bool valid = false;
                    // A new instance on every attempt, so profiles and error text from an earlier
                    // login are not reused.
                    anc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
                    // On false, the else branch shows anc.ErrorMsg when it has text, otherwise a
                    // generic retry message.
                    valid = anc.Login(username, password, null);
                    if (valid)
                    {
                        try
                        {
                            // Fills anc.pil; if it comes back empty, indexing at SelectedIndex 0
                            // throws and the inner catch shows the access problem message instead.
                            anc.GatherProfiles();
                            profileList = anc.pil;
                            profileList.Sort((x, y) => x.name.CompareTo(y.name));
                            comboProfile.ItemsSource = profileList;
                            comboProfile.ItemDisplayBinding = new Binding("name");
                            // Setting index 0 also fires comboProfile_SelectedIndexChanged, which
                            // writes the same guid to textGMP.
                            comboProfile.SelectedIndex = 0;
                            ProfileItem pi = profileList[comboProfile.SelectedIndex];
                            textGMP.Text = pi.guid;
                            gridStatus.IsVisible = true;
                            labelStatus.Text = $"You are logged into Ancestry";
                            // With remember off, the stored username and password are cleared to
                            // empty strings rather than left from an earlier session.
                            AppSettings.ARememberMe = SwitchRemember.IsToggled;
                            if (SwitchRemember.IsToggled)
                            {
                                AppSettings.AUsername = UserName.Text;
                                AppSettings.APassword = Password.Text;
                            }
                            else
                            {
                                AppSettings.AUsername = "";
                                AppSettings.APassword = "";
                            }
                            // Jobs become available only after profiles load; Cancel stays off
                            // until a job sets _cancelWork.
                            buttonGatherMatches.IsEnabled = true;
                            buttonGatherTrees.IsEnabled = true;
                            buttonGatherICW.IsEnabled = true;
                            comboProfile.IsEnabled = true;
                            buttonCancel.IsEnabled = false;
                        }
                        catch (Exception ex)
                        {
                            gridStatus.IsVisible = true;
                            labelStatus.Text = "Client had problems accessing Ancestry.  Please try again later.";
                            labelStatus.TextColor = RedColor;
                        }
                    }
                    else
                    {
                        gridStatus.IsVisible = true;
                        if (anc.ErrorMsg.Length > 0)
                            labelStatus.Text = anc.ErrorMsg;
                        else
                            labelStatus.Text = "Invalid Login.  Please retry again";
                        labelStatus.TextColor = RedColor;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the profile step, such as in the credential check,
                // the GatherAncestry constructor or Login; the raw exception message is shown.
                gridStatus.IsVisible = true;
                labelStatus.Text = ex.Message;
                labelStatus.TextColor = RedColor;
            }
        }

        private async void QueueMatches_Clicked(object sender, EventArgs args)
        {
            if(AFactory.CanAddMore)
            {
            }
            else
            {
                labelStatus.Text = "Ancestry Queue is full";
            }
        }

        /// <summary>
        /// The buttons stay disabled for the whole run, so only one job and one _cancelWork exist
        /// at a time. They are re-enabled after the try/catch, whether the job succeeded or failed.
        /// </summary>
        private async void Matches_Clicked(object sender, EventArgs args)
        {
            try
            {
                buttonGatherMatches.IsEnabled = false;
                buttonGatherTrees.IsEnabled = false;
                buttonGatherICW.IsEnabled = false;
                buttonCancel.IsEnabled = true;

                gridStatus.IsVisible = true;
                labelStatus.Text = "Gathering Matches 0 % Complete";
                labelStatus.TextColor = GreenColor;

                // A fresh source per job, so a cancel from an earlier run cannot affect this one.
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => cancellationTokenSource.Cancel();
                IProgress<ProgressClass> progressReport =
                    new Progress<ProgressClass>(i =>
                    {
                        // Label and bar may only be changed on the main thread; this handler also
                        // disables the job buttons again on every report.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            buttonGatherMatches.IsEnabled = false;
                            buttonGatherTrees.IsEnabled = false;
                            buttonGatherICW.IsEnabled = false;
                            buttonCancel.IsEnabled = true;

                            // The shown percent is a tenth of the reported value: a report of 500
                            // shows 50% and sets Progress to 0.5, and 1000 reaches 100, which
                            // hides the bar.
                            float percent = i.percent / 10;
                            gridStatus.IsVisible = true;
                            labelStatus.Text = $"{i.message} {percent.ToString()}% Complete {i.cnt.ToString()} of {i.tot.ToString()} Pages Processed";
                            DNAProgressBar.IsVisible = true;
                            DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(Green);
                            DNAProgressBar.Progress = Convert.ToDouble(percent / 100);
                            if (percent == 100)
                            {
                                DNAProgressBar.IsVisible = false;
                            }
                        });
                    });
                CancellationToken token = cancellationTokenSource.Token;
                // Reads the selection again, so a profile picked after logon is the one gathered,
                // and refreshes textGMP to its guid.
                ProfileItem pi = profileList[comboProfile.SelectedIndex];
                textGMP.Text = pi.guid;

                // An empty or non-numeric box makes float.Parse throw, so the minimum falls back
                // to 0; trees use 10 instead.
                try
                {
                    anc.mincM = float.Parse(mincM.Text);
                }
                catch
                {
                    anc.mincM = (float)0.0;
                }

                try
                {
                    // Same fallback pattern; 9999 serves as a wide upper limit when the box cannot
                    // be parsed.
                    anc.maxcM = float.Parse(maxcM.Text);
                }
                catch
                {
                    anc.maxcM = (float)9999.0;
                }

                // The token passed to Task.Run only prevents a start if cancel came first;
                // stopping a running gather depends on GatherMatches watching the token. Any
                // exception from the awaited task, including cancellation, lands in the catch
                // below.
                await Task.Run(() => DoMatchWork(pi.guid, token, progressReport), token);
                labelStatus.Text = "Gathering Matches Completed";
            }
            catch (Exception ex)
            {
                labelStatus.Text = $"Problems gathering Matches.";
                labelStatus.TextColor = RedColor;
                // The file is opened in append mode, so AncestryError.txt keeps one entry per
                // failed job across runs, in the database folder.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryError.txt"), true))
                {
                    sw.WriteLine($"Problem Gathering Matches {ex.Message} / {ex.StackTrace}");
                }
            }
            // Runs after both success and the catch, returning the page to its idle state and
            // dropping the cancel closure.
            buttonGatherMatches.IsEnabled = true;
            buttonGatherTrees.IsEnabled = true;
            buttonGatherICW.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            _cancelWork = null;
            gridStatus.IsVisible = true;
        }

        /// <summary>
        /// Runs on the thread-pool thread started by Task.Run and blocks it until GatherMatches
        /// returns.
        /// </summary>
        private void DoMatchWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            anc.GatherMatches(guid, token, progressReport);
        }

        /// <summary>
        /// Same flow as Matches_Clicked, but it resets the bar to 0 first and its progress callback
        /// leaves the buttons alone; the work goes through DoTreeWork.
        /// </summary>
        private async void Trees_Clicked(object sender, EventArgs args)
        {
            try
            {
                buttonGatherMatches.IsEnabled = false;
                buttonGatherTrees.IsEnabled = false;
                buttonGatherICW.IsEnabled = false;
                buttonCancel.IsEnabled = true;

                gridStatus.IsVisible = true;
                labelStatus.Text = "Gathering Trees 0 % Complete";
                labelStatus.TextColor = GreenColor;
                DNAProgressBar.Progress = 0;

                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => cancellationTokenSource.Cancel();
                IProgress<ProgressClass> progressReport =
                    new Progress<ProgressClass>(i =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Same scaling as the match progress: 1000 becomes 100, giving
                            // Progress 1.0 and hiding the bar.
                            float percent = i.percent / 10;
                            gridStatus.IsVisible = true;
                            labelStatus.Text = $"{i.message} {percent.ToString()}% Complete {i.cnt.ToString()} of {i.tot.ToString()}";
                            DNAProgressBar.IsVisible = true;
                            DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(Green);
                            DNAProgressBar.Progress = Convert.ToDouble(percent / 100);
                            if (percent == 100)
                            {
                                DNAProgressBar.IsVisible = false;
                            }
                        });
                    });
                CancellationToken token = cancellationTokenSource.Token;
                ProfileItem pi = profileList[comboProfile.SelectedIndex];
                try
                {
                    anc.mincM = float.Parse(mincM.Text);
                }
                catch
                {
                    // Trees fall back to a 10 cM minimum, unlike the 0 used by matches and ICW.
                    anc.mincM = (float)10.0;
                }

                try
                {
                    anc.maxcM = float.Parse(maxcM.Text);
                }
                catch
                {
                    anc.maxcM = (float)9999.0;
                }

                await Task.Run(() => DoTreeWork(pi.guid, token, progressReport), token);
                labelStatus.Text = "Gathering Trees Completed";
            }
            catch (Exception ex)
            {
                labelStatus.TextColor = RedColor;
                labelStatus.Text = $"Problems Gathering Trees.  Please retry later.";
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryError.txt"), true))
                {
                    sw.WriteLine($"Problem Gathering Trees {ex.Message} / {ex.StackTrace}");
                }
            }
            buttonGatherMatches.IsEnabled = true;
            buttonGatherTrees.IsEnabled = true;
            buttonGatherICW.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            _cancelWork = null;
            gridStatus.IsVisible = true;
        }

        private void DoTreeWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // The flag is set on the shared anc before the same GatherMatches call used for plain
            // matches.
            anc.RunTree = true;
            anc.GatherMatches(guid, token, progressReport);
        }

        /// <summary>
        /// Same flow as Trees_Clicked, through DoICWWork, with a minimum fallback of 0; it also
        /// sets the label green again once the work completes.
        /// </summary>
        private async void ICW_Clicked(object sender, EventArgs args)
        {

            try
            {
                buttonGatherMatches.IsEnabled = false;
                buttonGatherTrees.IsEnabled = false;
                buttonGatherICW.IsEnabled = false;
                buttonCancel.IsEnabled = true;

                gridStatus.IsVisible = true;
                labelStatus.Text = "Gathering ICW 0 % Complete";
                labelStatus.TextColor = GreenColor;
                DNAProgressBar.Progress = 0;

                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => cancellationTokenSource.Cancel();
                IProgress<ProgressClass> progressReport =
                    new Progress<ProgressClass>(i =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Tenth of the reported value, as in the other jobs: 250 shows 25% and
                            // sets Progress to 0.25.
                            float percent = i.percent / 10;
                            gridStatus.IsVisible = true;
                            labelStatus.Text = $"{i.message} {percent.ToString()}% Complete {i.cnt.ToString()} of {i.tot.ToString()}";
                            DNAProgressBar.IsVisible = true;
                            DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(Green);
                            DNAProgressBar.Progress = Convert.ToDouble(percent / 100);
                            if (percent == 100)
                            {
                                DNAProgressBar.IsVisible = false;
                            }
                        });
                    });
                CancellationToken token = cancellationTokenSource.Token;
                ProfileItem pi = profileList[comboProfile.SelectedIndex];

                try
                {
                    anc.mincM = float.Parse(mincM.Text);
                }
                catch
                {
                    anc.mincM = (float)0.0;
                }

                try
                {
                    anc.maxcM = float.Parse(maxcM.Text);
                }
                catch
                {
                    anc.maxcM = (float)9999.0;
                }

                await Task.Run(() => DoICWWork(pi.guid, token, progressReport), token);
                // Reapplied so the completion text is green even after progress updates.
                labelStatus.TextColor = GreenColor;
                labelStatus.Text = "Gathering ICW Completed";
            }
            catch (Exception ex)
            {
                labelStatus.Text = $"Problems Gathering ICW.";
                labelStatus.TextColor = RedColor;
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryError.txt"), true))
                {
                    sw.WriteLine($"Problem Gathering ICW {ex.Message} / {ex.StackTrace}");
                }
            }
            buttonGatherMatches.IsEnabled = true;
            buttonGatherTrees.IsEnabled = true;
            buttonGatherICW.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            _cancelWork = null;
            gridStatus.IsVisible = true;
        }

        private void DoICWWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // As with RunTree, only a flag on anc distinguishes this job; GatherMatches does the
            // work.
            anc.RunICW = true;
            anc.GatherMatches(guid, token, progressReport);
        }

        /// <summary>
        /// Only signals the token; the buttons and _cancelWork are reset by the job handler once
        /// its await finishes.
        /// </summary>
        private async void Cancel_Clicked(object sender, EventArgs args)
        {
            if (_cancelWork != null)
                _cancelWork.Invoke();
        }

        private async void comboProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // SelectedIndex is -1 when nothing is chosen, so no lookup is done then.
                if (comboProfile.SelectedIndex >= 0)
                {
                    ProfileItem pi = profileList[comboProfile.SelectedIndex];
                    textGMP.Text = pi.guid;
                }
            }
            catch { }
        }
    }
}
