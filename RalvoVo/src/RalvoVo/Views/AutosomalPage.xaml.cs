/*
 * Sets up the Autosomal page and, when the shared active-menu value is "Autosomal", gives its menu
 * item blue and white colors in a navigation view model. Each of the two tap handlers creates its
 * target page on first use and keeps it. It then clears the app's navigation stack back to the
 * root page and pushes that kept page without animation. Any exception is appended to a text file
 * in the database folder.
 */
using System;
using System.IO;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using RalvoVo.Utilities;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AutosomalPage : ContentPage
    {
        ViewModels.NavigationViewModel nv;
        /// <summary>
        /// Kept after the first tap, so later taps push this same instance again.
        /// </summary>
        CLM3D cPage;
        CMA mPage;
        public AutosomalPage()
        {
            InitializeComponent();
            nv = new ViewModels.NavigationViewModel();
            if (Utilities.CommonFields.ActiveMenu == "Autosomal")
            {
                nv.AutosomalBackGroundColor = Color.Blue;
                nv.AutosomalNavTextColor = Color.White;
            }
        }
        private async void TpCLM3D_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (cPage == null)
                {
                    cPage = new CLM3D();
                }
                // Popping to root first leaves only the root page and the pushed page on the
                // stack.
                await Application.Current.MainPage.Navigation.PopToRootAsync(false);
                await Application.Current.MainPage.Navigation.PushAsync(cPage, false);
            }
            catch (Exception ex)
            {
                // Passing true appends to the file, so earlier error entries are kept.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "CLMError.txt"), true))
                {
                    sw.Write("Error Starting CLM - " + ex.Message + " / " + ex.StackTrace);
                }
            }

        }

        private async void TpCMA_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (mPage == null)
                {
                    mPage = new CMA();
                }
                await Application.Current.MainPage.Navigation.PopToRootAsync(false);
                await Application.Current.MainPage.Navigation.PushAsync(mPage, false);
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "CMAError.txt"), true))
                {
                    sw.Write("Error Starting CMA - " + ex.Message + " / " + ex.StackTrace);
                }
            }
        }
    }
}
