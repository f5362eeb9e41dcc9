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
        /// async void with no await, so GetAncestors runs on the UI thread and blocks the page
        /// until it returns.
        /// </summary>
        public async void Gather_Clicked(System.Object sender, EventArgs args)
        {
            DNAParse.WikiTree wt = new DNAParse.WikiTree(AppSettings.DBFolder);

            // Entry text can be null if the user never typed in a field.
            Status.Text = wt.GetAncestors(WikiTreeID.Text, UserName.Text, Password.Text);
        }
    }
}
