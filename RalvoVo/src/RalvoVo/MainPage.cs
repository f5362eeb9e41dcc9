/*
 * Root tabbed page: it copies the database folder and name from AppSettings, hides the navigation
 * bar and shows one Option tab.
 */
using System;

using Xamarin.Forms;
using RalvoVo.Views;

namespace RalvoVo
{
    public class MainPage : TabbedPage
    {
        public static bool subscribed = false;
        public string Token = "";

        private string folderPath = String.Empty;
        private string dBName = String.Empty;

        public MainPage()
        {
            // Copied once at construction, so later AppSettings changes are not picked up here.
            folderPath = AppSettings.DBFolder;
            dBName = AppSettings.DBName;

            NavigationPage.SetHasNavigationBar(this, false);
            var platform = Device.RuntimePlatform;

            // The root page of your application
            Children.Add(new Option { Title = "", Icon = "audienceCustom.png"});

            // The page title matches the first tab's title, which is an empty string here.
            Title = Children[0].Title;
        }
    }
}
