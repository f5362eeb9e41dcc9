/*
 * A Xamarin.Forms page offers two entries, scheduling and gather history, each opened by a tap
 * handler. Each handler builds its target page on the first tap and keeps it in a field for reuse.
 * It then pops navigation back to the root and pushes the cached page, both without animation.
 * Errors are appended to a text file in the app's database folder instead of being shown.
 */
using RalvoVo.Utilities;
using RalvoVo.ViewModels;
using Newtonsoft.Json;
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataPage : ContentPage
    {
        NavigationViewModel nv;
        SchedulingPage sPage;
        GatherHistory hPage;

        public DataPage()
        {
            InitializeComponent();

            nv = new NavigationViewModel();

            // The view model gets the highlight colors only when the active menu is "Data";
            // otherwise it keeps its defaults.
            if (CommonFields.ActiveMenu == "Data")
            {
                nv.DataBackGroundColor = Color.Blue;
                nv.DataNavTextColor = Color.White;

            }

            // The scheduling entry is hidden when the app settings do not allow scheduling.
            if (!AppSettings.CanSchedule)
                stackScheduling.IsVisible = false;
        }


        private void TpScheduling_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Later taps reuse the same page instance, so its state carries over between
                // visits.
                if (sPage == null)
                {
                    sPage = new SchedulingPage();
                }

                // Popping to the root first puts the pushed page directly above the root page.
                Application.Current.MainPage.Navigation.PopToRootAsync(false);
                Application.Current.MainPage.Navigation.PushAsync(sPage, false);
                
            }
            catch (Exception ex)
            {
                // With append set, each failure adds to the file instead of replacing it.
                using (StreamWriter outputFile = new StreamWriter(Path.Combine(AppSettings.DBFolder, "SchedulingError.txt"), append: true))
                {
                    outputFile.Write("Error Starting Scheduling - " + ex.Message + " / "  + ex.StackTrace ); 
                   
                }
            }
               
            
        }

        private void TpHistory_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (hPage == null)
                {
                    hPage = new GatherHistory();
                }

                Application.Current.MainPage.Navigation.PopToRootAsync(false);
                
                Application.Current.MainPage.Navigation.PushAsync(hPage,false);

            }
            catch (Exception ex)
            {
                // This handler logs to its own file, separate from the scheduling errors.
                using (StreamWriter outputFile = new StreamWriter(Path.Combine(AppSettings.DBFolder, "GatherHistory.txt"), append: true))
                {
                    outputFile.Write("Error Starting Gather History - " + ex.Message + " / " + ex.StackTrace);

                }
            }


        }
    
    }
}
