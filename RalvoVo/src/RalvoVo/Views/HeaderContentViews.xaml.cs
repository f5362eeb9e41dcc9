/*
 * Builds a header view from its XAML and disables three buttons when the application settings
 * report a "Demo" user level.
 */
using RalvoVo.CustomRenderer;
using RalvoVo.ViewModels;


using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HeaderContentViews : ContentView
    {
        public HeaderContentViews()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which creates the buttons; any other level leaves
            // them as the XAML sets them.
            if (AppSettings.UserLevel == "Demo")
            {
                btnData.IsEnabled = false;
                btnGather.IsEnabled = false;
                btnPeople.IsEnabled = false;
            }
        }
    }
}
