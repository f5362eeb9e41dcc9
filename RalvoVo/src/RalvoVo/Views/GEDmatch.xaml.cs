/*
 * Logs into GEDmatch, then gathers match data and trees for a kit through a GMParse object that
 * the logon handler creates from the saved database folder and name. Logon_Clicked must run first:
 * it creates m_GMParse and only a successful login enables the gather button. Each gather runs on
 * a worker task with a CancellationToken, whose Cancel call is kept in _cancelWork for the cancel
 * button, and reports back through IProgress to the status label. During a match gather a timer
 * also polls the parser's ICW and Chromosome status entries and shows them on their own labels and
 * bars.
 */
using RalvoVo.Utilities;
using Plugin.FilePicker;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Plugin.FilePicker.Abstractions;
using System.Timers;
using System.Net.Http;
using DatabaseCore;
using DNAParse;

namespace RalvoVo.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GEDmatch : ContentPage
	{
        /// <summary>
        /// Created anew on each logon attempt, whether or not the login succeeds, and shared by the
        /// gather, status and reset handlers.
        /// </summary>
        protected GMParse m_GMParse;

		/// <summary>
		/// Holds the Cancel call of the token source for the gather started last; null when nothing
		/// is running, so Cancel_Clicked then does nothing.
		/// </summary>
		System.Action _cancelWork;
		public string Filter { get; set; }

		/// <summary>
		/// Fills the form from saved settings and keeps gather and cancel disabled until a login
		/// succeeds.
		/// </summary>
		public GEDmatch()
		{
			InitializeComponent();
			UserName.Text = AppSettings.GUsername;
			Password.Text = AppSettings.GPassword;
            KitNumber.Text = AppSettings.GKit;
            SwitchRemember.IsToggled = AppSettings.GRememberMe;
            buttonGatherMatches.IsEnabled = false;
            buttonCancel.IsEnabled = false;
		}
 
		private async void Logon_Clicked(System.Object sender, System.EventArgs args)
		{
			string saveFolder = AppSettings.DBFolder;
			string dbName = AppSettings.DBName;
            string serverURL = "https://dev.genealogy-service.example";
            string loginUser = "";
            // Each click replaces any earlier parser, so the page no longer refers to state from a
            // previous login.
            m_GMParse = new GMParse(saveFolder, dbName, serverURL,loginUser);
            m_GMParse.Quick = true;
            m_GMParse.RunTree = true;
            m_GMParse.RunICW = true;
            m_GMParse.RunChromo = true;

            labelStatus.Text = "Attempting to login to GEDmatch. "
             + " Please be patient while we connect";
            gridStatus.IsVisible = true;
			labelStatus.TextColor = CommonFields.GreenColor;
			// Login runs off the UI thread, so the page shows the status above while it waits.
			bool valid = await Task.Run(() => m_GMParse.Login(UserName.Text, Password.Text));
			if (valid)
			{
				labelStatus.Text = "Logged into GEDmatch";
				System.Threading.Thread.Sleep(20);
				AppSettings.GRememberMe = SwitchRemember.IsToggled;
				// With remember off, the stored username and password are blanked but the saved
				// kit number is kept.
				if (SwitchRemember.IsToggled)
				{
					AppSettings.GUsername = UserName.Text;
					AppSettings.GPassword = Password.Text;
                    AppSettings.GKit = KitNumber.Text;
                }
				else
				{
					AppSettings.GUsername = "";
					AppSettings.GPassword = "";
				}
				buttonGatherMatches.IsEnabled = true;
				buttonCancel.IsEnabled = false;
			}
			else
			{
				labelStatus.Text = "Invalid login.  Please retry";
				labelStatus.TextColor = CommonFields.RedColor;
				buttonGatherMatches.IsEnabled = false;
			}
		}
 
        private async void Matches_Clicked(System.Object sender, System.EventArgs args)
        {
            try
            {
                buttonGatherMatches.IsEnabled = false;
                buttonCancel.IsEnabled = true;

                labelStatus.Text = "Gathering Matches 0 % Complete";
                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => { cancellationTokenSource.Cancel(); };

                var progressReport = new Progress<ProgressClass>(i =>
                {
                    // Dividing by 10 gives the shown percentage: 500 becomes 50, shown as "50%
                    // Complete" with a bar value of 0.5; at 100 the bar is hidden.
                    float per = i.percent / 10;
                    labelStatus.Text = i.message + " " + per.ToString() + "% Complete " + i.cnt.ToString() +
                       " of " + i.tot.ToString();
                    DNAProgressBar.IsVisible = true;
                    DNAProgressBar.ProgressColor = CommonUtility.ConvertStringToColor(CommonFields.Green);
                    DNAProgressBar.Progress = Convert.ToDouble((per / 100));
                    if (per == 100)
                        DNAProgressBar.IsVisible = false;
                });
                var token = cancellationTokenSource.Token;

                // Polls the ICW and Chromosome status every 2 seconds on a timer thread until the
                // gather ends; GetStatus marshals to the main thread before touching controls.
                using System.Timers.Timer statusTimer = new System.Timers.Timer(2000);
                statusTimer.Elapsed += GetStatus;
                statusTimer.AutoReset = true;
                statusTimer.Enabled = true;

                // Passing the token to Task.Run too means a cancel before the task starts ends in
                // a cancellation exception, caught below; once running, stopping depends on
                // GatherMatches checking the token. When this await ends, the using-declared timer
                // is disposed, which stops the status polling.
                await Task.Run(() => DoMatchWork(token, progressReport, KitNumber.Text), token);
            }
            catch(Exception )
            {
                // Errors inside GatherMatches are logged by DoMatchWork and do not reach here, so
                // this catch sees task-level failures such as a cancel before the task starts.
                labelStatus.Text = "Error Gathering Matches.";
            }
			// Buttons are restored whether the gather finished or failed.
			buttonGatherMatches.IsEnabled = true;
			buttonCancel.IsEnabled = false;
            _cancelWork = null;
        }
        private void DoMatchWork(CancellationToken token, IProgress<ProgressClass> progressReport, string gmId)
        {
            try
            {
                m_GMParse.GatherMatches(token, progressReport, gmId);
            }
            catch (Exception ex)
            {
                // Appends to GEDmatchError.txt in the database folder instead of rethrowing, so
                // Matches_Clicked treats the run as finished normally.
                using (StreamWriter sw =
                new StreamWriter(Path.Combine(AppSettings.DBFolder, "GEDmatchError.txt"), true))
                {
                    sw.Write("Error Gathering GEDmatch Matches / " +
                       ex.Message +  ex.InnerException + " - " + ex.StackTrace );
                }
            }
        }
        /// <summary>
        /// Same pattern as Matches_Clicked but without the status timer or progress bar, and with a
        /// completion message; before any logon m_GMParse is null, the call in DoTreeWork throws,
        /// and the catch shows the error text.
        /// </summary>
        private async void Trees_Clicked(System.Object sender, System.EventArgs args)
        {
            try
            {
                buttonGatherMatches.IsEnabled = false;
                buttonCancel.IsEnabled = true;

                labelStatus.Text = "Gathering Trees 0 % Complete";
                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => { cancellationTokenSource.Cancel(); };

                var progressReport = new Progress<ProgressClass>(i =>
                {
                    float per = i.percent / 10;
                    labelStatus.Text = i.message + per.ToString() + "% Complete " + i.cnt.ToString() +
                       " of " + i.tot.ToString();
                });
                var token = cancellationTokenSource.Token;

                await Task.Run(() => DoTreeWork(token, progressReport), token);
                labelStatus.Text = "Gathering Trees completed.";
            }
            catch (Exception )
            {
                labelStatus.Text = "Gathering Trees in error.";
            }
            buttonGatherMatches.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            _cancelWork = null;
        }
        /// <summary>
        /// Runs on a timer thread every two seconds; the ICW entry is checked here but the
        /// Chromosome entry inside the main-thread callback, and both catch blocks swallow any
        /// exception so a failed read only skips that tick's update.
        /// </summary>
        void GetStatus(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (m_GMParse.PCValues["ICW"] != null)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        labelStatusICW.Text = m_GMParse.PCValues["ICW"].message;
                        if (m_GMParse.PCValues["ICW"].message.Length > 0)
                        {
                            labelStatusICW.IsVisible = true;
                            labelStatusICW.Text = m_GMParse.PCValues["ICW"].message;
                            if (m_GMParse.PCValues["ICW"].tot > 0)
                            {
                                DNAProgressICW.IsVisible = true;
                                // Multiplying by 1.0 forces floating division: cnt 30 of tot 120
                                // gives 0.25; the tot > 0 guard avoids dividing by zero.
                                DNAProgressICW.Progress = 1.0 * m_GMParse.PCValues["ICW"].cnt /
                                    m_GMParse.PCValues["ICW"].tot;
                            }
                        }
                        else
                        {
                            // An empty message hides the ICW label and bar and resets the bar to
                            // zero.
                            labelStatusICW.Text = "";
                            labelStatusICW.IsVisible = false;
                            DNAProgressICW.IsVisible = false;
                            DNAProgressICW.Progress = 0;
                        }
                    });
                }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        if (m_GMParse.PCValues["Chromosome"] != null)
                        {
                            if (m_GMParse.PCValues["Chromosome"].message.Length > 0)
                            {
                                labelStatusChromo.Text = m_GMParse.PCValues["Chromosome"].message;
                                labelStatusChromo.IsVisible = true;
                                if (m_GMParse.PCValues["Chromosome"].tot > 0)
                                {
                                    DNAProgressChromo.Progress = 1.0 * m_GMParse.PCValues["Chromosome"].cnt /
                                     m_GMParse.PCValues["Chromosome"].tot;
                                    DNAProgressChromo.IsVisible = true;
                                }
                            }
                            else
                            {
                                // Unlike the ICW branch, the chromosome bar keeps its last
                                // progress value when hidden.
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

        private void DoTreeWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            m_GMParse.GatherTrees(token, progressReport);
        }
        private async void Reset_Clicked(System.Object sender, System.EventArgs args)
        {
            // Null until the first Logon_Clicked.
            if (m_GMParse != null)
                m_GMParse.Reset();
        }
		/// <summary>
		/// Signals the token of whichever gather started last; the running work stops only as far
		/// as it checks that token.
		/// </summary>
		private async void Cancel_Clicked(System.Object sender, System.EventArgs args)
		{
			if (_cancelWork != null)
				_cancelWork();
		}
	}
}
