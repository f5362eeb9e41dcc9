/*
 * Master-detail page whose detail starts on the Ancestry view.
 */
using ElvoNo.CLM3D;
using RalvoVo.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : MasterDetailPage
    {
        public MenuPage()
        {
            InitializeComponent();
            // The NavigationPage wrapper gives the Ancestry view a stack to push pages onto.
            Detail = new NavigationPage(new RalvoVo.Views.Ancestry());
        }
    }
}
