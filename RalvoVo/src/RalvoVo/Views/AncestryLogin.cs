/*
 * Abstract modal page base holding cookie results for subclasses, which reset their own view and
 * can close themselves.
 */
using System;
using System.Net;
using Xamarin.Forms;

namespace RalvoVo.Views
{
    public abstract class AncestryLogin : ContentPage
    {
        public string CookieResult;
        public CookieContainer CookieContainerR;
        public abstract void ResetView();
        protected void PopMe()
        {
            try
            {
                // The returned task is not awaited, so the catch covers only exceptions raised
                // while starting the pop.
                base.Navigation.PopModalAsync();
            }
            catch (Exception ex)
            {
            }
        }
    }
}
