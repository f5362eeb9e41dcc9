using Xamarin.Forms;

namespace GalveTra
{
    public partial class AncestryLogin : ContentPage
	{
        /// <summary>
        /// Empty constructor: the XAML content is not loaded here.
        /// </summary>
        public AncestryLogin()
		{
		}        
    }    
}
