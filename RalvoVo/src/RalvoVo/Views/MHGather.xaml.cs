/*
 * Drives an MHParse session for MyHeritage from a page. Logging in creates the MHParse, fills the
 * kit picker from its profile list and enables gathering and reporting. Loading files instead
 * creates an MHParse without a login. Each long task goes through RunWork, which runs it off the
 * UI thread and reports its progress. While a task runs, Cancel is enabled and the action buttons
 * are not.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using DNAParse;
using Plugin.FilePicker;
using RalvoVo.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
    /// <summary>
    /// MyHeritage through MHParse: sign in, pick a kit, gather its matches, write its report, or
    /// load a kit's downloaded match and chromosome files.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MHGather : ContentPage
    {
        /// <summary>
        /// mh stays null until a login succeeds or files are loaded; SelectedKit treats null as not
        /// logged in.
        /// </summary>
        MHParse mh;
        /// <summary>
        /// This is the same list object as mh.pil, so the picker's SelectedIndex indexes straight
        /// into it.
        /// </summary>
        List<ProfileItem> profileList;
        /// <summary>
        /// Cancels the running task. RunWork sets it at the start and clears it at the end, so a
        /// Cancel click while idle does nothing.
        /// </summary>
        Action _cancelWork;

        public MHGather()
        {
            InitializeComponent();
            // These are empty when the last successful login had Remember switched off.
            UserName.Text = AppSettings.MUsername;
            Password.Text = AppSettings.MPassword;
            SwitchRemember.IsToggled = AppSettings.MRememberMe;
        }

        void ShowStatus(string text, Color color)
        {
            gridStatus.IsVisible = true;
            labelStatus.TextColor = color;
            labelStatus.Text = text;
        }

        void Buttons_On(bool on)
        {
            buttonGatherMatches.IsEnabled = on;
            buttonReport.IsEnabled = on;
            buttonLoadFiles.IsEnabled = on;
            buttonCancel.IsEnabled = !on;
        }

        void Logon_Clicked(object sender, EventArgs args)
        {
            string username = UserName.Text;
            string password = Password.Text;
            if (!CommonUtility.IsUserAndPasswordValid(username, password))
            {
                ShowStatus(CommonFields.Text_EnterUserNameAndPassword, CommonFields.RedColor);
                return;
            }

            mh = new MHParse(AppSettings.DBFolder, AppSettings.DBName);
            if (!mh.Login(username, password))
            {
                // Drops the failed session so that SelectedKit reports a login is needed instead
                // of using it.
                mh = null;
                buttonGatherMatches.IsEnabled = false;
                buttonReport.IsEnabled = false;
                ShowStatus("Invalid MyHeritage login.  Please retry", CommonFields.RedColor);
                return;
            }

            // Stored only after a successful login. With Remember off, the saved name and password
            // are cleared to empty strings.
            AppSettings.MRememberMe = SwitchRemember.IsToggled;
            AppSettings.MUsername = SwitchRemember.IsToggled ? username : "";
            AppSettings.MPassword = SwitchRemember.IsToggled ? password : "";

            profileList = mh.pil;
            comboProfile.ItemsSource = profileList;
            comboProfile.ItemDisplayBinding = new Binding("name");
            // An empty list leaves SelectedIndex at -1, which SelectedKit rejects.
            if (profileList.Count > 0) comboProfile.SelectedIndex = 0;
            buttonGatherMatches.IsEnabled = true;
            buttonReport.IsEnabled = true;
            ShowStatus("Logged into MyHeritage", CommonFields.GreenColor);
        }

        ProfileItem SelectedKit()
        {
            if (mh == null)
            {
                ShowStatus(CommonFields.NeedToLogin, CommonFields.RedColor);
                return null;
            }
            if (comboProfile.SelectedIndex < 0 || comboProfile.SelectedIndex >= profileList.Count)
            {
                ShowStatus(CommonFields.NeedProfile, CommonFields.RedColor);
                return null;
            }
            return profileList[comboProfile.SelectedIndex];
        }

        async void Matches_Clicked(object sender, EventArgs args)
        {
            ProfileItem pi = SelectedKit();
            if (pi != null) await RunWork("Gathering Matches", (token, progress) => mh.GatherMatches(pi.guid, token, progress));
        }

        async void Report_Clicked(object sender, EventArgs args)
        {
            ProfileItem pi = SelectedKit();
            if (pi != null) await RunWork("Running Report", (token, progress) => mh.RunReport(pi.guid, token, progress));
        }

        async void BrowseMatch_Clicked(object sender, EventArgs args)
        {
            var result = await CrossFilePicker.Current.PickFile();
            if (result != null) txtMatch.Text = result.FilePath;
        }

        async void BrowseChromo_Clicked(object sender, EventArgs args)
        {
            var result = await CrossFilePicker.Current.PickFile();
            if (result != null) txtChromo.Text = result.FilePath;
        }

        async void LoadFiles_Clicked(object sender, EventArgs args)
        {
            string fileMatch = txtMatch.Text;
            string fileChromo = txtChromo.Text;
            if (string.IsNullOrEmpty(fileMatch) || string.IsNullOrEmpty(fileChromo))
            {
                ShowStatus("Please choose the match file and the chromosome file", CommonFields.RedColor);
                return;
            }
            // Loading files needs no login, so an MHParse is made from the database settings when
            // none exists yet.
            if (mh == null) mh = new MHParse(AppSettings.DBFolder, AppSettings.DBName);
            await RunWork("Loading Files", (token, progress) => mh.LoadFiles(fileMatch, fileChromo, token, progress));
        }

        async Task RunWork(string title, Action<CancellationToken, IProgress<ProgressClass>> work)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            // The closure holds this run's own source, so Cancel reaches only the current task.
            _cancelWork = () => cancellationTokenSource.Cancel();
            Buttons_On(false);
            ShowStatus(title + " 0 % Complete", CommonFields.GreenColor);
            DNAProgressBar.IsVisible = true;
            // Progress<T> made here posts the callback to the UI thread, so it can touch the label
            // and the bar. A report with percent 500, cnt 5 and tot 10 shows "50% Complete 5 of
            // 10" and sets the bar to 0.5.
            var progressReport = new Progress<ProgressClass>(i =>
            {
                float percent = i.percent / 10;
                labelStatus.Text = i.message + " " + percent + "% Complete " + i.cnt + " of " + i.tot;
                DNAProgressBar.Progress = Convert.ToDouble(percent / 100);
            });
            try
            {
                CancellationToken token = cancellationTokenSource.Token;
                // Passing the token to Task.Run only stops a task that has not started. Once work
                // runs, stopping depends on work checking the token. A cancellation or any failure
                // lands in the catch below, with its message shown.
                await Task.Run(() => work(token, progressReport), token);
                ShowStatus(title + " Completed", CommonFields.GreenColor);
            }
            catch (Exception ex)
            {
                ShowStatus("Problems " + title + ": " + ex.Message, CommonFields.RedColor);
            }
            // Runs after success and failure alike, so the page never stays locked.
            DNAProgressBar.IsVisible = false;
            Buttons_On(true);
            // After a files-only run, profileList is still null, so Gather and Report stay
            // disabled while Load Files is enabled again.
            buttonGatherMatches.IsEnabled = buttonReport.IsEnabled = mh != null && profileList != null;
            // Cleared so that a later Cancel click does nothing.
            _cancelWork = null;
        }

        void Cancel_Clicked(object sender, EventArgs args)
        {
            _cancelWork?.Invoke();
        }
    }
}
