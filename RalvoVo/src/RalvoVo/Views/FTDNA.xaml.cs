/*
 * Drives a page that logs a user into FTDNA through DNAParse.FTDNAParse and then gathers matches
 * or trees in the background. Logon_Clicked builds the shared parser in m_FTParse and logs it in,
 * and only after a successful login does it enable the two gather buttons, so the gather handlers
 * expect a parser to exist. Each gather handler makes a fresh cancellation source and stores its
 * Cancel call in _cancelWork for Cancel_Clicked. It then runs the parser work on a pool task while
 * a Progress callback updates the label and bar. AppSettings keeps the remembered credentials
 * between sessions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using RalvoVo.Utilities;
using DNAParse;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalvoVo.ViewModels;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FTDNA : ContentPage
    {
        #nullable enable
        
        private NavigationViewModel? nv;
        /// <summary>
        /// Created anew on each valid logon attempt; the gather and reset handlers act on whichever
        /// instance the latest attempt left here.
        /// </summary>
        protected DNAParse.FTDNAParse? m_FTParse;
        public string? Filter { get; set; }
        /// <summary>
        /// Holds the cancel hook of the gather that is running; it is null when no gather runs, and
        /// Cancel_Clicked then does nothing.
        /// </summary>
        private Action? _cancelWork;
        public string? username;
        public string? password;
        public FTDNA()
        {
            InitializeComponent();
            #nullable disable
            // Prefills the fields from stored settings, which Logon_Clicked writes when the
            // remember switch is on and blanks when it is off.
            UserName.Text =  AppSettings.FUsername;
            Password.Text = AppSettings.FPassword;
            SwitchRemember.IsToggled = AppSettings.FRememberMe;
        }
        private async void Logon_Clicked(object sender, System.EventArgs args)
        {
            Boolean isValid= false;
            try
            {
                username = UserName.Text;
                password = Password.Text;
                // Checked before any settings change or network call; on failure only the status
                // message changes.
                isValid = CommonUtility.IsUserAndPasswordValid(username, password);
                if (!isValid)
                {
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Please enter username and password";
                }
                else
                {
                    buttonCancel.IsEnabled = true;
                    string saveFolder = AppSettings.DBFolder;
                    string dbName = AppSettings.DBName;
                    string serverURL = "http://dev.alnotro.example";
                    String loginUser = "";
                    // The switch state and credentials are saved on every valid attempt before
                    // login, so they are remembered or cleared even if the login then fails.
                    AppSettings.FRememberMe = SwitchRemember.IsToggled;
                    if (SwitchRemember.IsToggled)
                    {
                        AppSettings.FUsername = UserName.Text;
                        AppSettings.FPassword = Password.Text;
                    }
                    else
                    {
                        AppSettings.FUsername = "";
                        AppSettings.FPassword = "";
                    }
                    m_FTParse = new DNAParse.FTDNAParse(saveFolder, dbName, serverURL, loginUser);
                    m_FTParse.Quick = true;
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Attempting to login to FTDNA.  Please be patient while we connect";
                    // Called directly on the handler's thread and not awaited, so the button
                    // updates below wait for its result.
                    Boolean valid = m_FTParse.Login(UserName.Text, Password.Text);
                    if (valid)
                    {
                        textGMP.Text = m_FTParse.resultId1;
                        gridStatus.IsVisible = true;
                        labelStatus.Text = "Logged into FTDNA";
                        // Within this code, only this path enables the gather buttons, which is
                        // what lets Matches_Clicked and Trees_Clicked use m_FTParse without a null
                        // check.
                        buttonGatherMatches.IsEnabled = true;
                        buttonGatherTrees.IsEnabled = true;
                        buttonCancel.IsEnabled = false;
                    }
                    else
                    {
                        gridStatus.IsVisible = true;
                        labelStatus.Text = "Invalid login.  Please retry";
                        buttonGatherMatches.IsEnabled = false;
                        buttonGatherTrees.IsEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = ex.Message;
            }
        }
        private async void Matches_Clicked(object sender, System.EventArgs args)
        {
            try
            {
                labelStatus.TextColor = CommonFields.GreenColor;
                buttonGatherMatches.IsEnabled = false;
                buttonGatherTrees.IsEnabled = false;
                buttonCancel.IsEnabled = true;
                gridStatus.IsVisible = true;
                labelStatus.Text = "Gathering Matches 0 % Complete";
                // A new source for each run, so a cancel meant for an earlier run cannot reach
                // this one.
                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = new Action(() =>
                {
                    cancellationTokenSource.Cancel();
                });
                DNAProgressBar.IsVisible = true;
                DNAProgressBar.ProgressColor = CommonFields.GreenColor;
                // Progress captures the UI synchronization context when it is built here, so this
                // callback runs on the UI thread even though the work reports from a pool thread.
                // The reported percent is divided by ten: a report of 500 shows "50% Complete" and
                // sets the bar to 0.5. The bar hides only when a report of 1000 gives exactly 100.
                var progressReport = new Progress<ProgressClass>(i => {
                    float percent = i.percent / 10;
                    gridStatus.IsVisible = true;
                    labelStatus.Text =  i.message + " " + percent + "% Complete " + i.cnt + " of " + i.tot;
                    DNAProgressBar.Progress = Convert.ToDouble(percent / 100);
                    if (percent == 100) {
                        DNAProgressBar.IsVisible = false;
                    }
                });
                var token = cancellationTokenSource.Token;
                // Passing the token means a cancel before the task starts ends it with a
                // cancellation exception, which the catch below reports like any other error.
                await Task.Run(() => DoMatchWork(token, progressReport), token);
            }
            catch (System.Exception)
            {
                gridStatus.IsVisible = true;
                labelStatus.TextColor = CommonFields.GreenColor;
                labelStatus.Text = "Error Gathering Matches.";
            }
            // Runs after both success and failure, re-enabling the gather buttons and dropping the
            // cancel hook so a later Cancel press does nothing.
            buttonGatherMatches.IsEnabled = true;
            buttonGatherTrees.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            _cancelWork = null;
        }
        /// <summary>
        /// Runs on a pool thread and needs m_FTParse from an earlier logon.
        /// </summary>
        private void DoMatchWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            m_FTParse.GatherMatches(token, progressReport);
        }
        private async void Trees_Clicked(object sender, System.EventArgs args)
        {
            try
            {
                labelStatus.TextColor = CommonFields.GreenColor;
                buttonGatherMatches.IsEnabled = false;
                buttonGatherTrees.IsEnabled = false;
                buttonCancel.IsEnabled = true;
                gridStatus.IsVisible = true;
                labelStatus.Text = "Gathering Trees 0 % Complete";
                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = new Action(() =>
                {
                    cancellationTokenSource.Cancel();
                });
                DNAProgressBar.IsVisible = true;
                DNAProgressBar.ProgressColor = CommonFields.GreenColor;
                // Same scaling as in Matches_Clicked: a report of 250 shows "25% Complete" and
                // sets the bar to 0.25.
                var progressReport = new Progress<ProgressClass>(i => {
                    float percent = i.percent / 10;
                    gridStatus.IsVisible = true;
                    labelStatus.Text = i.message + " " + percent + "% Complete " + i.cnt + " of " + i.tot;
                    DNAProgressBar.Progress = Convert.ToDouble(percent / 100);
                    if (percent == 100) {
                        DNAProgressBar.IsVisible = false;
                    }
                });
                var token = cancellationTokenSource.Token;
                await Task.Run(() => DoTreeWork(token, progressReport), token);
                // Unlike the match handler, this one writes a completion message, and its failure
                // message shows in red.
                gridStatus.IsVisible = true;
                labelStatus.Text = "Gathering Trees completed.";
            }
            catch (System.Exception)
            {
                labelStatus.TextColor = CommonFields.RedColor;
                gridStatus.IsVisible = true;
                labelStatus.Text = "Gathering Trees in error.";
            }
            buttonGatherMatches.IsEnabled = true;
            buttonGatherTrees.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            _cancelWork = null;
        }
        /// <summary>
        /// Runs on a pool thread and needs m_FTParse from an earlier logon.
        /// </summary>
        private void DoTreeWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            m_FTParse.GatherTrees(token, progressReport);
        }
        private async void Reset_Clicked(object sender, System.EventArgs args)
        {
            // Acts only once a logon attempt has created a parser; before that the button does
            // nothing.
            if (m_FTParse != null)
                m_FTParse.Reset();
        }
        private async void Cancel_Clicked(object sender, System.EventArgs args)
        {
            if (_cancelWork != null) _cancelWork();
        }
    }
    #nullable disable
}
