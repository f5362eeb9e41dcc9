using System.Net.Http;
using Xamarin.Forms;

namespace GalveTra
{
    public partial class MHLogin : ContentPage
	{
        /// <summary>
        /// Empty constructor: the XAML content is not loaded here.
        /// </summary>
        public MHLogin()
		{
        }        
    }    
}
