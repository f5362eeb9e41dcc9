/*
 * Runs the WPF application's startup sequence in order: an online version check that may offer an
 * installer and shut down, then a carry-over of user settings after an upgrade, then a per-user
 * registry entry for this executable, and finally a splash screen held for a minimum time while
 * the main window is built. Every step except the splash and window creation is wrapped in a catch
 * that ignores failures, so a network, settings or registry error never stops startup.
 */
using System;
using System.Data;
using System.Windows;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;
using System.Windows.Interop;
using GalveTra;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace GalveTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static System.Threading.Mutex appMutex;
        /// <summary>
        /// Milliseconds the splash stays visible at minimum.
        /// </summary>
        private const int MINIMUM_SPLASH_TIME = 2500;
        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before the splash is shown, so any update prompt appears before the splash.
            CheckAppUpdate();

            try
            {
                // The flag is cleared and saved after Upgrade copies the previous version's user
                // settings, so the copy happens once per installed version.
                if (GalveTra.Properties.Settings.Default.UpdateRequired)
                {
                    GalveTra.Properties.Settings.Default.Upgrade();
                    GalveTra.Properties.Settings.Default.UpdateRequired = false;
                    GalveTra.Properties.Settings.Default.Save();
                }
            }
            catch
            {
            }

            try
            {
                String exename = Assembly.GetExecutingAssembly().Location;
                exename = Path.GetFileName(exename);
                EnsureBrowserEmulationEnabled(exename);
            }
            catch
            {
            }

            var splashScreen = new SplashScreen();

            splashScreen.Show();

            Stopwatch sw = new Stopwatch();

            // Only the time from here to the built MainWindow counts toward the minimum.
            sw.Start();

            // allow all initialization code to run
            base.OnStartup(e);

            var mainWindow = new MainWindow();

            sw.Stop();

            // For example, if the window takes 800 ms to build, 2500 - 800 = 1700 ms of sleep
            // follows; at 2500 ms or more, no sleep happens.
            int remainingTimeToShowSplash = MINIMUM_SPLASH_TIME - (int)sw.ElapsedMilliseconds;

            if (remainingTimeToShowSplash > 0)
            {
                // pad out the splash screen to its min show time
                System.Threading.Thread.Sleep(remainingTimeToShowSplash);
            }

            splashScreen.Close();
        }

        /// <summary>
        /// Adds a DWORD under the current user's FEATURE_BROWSER_EMULATION key, named after the
        /// executable, or removes it when uninstall is true.
        /// </summary>
        public static void EnsureBrowserEmulationEnabled(string exename = "AlnoTro.exe", bool uninstall = false)

        {

            try

            {

                // On a 64-bit OS the path has no Wow6432Node segment; on a 32-bit OS it does.
                var modeName = Environment.Is64BitOperatingSystem ? "" : "Wow6432Node\\";

                var subKey = @"Software\" + modeName + @"Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

                // If the key does not exist, OpenSubKey yields null and the next call throws,
                // which the outer catch silently absorbs.
                using (var featureControl = Registry.CurrentUser.OpenSubKey(subKey, true))
                {

                    if (!uninstall)
                    {
                        var value = featureControl.GetValue(exename);

                        // An existing value is left as it is, so a setting already present for
                        // this executable is never overwritten.
                        if (value is null)

                            featureControl.SetValue(exename, 11001, RegistryValueKind.DWord);

                    }

                    else

                    {
                        featureControl.DeleteValue(exename);
                    }
                }
            }

            catch { }
        }
        private void CheckAppUpdate()
        {
            try
            {
                // Compared against two published versions: a stable one and a beta one.
                var thisVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;

                dynamic settingParam = new System.Dynamic.ExpandoObject();
                settingParam.SettingKey = "DGC3";

                dynamic settingParamBeta = new System.Dynamic.ExpandoObject();
                settingParamBeta.SettingKey = "DGC3_Beta";


                var version = PostAsJsonAsync("https://settings-service.example/Setting/QuerySystem", settingParam);
                var versionBeta = PostAsJsonAsync("https://settings-service.example/Setting/QuerySystem", settingParamBeta);


                var versionCheck = new Version(version.Data.ToString());
                var versionCheckBeta = new Version(versionBeta.Data.ToString());

                // For example, with this version 3.1 and stable 3.1 but beta 3.2, the first two
                // tests fail and the beta prompt is shown. When this version is newer than both,
                // no branch runs. A missing or unparsable Data value throws and is ignored by the
                // catch.
                if (thisVersion == versionCheck && thisVersion >= versionCheckBeta)
                {
                    // they are the same and no newer beta is out
                }
                else if (thisVersion < versionCheck) // newer version found
                  {
                    var result = MessageBox.Show("AlnoTro software has a new version " + versionCheck + " available to download. Click OK to install the updated version now or cancel to stay on version " + thisVersion + ".", "Update Available", MessageBoxButton.OKCancel);

                    if (result == MessageBoxResult.OK)
                    {
                        Process.Start("https://www.AlnoTro.com/App3/AlnoTroInstaller.msi");
                        Application.Current.Shutdown();
                    }
                }
                else if (thisVersion < versionCheckBeta) // newer beta version found
                {
                    var result = MessageBox.Show("AlnoTro software has a new beta " + versionCheckBeta + " available to download. Click OK to install the updated version now or cancel to stay on version " + thisVersion + ".", "Update Available", MessageBoxButton.OKCancel);

                    if (result == MessageBoxResult.OK)
                    {
                        Process.Start("https://www.AlnoTro.com/App3/Beta/AlnoTroInstaller.msi");
                        Application.Current.Shutdown();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Blocks on the POST despite its name, and parses the body as dynamic JSON whatever the
        /// HTTP status code.
        /// </summary>
        public static dynamic PostAsJsonAsync(string url, dynamic data)

        {

            using var httpClient = new HttpClient();

            var content = new StringContent(JsonConvert.SerializeObject(data));

            // Replaces the default text/plain content type that StringContent sets.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var task = httpClient.PostAsync(url, content);

            task.Wait();

            using var response = task.Result;

            var rawResponse = response.Content.ReadAsStringAsync().Result;

            return JsonConvert.DeserializeObject<dynamic>(rawResponse);


        }
    }
}
