/*
 * Code-behind for a people menu page whose tap handlers each clear the main navigation stack back
 * to its root page and then push one target page, both without animation. The surname search and
 * WikiTree pages are created on their first tap, kept in fields and reused. The kit search page is
 * new on every tap. Any exception caught while starting a page is appended to a text file in
 * AppSettings.DBFolder.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using System.IO;
using RalvoVo.Views.People;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PeoplePage : ContentPage
    {
        /// <summary>
        /// Navigation view model built per page instance. Its colours change only when this page is
        /// built while People is the active menu.
        /// </summary>
        private ViewModels.NavigationViewModel nv;
        /// <summary>
        /// Cached target pages, created on their first tap and reused afterwards, so their state
        /// survives later visits.
        /// </summary>
        private SurnameSearch sPage;
        private GatherHistory hPage;
        private WikiTreePage wPage;

        public PeoplePage()
        {
            InitializeComponent();

            nv = new ViewModels.NavigationViewModel();

                // For any other active menu, the colours keep the view model's own defaults.
                if (Utilities.CommonFields.ActiveMenu == "People")  // Setting the netbutton bar color for Active Menu
                {
                    nv.DataBackGroundColor = Color.Blue;
                    nv.DataNavTextColor = Color.White;
                }

        }

        private void TpSurnameSearch_Tapped(object sender, EventArgs e)
        {
            
            try
            {
                if (sPage == null)
                {
                    sPage = new SurnameSearch();
                }
                // The pop runs before the push, so the stack ends as the root page plus the one
                // target page.
                Application.Current.MainPage.Navigation.PopToRootAsync(false);
                Application.Current.MainPage.Navigation.PushAsync(sPage, false);

            }
            catch (Exception ex)
            {
                // Opened in append mode, so each failure is added to the file rather than
                // replacing it.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "SurnameError.txt"), true))
                {
                    sw.Write("Error Starting Surname Search - " + ex.Message + " / " + ex.StackTrace);
                }
            }

        }

        private void TpAncestorsSearch_Tapped(object sender, EventArgs e)
        {
            try
            {

            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestorsSearchError.txt"), true))
                {
                    sw.Write("Error Starting Ancestors- " + ex.Message + " / " + ex.StackTrace);
                }
            }

        }

        private void TpWikiTree_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (wPage == null)
                    wPage = new WikiTreePage();


                Application.Current.MainPage.Navigation.PopToRootAsync(false);
                Application.Current.MainPage.Navigation.PushAsync(wPage, false);

            }
            catch (Exception ex)
            {
                // WikiTree failures go to the same file, with the same message, as the ancestors
                // handler.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestorsSearchError.txt"), true))
                {
                    sw.Write("Error Starting Ancestors- " + ex.Message + " / " + ex.StackTrace);
                }
            }

        }

        private void TpKits_Tapped(object sender, EventArgs e)
        {
            try
            {
                Application.Current.MainPage.Navigation.PopToRootAsync(false);
                // A fresh KSKitSearch on each tap, so no search state carries over from an earlier
                // visit.
                Application.Current.MainPage.Navigation.PushAsync(new KSKitSearch(), false);
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "KitSearchError.txt"), true))
                {
                    sw.Write("Error Starting KitSearch- " + ex.Message + " / " + ex.StackTrace);
                }
            }
        }
    }
}
