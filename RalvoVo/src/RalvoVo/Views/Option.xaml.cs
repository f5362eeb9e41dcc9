/*
 * Signs the user in from this page's fields. The constructor fills the fields from AppSettings,
 * and Login_Clicked writes them back according to the switch. Login_Clicked then posts the
 * credentials and client details to the authenticate endpoint. It branches on the UserLevel in the
 * reply, storing the session values only for the levels that go on.
 */
using System;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using RalvoVo.Utilities;
using RalvoVo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
    /// <summary>
    /// The sign-in to AlnoTro, the first page the user sees. The level the service answers decides
    /// how far the user goes: paid levels and Demo open HomePage, every other level stays here with
    /// its message.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Option : ContentPage
    {
        public Option()
        {
            InitializeComponent();
            // After a sign-in with the switch off, these hold the empty strings that Login_Clicked
            // stored.
            UserName.Text = AppSettings.DGUser;
            Password.Text = AppSettings.DGPass;
            SwitchRemember.IsToggled = AppSettings.RememberMe;
        }

        private void Login_Clicked(object sender, EventArgs args)
        {
            string username = UserName.Text;
            string password = Password.Text;
            if (!CommonUtility.IsUserAndPasswordValid(username, password))
            {
                CommonUtility.DisplayAlert(CommonFields.Text_EnterUserNameAndPassword);
                return;
            }

            // The remembered credentials are saved or cleared before the request, so this happens
            // even when the sign-in then fails.
            AppSettings.RememberMe = SwitchRemember.IsToggled;
            AppSettings.DGUser = SwitchRemember.IsToggled ? username : "";
            AppSettings.DGPass = SwitchRemember.IsToggled ? password : "";

            string level;
            JObject result;
            try
            {
                dynamic data = new ExpandoObject();
                data.username = username;
                data.password = password;
                data.ClientSource = CommonFields.AppName;
                data.ClientOS = AppSettings.OS;
                data.ClientVersion = AppSettings.Version;
                // The call's result is cast straight to JObject and used at once, so it acts as a
                // blocking call. A reply that is not a JObject throws here and is caught below.
                result = (JObject)CommonUtility.PostAsJsonAsync(CommonFields.baseUrl + CommonFields.ApiEndPoint_AuthAuthenticate, data);
                // A reply without UserLevel gives null here, which falls to the default branch of
                // the switch.
                level = (string)result["UserLevel"];
            }
            catch (Exception ex)
            {
                // The status label and the alert show the same text.
                labelStatus.Text = CommonFields.ServerError + ex.Message;
                CommonUtility.DisplayAlert(CommonFields.ServerError + ex.Message);
                return;
            }

            switch (level)
            {
                case CommonFields.Subscriber:
                case CommonFields.Angel:
                case CommonFields.Gold:
                case CommonFields.Demo:
                    AppSettings.Token = (string)result["Token"];
                    AppSettings.UserLevel = level;
                    // Missing fields fall back to defaults: a reply of only UserLevel "Gold" and a
                    // Token stores CanSchedule false and MaxQueue 1.
                    AppSettings.CanSchedule = (bool?)result["CanSchedule"] ?? false;
                    AppSettings.MaxQueue = (int?)result["MaxQueue"] ?? 1;
                    // The session values are all stored before HomeCommand runs.
                    CommonFields.IsLoggedIn = true;
                    labelStatus.Text = CommonFields.YouAre + level + CommonFields.FullStop;
                    new NavigationViewModel().HomeCommand.Execute(null);
                    break;
                case CommonFields.User:
                    labelStatus.Text = CommonFields.UserStatusMessage;
                    CommonUtility.DisplayAlert(CommonFields.UserStatusMessage);
                    break;
                case CommonFields.Invalid:
                case CommonFields.InvalidLogin:
                    // The reply's Status text is appended, and a missing Status appends nothing.
                    labelStatus.Text = CommonFields.InvalidStatusMessage + (string)result["Status"];
                    CommonUtility.DisplayAlert(CommonFields.InvalidStatusMessage + (string)result["Status"]);
                    break;
                default:
                    labelStatus.Text = CommonFields.ErrorStatusMessage;
                    CommonUtility.DisplayAlert(CommonFields.ErrorStatusMessage);
                    break;
            }
        }
    }
}
