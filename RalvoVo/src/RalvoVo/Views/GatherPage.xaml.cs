/*
 * Each tap handler lazily creates one page in a static field, then calls for the main navigation
 * stack to return to its root and pushes that page, both without animation. Because the fields are
 * static, every GatherPage shares the cached pages, so their state persists across visits. The pop
 * and push calls are not awaited.
 */
using RalvoVo.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    
    public partial class GatherPage : ContentPage
	{
        NavigationViewModel vm;
        /// <summary>
        /// Each cached page sits in a static field, so one instance is reused by every GatherPage
        /// for as long as the app runs.
        /// </summary>
        static AncestryGather ancgPage;
        static Meand23Page mePage;
        static FTDNA fPage;
        static MHGather mhPage;
        static MHGather mh2Page;
        static GEDmatch gPage;

        public GatherPage ()
		{
			try
            {
                InitializeComponent();
            }
            catch(Exception)
            {
            }            
        }

        void TpAncestry_Tapped(object sender, EventArgs e)
        {
            try
            {
                // The page is built only on the first tap. Later taps push the same instance.
                if (ancgPage == null)
                    ancgPage = new AncestryGather();

                // Popping to root before pushing means the tapped page replaces any gathered page
                // already shown, instead of stacking on top of it.
                Application.Current.MainPage.Navigation.PopToRootAsync(false);
                Application.Current.MainPage.Navigation.PushAsync(ancgPage, false);  
            }
            catch(Exception)
            {
            }
        }

        void Tp23Adme_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (mePage == null)
                {
                    mePage = new Meand23Page();
                }

                Application.Current.MainPage.Navigation.PopToRootAsync(false);
                Application.Current.MainPage.Navigation.PushAsync(mePage, false);
            }
            catch(Exception)
            {
            }
        }

        void TpFtdna_Tapped(object sender, EventArgs e)
        {
            if (fPage == null)
            {
                fPage = new FTDNA();

            }

            Application.Current.MainPage.Navigation.PopToRootAsync(false);
            Application.Current.MainPage.Navigation.PushAsync(fPage, false);
        }

        void TpMyherritage_Tapped(object sender, EventArgs e)
        {
            if (mhPage == null)
                mhPage = new MHGather();

            // On macOS, only the top page is popped. Other platforms return to root, as the other
            // handlers do.
            if (Device.RuntimePlatform!=Device.macOS)
                Application.Current.MainPage.Navigation.PopToRootAsync(false);
            else
                Application.Current.MainPage.Navigation.PopAsync(false);

            Application.Current.MainPage.Navigation.PushAsync(mhPage, false);
        }

        void TpMyHeritage_Tapped(object sender, EventArgs e)
        {
            // This handler keeps its own cached MHGather, separate from mhPage, so the two
            // handlers hold independent page state.
            if (mh2Page == null)
                mh2Page = new MHGather();
            
            Application.Current.MainPage.Navigation.PopToRootAsync(false);
            Application.Current.MainPage.Navigation.PushAsync(mh2Page, false);
        }

        void TpGEDmatch_Tapped(object sender, EventArgs e)
        {
            if (gPage == null)
                gPage = new GEDmatch();

            Application.Current.MainPage.Navigation.PopToRootAsync(false);
            Application.Current.MainPage.Navigation.PushAsync(gPage, false);
        }
    }
}
