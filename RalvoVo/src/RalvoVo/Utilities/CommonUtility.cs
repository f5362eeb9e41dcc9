/*
 * Static helpers shared by pages and view models: a credential presence check, a validation alert,
 * hex-to-Color parsing, enable/disable toggles for several control types and a blocking JSON POST.
 * The toggle helpers flip a control's current state rather than setting a requested one, so
 * calling one twice restores the original.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.Forms;

namespace RalvoVo.Utilities
{
    public class CommonUtility
    {
        /// <summary>
        /// Only checks that both values are non-null and non-empty; a password of a single space
        /// passes.
        /// </summary>
        public static bool IsUserAndPasswordValid(string username, string password)
        {
            bool returnValue;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                returnValue = false;
            }
            else
            {
                returnValue = true;
            }
            return returnValue;
        }
        /// <summary>
        /// The alert task is not awaited, so this returns at once. Only exceptions thrown before
        /// the task starts, such as one from a null MainPage, reach the catch, where they are
        /// dropped.
        /// </summary>
        public static void DisplayAlert(string message)
        {
            try
            {
				Application.Current.MainPage.DisplayAlert("Validation", message, "OK");
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Returns a default-constructed Color for null or empty input and whenever parsing throws;
        /// for example, "#585EA4" gives the blue used for active nav buttons.
        /// </summary>
        public static Color ConvertStringToColor(string colorString)
        {
            Color color = new Color();
            try
            {
                var converter = new ColorTypeConverter();
                if (!string.IsNullOrEmpty(colorString))
                    color = (Color)converter.ConvertFromInvariantString(colorString);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
            return color;
        }

        /// <summary>
        /// Flips IsEnabled, not IsVisible: an enabled label becomes disabled with empty text, and a
        /// disabled one becomes enabled showing labelText. Always returns false.
        /// </summary>
        public static bool IsLabelVisible(Label myLabel, string labelText)
        {
            bool returnValue = false;
            bool isVisible = myLabel.IsEnabled;
            if (isVisible)
            {
                myLabel.IsEnabled = false;
                myLabel.Text = string.Empty;
            }
            else
            {
                myLabel.IsEnabled = true;
                myLabel.Text = labelText;
            }

            return returnValue;
        }
        
        /// <summary>
        /// Like the Entry, Switch and Picker versions below, inverts IsEnabled and always returns
        /// false, so the result says nothing about the new state.
        /// </summary>
        public static bool IsButtonEnable(Button myButton)
        {
            bool returnValue = false;
            bool isEnabled = myButton.IsEnabled;
            if (isEnabled)
            {
                myButton.IsEnabled = false;
            }
            else
            {
                myButton.IsEnabled = true;
            }

            return returnValue;
        }

        public static bool IsTextBoxEnable(Entry myEntry)
        {
            bool returnValue = false;
            bool isEnabled = myEntry.IsEnabled;
            if (isEnabled)
            {
                myEntry.IsEnabled = false;
            }
            else
            {
                myEntry.IsEnabled = true;
            }

            return returnValue;
        }

        public static bool IsSwitchEnable(Switch mySwitch)
        {
            bool returnValue = false;
            bool isEnabled = mySwitch.IsEnabled;
            if (isEnabled)
            {
                mySwitch.IsEnabled = false;
            }
            else
            {
                mySwitch.IsEnabled = true;
            }

            return returnValue;
        }

        public static bool IsPickerEnable(Picker myPicker)
        {
            bool returnValue = false;
            bool isEnabled = myPicker.IsEnabled;
            if (isEnabled)
            {
                myPicker.IsEnabled = false;
            }
            else
            {
                myPicker.IsEnabled = true;
            }

            return returnValue;
        }

        
        /// <summary>
        /// Synchronous despite its name: it blocks on Wait and Result until the body is read, then
        /// parses it with Json.NET into a dynamic (JObject, JArray or plain value). The HTTP status
        /// is not checked, so an error body is parsed the same way. A failed request surfaces as an
        /// AggregateException from Wait.
        /// </summary>
        public static dynamic PostAsJsonAsync(string url, dynamic data)
        {
            HttpClient clientAPI = new HttpClient();
            StringContent stringContent = new StringContent(JsonConvert.SerializeObject(data));
            stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            var task = clientAPI.PostAsync(url, stringContent);
            task.Wait();
            var result = task.Result.Content.ReadAsStringAsync().Result;

            return JsonConvert.DeserializeObject<object>(result);
        }


    }
}
