/*
 * Backs a settings page that edits where the database lives and controls a local web service tied
 * to a token. The constructor copies the stored name and folder into the entries and sets button
 * states from AppSettings.Token and AppSettings.GFLocal. The handlers then write back into the
 * shared AppSettings object. The text-changed handlers, Save and Fix Database raise
 * AppSettings.initDB. The start handler creates AppSettings.GFLocal on first use, and the stop
 * handler calls Stop on that same instance.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WPFFolderBrowser;
using DatabaseCore;
using System.Net.Http;
using Newtonsoft.Json;
using DNAParse;
using Plugin.FilePicker;
using ElvoNo.CLM3D;
using System.Diagnostics;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        string MacVersion = string.Empty;
        public SettingsPage()
        {
            InitializeComponent();

            try
            {
                if (Device.RuntimePlatform == Device.macOS)
                {
                }
                // The folder and name entries and the folder picker are enabled only when running
                // on WPF.
                if (Device.RuntimePlatform == "WPF")
                {
                    Folder.IsEnabled = true;
                    DBName.IsEnabled = true;
                    btnFolderPicker.IsEnabled = true;
                }



                DBName.Text = AppSettings.DBName;
                Folder.Text = AppSettings.DBFolder;

                labelWebStatus.IsVisible = true;
                // An empty token disables Start and shows the offline text; with a token, the
                // buttons follow whether GFLocal exists and reports Running.
                if (AppSettings.Token.Length > 0)
                {
                    if (AppSettings.GFLocal != null && AppSettings.GFLocal.Running)
                    {
                        labelWebStatus.Text = "Click Stop to Stop Web Site.";
                        btnStartServer.IsEnabled = false;
                        btnStopServer.IsEnabled = true;
                    }
                    else
                    {
                        labelWebStatus.Text = "Click Start to Start Web Site.";
                        btnStartServer.IsEnabled = true;
                        btnStopServer.IsEnabled = false;
                    }
                }
                else
                {
                    labelWebStatus.Text = "Bridge feature is currently offline.";
                    btnStartServer.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Serializes data to a JSON body, blocks until the POST completes and parses the response
        /// body into a dynamic object; a new HttpClient is created and disposed on each call.
        /// Waiting on the task rethrows a failed request as an AggregateException.
        /// </summary>
        public static dynamic PostAsJsonAsync(string url, dynamic data)
        {
            using var httpClient = new HttpClient();
            var json = JsonConvert.SerializeObject(data);
            var content = new StringContent(json);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            var task = httpClient.PostAsync(url, content);
            task.Wait();
            using var response = task.Result;
            string jsonMessage = response.Content.ReadAsStringAsync().Result;
            return JsonConvert.DeserializeObject(jsonMessage);
        }

        /// <summary>
        /// Each text change stores the new folder, saves GalveTra.Properties.Settings.Default and
        /// raises initDB.
        /// </summary>
        private async void Folder_Changed(object sender, TextChangedEventArgs e)
        {
            AppSettings.DBFolder = e.NewTextValue;
            GalveTra.Properties.Settings.Default.Save();
            AppSettings.initDB = true;
        }

        /// <summary>
        /// Same steps as Folder_Changed, for the database name.
        /// </summary>
        private async void DB_Changed(object sender, TextChangedEventArgs e)
        {
            AppSettings.DBName = e.NewTextValue;
            GalveTra.Properties.Settings.Default.Save();
            AppSettings.initDB = true;
        }

        /// <summary>
        /// Rebuilds the database at the stored name and folder: DBManager exports to DBFolder,
        /// initDB is called with false, then RefreshDB runs. Any exception becomes an alert naming
        /// both values.
        /// </summary>
        async void OnFixDatabase(object sender, EventArgs args)
        {
            try
            {
                AppSettings.initDB = true;
                DBManager db = new DBManager();
                db.ExportDir = AppSettings.DBFolder;
                db.initDB(AppSettings.DBName, false);
                db.RefreshDB();
            }
            catch
            {
                await DisplayAlert("Fix Database Error", "We were not able to fix the database " + AppSettings.DBName + " in " + AppSettings.DBFolder + ".  Please change the folder using settings below.", "OK");
            }

        }

        async void OnFolderClicked(object sender, EventArgs args)
        {
            try
            {
                WPFFolderBrowserDialog folderBrowser = new WPFFolderBrowserDialog();
                folderBrowser.InitialDirectory = AppSettings.DBFolder;
                // ShowDialog returns bool?, so only an explicit true copies the chosen path;
                // setting Folder.Text raises the entry's TextChanged event.
                if (folderBrowser.ShowDialog() == true)
                {
                    Folder.Text = folderBrowser.FileName;
                }
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught, and its full text, stack trace
                // included, is shown.
                labelStatus.IsVisible = true;
                labelStatus.Text = ex.ToString();
            }
        }

        async void OnOpenFolderClicked(object sender, EventArgs args)
        {
            try
            {
                // Both fields blank gives "-Please select folder to create database\n-Please
                // provide database name"; a blank folder alone gives only the first line.
                // Whichever field is filled is still stored.
                string errorText = "";
                string dbname = DBName.Text.Trim();
                string dbfolder = Folder.Text.Trim();
                if (!string.IsNullOrEmpty(dbfolder))
                {
                    AppSettings.DBFolder = dbfolder;
                }
                else
                {
                    errorText =  "-Please select folder to create database\n";
                }
                if (!string.IsNullOrEmpty(dbname))
                {
                    AppSettings.DBName = dbname;
                }
                else
                {
                    errorText += "-Please provide database name";
                }
                if (!errorText.Trim().Equals(String.Empty))
                {
                    labelStatus.IsVisible = true;
                    labelStatus.Text = errorText;
                }
                else
                {
                    // Folder.Text is stored as typed, replacing the trimmed value set above; with
                    // UseShellExecute the path is handed to the shell's open verb.
                    AppSettings.DBFolder = Folder.Text;
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = @AppSettings.DBFolder,
                        UseShellExecute = true,
                        Verb = "open"
                    });
                }
            }
            catch (Exception ex)
            {
                labelStatus.IsVisible = true;
                labelStatus.Text = ex.Message;
            }
        }

        private void BtnStartServer_Clicked(object sender, EventArgs e)
        {
            try
            {
                // GFLocal is created with port 8080 only if none exists yet, so a stopped instance
                // is reused on the next Start.
                if (AppSettings.GFLocal == null) AppSettings.GFLocal = new GFLocal("8080");
                AppSettings.GFLocal.Start(AppSettings.Token, "8080");

                btnStartServer.IsEnabled = false;
                btnStopServer.IsEnabled = true;

            }
            catch (Exception ex)
            {
                // On failure, Start is disabled, Stop keeps its previous state and the exception
                // is dropped.
                btnStartServer.IsEnabled = false;
            }
        }

        private void BtnStopServer_Clicked(object sender, EventArgs e)
        {
            // Calls Stop on the instance stored by the start handler or found at construction; a
            // null GFLocal here throws NullReferenceException.
            AppSettings.GFLocal.Stop();
            btnStartServer.IsEnabled = true;
            btnStopServer.IsEnabled = false;
        }

        async void BtnSave_Clicked(object sender, EventArgs e)
        {

            // Copies the entry texts untrimmed, unlike Open Folder.
            AppSettings.DBName = DBName.Text;
            AppSettings.DBFolder = Folder.Text;
            // SaveSettings copies AppSettings into the settings before writing them; the new
            // place gets its database when Home is shown next.
            AppSettings.SaveSettings();
            AppSettings.initDB = true;
        }
    }
}
