using System;
using System.Net;
using Xamarin.Forms;

namespace GalveTra
{
    /// <summary>
    /// MyHeritage's sign-in in a web view: once the browser leaves the login page with the site's
    /// cookies, they and the page's text are kept and the page closes itself.
    /// </summary>
    public partial class WinMHLogin : RalvoVo.Views.MHLogin
	{
        private const string SignInUrl = "https://www.myheritage.com/login";

        public WinMHLogin()
		{
            InitializeComponent();
            webBrowser.Navigated += WebBrowser_Navigated;
        }

        public override void ResetView()
        {
            CookieResult = "";
            DocumentText = "";
            CookieContainerR = new CookieContainer();
            webBrowser.Cookies = CookieContainerR;
            webBrowser.Source = SignInUrl;
        }

        private async void WebBrowser_Navigated(object sender, WebNavigatedEventArgs e)
        {
            if (e.Result == WebNavigationResult.Success && !e.Url.Contains("/login") && CookieContainerR.Count > 0)
            {
                CookieResult = CookieContainerR.GetCookieHeader(new Uri(e.Url));
                DocumentText = await webBrowser.EvaluateJavaScriptAsync("document.documentElement.outerHTML");
                PopMe();
            }
        }
    }    
}
