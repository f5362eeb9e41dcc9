/*
 * Backs the app's navigation bar. It exposes a text colour and a background colour per menu entry
 * for binding, plus commands that switch top-level pages. Each command records its menu name in
 * CommonFields.ActiveMenu, clears the modal and navigation stacks, then pushes a fresh page. On
 * construction the view model paints the buttons plain and then highlights the one named by
 * ActiveMenu, so the highlight reflects whichever command ran last before this instance was built.
 */
using System.Threading.Tasks;
using RalvoVo.Utilities;
using Xamarin.Forms;
using RalvoVo.Views;
using System.Diagnostics;
using System;

namespace RalvoVo.ViewModels
{
    public class NavigationViewModel : BaseViewModel
    {
        /// <summary>
        /// Order matters: NavButtonStyle resets the buttons first, then NavButtonCurrentStatus
        /// overrides the active one. Swapped, the reset would erase the highlight. Errors are only
        /// logged, leaving the colours as set so far.
        /// </summary>
        public NavigationViewModel()
        {
            try
            {
                NavButtonStyle();
                NavButtonCurrentStatus();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
        }

        #region Color images

        /// <summary>
        /// Each setter raises PropertyChanged with a hard-coded name that must match the property
        /// name exactly, or bindings to it stop updating. No equality check is made, so assigning
        /// the same colour still notifies.
        /// </summary>
        Color homeBackColor;
        public Color HomeBackGroundColor
        {
            get { return homeBackColor; }
            set
            {
                homeBackColor = value;
                OnPropertyChanged("HomeBackGroundColor");
            }
        }

        Color homeNavTextColor;
        public Color HomeNavTextColor
        {
            get { return homeNavTextColor; }
            set
            {
                homeNavTextColor = value;
                OnPropertyChanged("HomeNavTextColor");
            }
        }

        Color gatherBackColor;
        public Color GatherBackGroundColor
        {
            get { return gatherBackColor; }
            set
            {
                gatherBackColor = value;
                OnPropertyChanged("GatherBackGroundColor");
            }
        }

        Color gatherNavTextColor;
        public Color GatherNavTextColor
        {
            get { return gatherNavTextColor; }
            set
            {
                gatherNavTextColor = value;
                OnPropertyChanged("GatherNavTextColor");
            }
        }

        Color autosomalBackColor;
        public Color AutosomalBackGroundColor
        {
            get { return autosomalBackColor; }
            set
            {
                autosomalBackColor = value;
                OnPropertyChanged("AutosomalBackGroundColor");
            }
        }

        Color autosomalNavTextColor;
        public Color AutosomalNavTextColor
        {
            get { return autosomalNavTextColor; }
            set
            {
                autosomalNavTextColor = value;
                OnPropertyChanged("AutosomalNavTextColor");
            }
        }

        Color peopleNavTextColor;
        public Color PeopleNavTextColor
        {
            get { return peopleNavTextColor; }
            set
            {
                peopleNavTextColor = value;
                OnPropertyChanged("PeopleNavTextColor");
            }
        }

        Color peopleBackColor;
        public Color PeopleBackGroundColor
        {
            get { return peopleBackColor; }
            set
            {
                peopleBackColor = value;
                OnPropertyChanged("PeopleBackGroundColor");
            }
        }

        Color dataNavTextColor;
        public Color DataNavTextColor
        {
            get { return dataNavTextColor; }
            set
            {
                dataNavTextColor = value;
                OnPropertyChanged("DataNavTextColor");
            }
        }

        Color dataBackColor;
        public Color DataBackGroundColor
        {
            get { return dataBackColor; }
            set
            {
                dataBackColor = value;
                OnPropertyChanged("DataBackGroundColor");
            }
        }

        Color ftDNATextColor;
        public Color FTDNANavTextColor
        {
            get { return ftDNATextColor; }
            set
            {
                ftDNATextColor = value;
                OnPropertyChanged("FTDNANavTextColor");
            }
        }

        Color ftDNABackColor;
        public Color FTDNABackGroundColor
        {
            get { return ftDNABackColor; }
            set
            {
                ftDNABackColor = value;
                OnPropertyChanged("FTDNABackGroundColor");
            }
        }

        #endregion 

        #region Navigation
        /// <summary>
        /// Pops every modal page without animation, re-reading ModalStack.Count on each pass until
        /// it is zero. Only then does it trim the navigation stack to its root, so nothing modal
        /// remains above the page pushed next.
        /// </summary>
        async Task CleanupStacks()
        {
            while (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
                await Application.Current.MainPage.Navigation.PopModalAsync(false);

            await Application.Current.MainPage.Navigation.PopToRootAsync(false);
        }

        /// <summary>
        /// The getter builds a new Command on every read. ActiveMenu is set before the new HomePage
        /// is constructed, so code that reads it while building the page already sees "Home". The
        /// stack ends as root plus HomePage, and failures are logged and swallowed.
        /// </summary>
        public Command  HomeCommand
        {
            get
            {

                return new Command(async () => {
                        try
                        {
                        CommonFields.ActiveMenu = "Home";
                            await CleanupStacks();
                            await Application.Current.MainPage.Navigation.PushAsync(new HomePage(), false);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }
                    });


            }
        }

        /// <summary>
        /// Same sequence as HomeCommand with "Gather" and GatherPage; the literal must equal
        /// CommonFields.Gather for the Gather button to light up.
        /// </summary>
        public Command GatherCommand
        {
            get
            {

                return new Command(async () => {
                       
                        try
                        {
                        CommonFields.ActiveMenu = "Gather";
                            await CleanupStacks();
                            await Application.Current.MainPage.Navigation.PushAsync(new GatherPage(), false);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }
                    });
            }
        }

        /// <summary>
        /// Same sequence for AutosomalPage; "Autosomal" must equal CommonFields.Autosomal.
        /// </summary>
        public Command AutosomalCommand
        {
            get
            {

                return new Command(async () => {
                        try
                        {
                            CommonFields.ActiveMenu = "Autosomal";
                            await CleanupStacks();
                            await Application.Current.MainPage.Navigation.PushAsync(new AutosomalPage(), false);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }
                    });
            }
        }

        /// <summary>
        /// Same sequence for PeoplePage, recording "People".
        /// </summary>
        public Command PeopleCommand
        {
            get
            {

                return new Command(async () => {
                       
                        try
                        {
                        CommonFields.ActiveMenu = "People";
                            await CleanupStacks();
                            await Application.Current.MainPage.Navigation.PushAsync(new PeoplePage(), false);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }
                    });
            }
        }

        /// <summary>
        /// Same sequence for DataPage, recording "Data".
        /// </summary>
        public Command DataCommand
        {
            get
            {

                return new Command(async () => {
                       
                        try
                        {
                        CommonFields.ActiveMenu = "Data";
                            await CleanupStacks();
                            await Application.Current.MainPage.Navigation.PushAsync(new DataPage(), false);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }
                    });
            }
        }

        /// <summary>
        /// Does nothing when AppSettings.UserLevel is "Demo", the value of CommonFields.Demo, and
        /// shows no message. Otherwise it clears ActiveMenu, which then matches none of the menu
        /// names, so a NavigationViewModel built afterwards highlights no button.
        /// </summary>
        public Command SettingsCommand
        {
            get
            {

                return new Command(async () => {
                       
                    try
                    {
                    if (AppSettings.UserLevel != "Demo")
                        {
                            CommonFields.ActiveMenu = string.Empty;
                            await CleanupStacks();
                            await Application.Current.MainPage.Navigation.PushAsync(new SettingsPage(), false);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                });
            }
        }

        #endregion

        #region Nav Button Listing

        /// <summary>
        /// Resets Home, Gather, Autosomal, People and Data to black text on a transparent
        /// background, the baseline that NavButtonCurrentStatus then overrides for one entry.
        /// </summary>
        public void NavButtonStyle()
        {
            try
            {
                HomeNavTextColor = Color.Black;
                HomeBackGroundColor = Color.Transparent;
                GatherNavTextColor = Color.Black;
                GatherBackGroundColor = Color.Transparent;
                AutosomalNavTextColor = Color.Black;
                AutosomalBackGroundColor = Color.Transparent;
                PeopleNavTextColor = Color.Black;
                PeopleBackGroundColor = Color.Transparent;
                DataNavTextColor = Color.Black;
                DataBackGroundColor = Color.Transparent;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Compares ActiveMenu to each menu name with ordinal, case-sensitive ==; since it holds
        /// one value, at most one branch runs. For example, an ActiveMenu of "People" sets only the
        /// People pair to #585EA4 with white text, and the others keep NavButtonStyle's values. An
        /// empty ActiveMenu, as at start-up or after Settings, matches none.
        /// </summary>
        public void NavButtonCurrentStatus()
        {
            try
            {
                // Parsed on each call; an unparseable BlueColorString would give a default Color
                // rather than an exception.
                Color activeBackColor = CommonUtility.ConvertStringToColor(CommonFields.BlueColorString);
                if (CommonFields.ActiveMenu == CommonFields.Home)
                {
                    HomeBackGroundColor = activeBackColor;
                    HomeNavTextColor = Color.White;
                }
                if (CommonFields.ActiveMenu == CommonFields.Gather)
                {
                    GatherBackGroundColor = activeBackColor;
                    GatherNavTextColor = Color.White;
                }
                if (CommonFields.ActiveMenu == CommonFields.Autosomal)
                {
                    AutosomalBackGroundColor = activeBackColor;
                    AutosomalNavTextColor = Color.White;
                }
                if (CommonFields.ActiveMenu == CommonFields.People)
                {
                    PeopleBackGroundColor = activeBackColor;
                    PeopleNavTextColor = Color.White;
                }
                if (CommonFields.ActiveMenu == CommonFields.Data)
                {
                    DataBackGroundColor = activeBackColor;
                    DataNavTextColor = Color.White;
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
        }

        #endregion 
    }
}
