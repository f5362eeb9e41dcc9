/*
 * Sets up the root page: iOS gets a bare MainPage, while other platforms wrap it in a
 * NavigationPage whose disappearance stops AppSettings.GFLocal and quits the app.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo
{
    public partial class App : Application
    {
        public static bool UseMockDataStore = true;
        public static string BackendUrl = "https://localhost:5000";

        public App()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);

            if (Device.RuntimePlatform == Device.iOS)
                MainPage = new MainPage();
            else
            {
                try
                {
                    MainPage = new NavigationPage(new MainPage());
                    MainPage.Disappearing += MainPage_Disappearing;
                }
                catch { }
            }
        }

        void MainPage_Disappearing(object sender, EventArgs e)
        {
            // A null GFLocal is skipped, and Stop is called only while it reports Running, so that
            // it is stopped before Quit ends the app.
            if (AppSettings.GFLocal != null && AppSettings.GFLocal.Running)
                AppSettings.GFLocal.Stop();
            Quit();
        }
    }
}
