/*
 * Shows a welcome message with the entry assembly's version and, for users whose level is not
 * "Demo", prepares the database folder and starts database setup. Demo users get a fixed message,
 * and the folder, menu, database and settings controls are hidden. For other users the folder is
 * created if needed and probed for write access, and then setup runs off the UI thread while
 * AppSettings.initDB is true. Setup clears that flag on success, so later instances of the page
 * skip it, and every label change from the background is sent through the main thread.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalvoVo.Utilities;
using System.Security;
using RalvoVo.ViewModels;
using DatabaseCore;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : ContentPage
    {

        private NavigationViewModel vm;

        public HomePage()
        {
            string version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            InitializeComponent();
            vm = new NavigationViewModel();


            // The level string must match "Demo" exactly; any other value, including null, takes
            // the full path below.
            if (AppSettings.UserLevel == "Demo")
            {
                lblWelcome.Text = "Welcome to the CyriTix Demo " + version + "."; ;
                lblFolder.Text = "You are currently using the demo data.  To unlock use with your own data, log in as a subscribed user.";
                lblMenu.IsVisible = false;
                lblDB.IsVisible = false;
                SettingsLink.IsVisible = false;
                FileLink.IsVisible = false;
            }
            else
            {
                lblWelcome.Text = "Welcome to the CyriTix " + version + ".";
                lblFolder.Text = "You are currently storing your data in " + AppSettings.DBFolder + " in database file " + AppSettings.DBName;
                
                try
                {
                    // CreateDirectory also creates any missing parent folders of the configured
                    // path.
                    if (!System.IO.Directory.Exists(AppSettings.DBFolder))
                    {
                        System.IO.Directory.CreateDirectory(AppSettings.DBFolder);
                    }

                    // Code access security checks are empty on .NET (IsSubsetOf is always false), so
                    // the folder is checked by writing a file to it.
                    try
                    {
                        // Probe file: a random name, a buffer size of 1 and DeleteOnClose, so
                        // Dispose removes it at once. Other IO errors skip the inner catch and
                        // reach the outer handler, which skips CheckDatabase.
                        System.IO.File.Create(System.IO.Path.Combine(AppSettings.DBFolder, System.IO.Path.GetRandomFileName()), 1, System.IO.FileOptions.DeleteOnClose).Dispose();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        DisplayAlert("No Permissions", "You do not have permission to write to the folder" + AppSettings.DBFolder + ".  Please change the folder using settings below.", "OK");
                    }
                    // This still runs after a permission alert, because that alert does not leave
                    // the try block.
                    CheckDatabase();
                }
                catch (Exception ex)
                {
                    DisplayAlert("Error checking folder", "We were not able to check status of folder " + AppSettings.DBFolder + ".  Please confirm you have permission and can write to this folder and retry.", "OK");
                }
            }

        }

        private void CheckDatabase()
        {
            if (AppSettings.initDB)
            {
                Device.BeginInvokeOnMainThread(() => lblDB.Text = "Starting Database Init");
                // Task.Run moves the work to a pool thread so the constructor returns without
                // waiting for setup.
                Task.Run(() => CheckDatabaseAsync());
            }
            else
            {
                lblDB.IsVisible = false;
            }
        }

        private async void CheckDatabaseAsync()
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lblDB.Text = "Attempting to open Database.  If this shows for more than a few minutes, please contact support.";
                    lblDB.TextColor = CommonFields.GreenColor;
                });

                DBManager db = new DBManager();
                // The export folder is set before initDB so that both use the same configured
                // folder.
                db.ExportDir = AppSettings.DBFolder;

                // This blocks only the pool thread for one second, so the UI stays responsive
                // while the "Attempting" text is shown.
                System.Threading.Thread.Sleep(1000);

                await Task.Run(() => db.initDB(AppSettings.DBName, true));


                Device.BeginInvokeOnMainThread(() =>
                {
                    lblDB.Text = "Database Available";
                    lblDB.TextColor = CommonFields.GreenColor;
                });

                // The flag is cleared only on success, so after a failure the next HomePage tries
                // again.
                AppSettings.initDB = false;
            }
            catch(Exception ex)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lblDB.Text = "Can not open Database";
                    lblDB.TextColor = CommonFields.RedColor;
                });
            }
        }


        async void OnOpenFolderClicked(object sender, EventArgs args)
        {
            try
            {
                // With UseShellExecute and the "open" verb, the folder path goes to the operating
                // system shell. Any failure is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                { FileName = AppSettings.DBFolder, UseShellExecute = true, Verb = "open" });
            }
            catch { }
        }

        async void OnOpenSettings(object sender, EventArgs args)
        {
            try
            {
                CommonFields.ActiveMenu = string.Empty;

                // Popping to the root first leaves Settings directly above the root page, and both
                // steps run without animation.
                await Application.Current.MainPage.Navigation.PopToRootAsync(false);
                await Application.Current.MainPage.Navigation.PushAsync(new SettingsPage(), false);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
