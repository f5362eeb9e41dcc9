/*
 * Content page whose constructor only loads the layout declared in its XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterDetailPageDetail : ContentPage
    {
        public MasterDetailPageDetail()
        {
            InitializeComponent();
        }
    }
}
