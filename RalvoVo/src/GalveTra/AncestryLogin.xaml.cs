using System;
using System.Net;
using Xamarin.Forms;

namespace GalveTra
{
    /// <summary>
    /// Ancestry's sign-in in a web view: once the browser leaves the sign-in page with the site's
    /// cookies, they are kept and the page closes itself.
    /// </summary>
    public partial class WinAncestryLogin : RalvoVo.Views.AncestryLogin
	{
        private const string SignInUrl = "https://www.ancestry.com/account/signin";

        public WinAncestryLogin()
		{
            InitializeComponent();
            webBrowser.Navigated += WebBrowser_Navigated;
		}

        public override void ResetView()
        {
            CookieResult = "";
            CookieContainerR = new CookieContainer();
            webBrowser.Cookies = CookieContainerR;
            webBrowser.Source = SignInUrl;
        }

        private void WebBrowser_Navigated(object sender, WebNavigatedEventArgs e)
        {
            if (e.Result == WebNavigationResult.Success && !e.Url.Contains("/signin") && CookieContainerR.Count > 0)
            {
                CookieResult = CookieContainerR.GetCookieHeader(new Uri(e.Url));
                PopMe();
            }
        }
    }    
}
