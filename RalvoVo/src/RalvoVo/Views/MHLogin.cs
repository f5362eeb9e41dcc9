/*
 * Abstract base for login pages shown modally: it exposes public fields for cookie data and page
 * text, leaves ResetView to subclasses, and PopMe closes the page.
 */
using System;
using System.Net;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public abstract class MHLogin : ContentPage
    {
        public string CookieResult;
        public CookieContainer CookieContainerR;
        public string DocumentText;

        public abstract void ResetView();

        protected void PopMe()
        {
            try
            {
                // The task is not awaited, so only exceptions thrown before it is returned reach
                // the catch, which ignores them.
                Navigation.PopModalAsync();
            }
            catch (Exception ex)
            {; }
        }
    }
}
