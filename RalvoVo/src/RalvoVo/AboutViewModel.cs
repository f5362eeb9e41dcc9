/*
 * View model for the about screen; its command opens a fixed web address in the device's browser.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace RalvoVo
{
    public class AboutViewModel : BaseViewModel
    {
        public AboutViewModel()
        {
            // The address is a constant, so binding the command always opens the same page.
            OpenWebCommand = new Command(() => Device.OpenUri(new Uri("https://www.genealogy-vendor.example")));
        }

        public ICommand OpenWebCommand { get; }
    }
}
