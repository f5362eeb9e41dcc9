using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views.People
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WikiTreePage : ContentPage
    {
        public WikiTreePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// GetAncestors runs on a pool thread, so the page stays responsive until it returns.
        /// </summary>
        public async void Gather_Clicked(System.Object sender, EventArgs args)
        {
            DNAParse.WikiTree wt = new DNAParse.WikiTree(AppSettings.DBFolder);

            // Entry text can be null if the user never typed in a field.
            string id = WikiTreeID.Text, user = UserName.Text, password = Password.Text;
            Status.Text = await System.Threading.Tasks.Task.Run(() => wt.GetAncestors(id, user, password));
        }
    }
}
