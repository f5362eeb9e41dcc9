/*
 * Holds app-wide constants and a few mutable statics: user-facing message text, the service
 * address and endpoint paths, user-level names, colour values and the navigation menu names.
 * ActiveMenu and IsLoggedIn are static fields that any code can read and write, so they act as
 * process-wide shared state. NavigationViewModel's commands write ActiveMenu, and its
 * NavButtonCurrentStatus reads it back to pick which nav button to highlight.
 */
using Xamarin.Forms;

namespace RalvoVo.Utilities
{
    public class CommonFields
    {
       

        public CommonFields()
        {

        }

        /// <summary>
        /// Empty until a navigation command sets it. It is compared with ==, so it must match Home,
        /// Gather, Autosomal, People or Data exactly, case included, for a button to be
        /// highlighted.
        /// </summary>
        public static string ActiveMenu = "";

        public const string AppName = "CyriTix";
        public const string AppDBName = "AlnoTro.db";
        /// <summary>
        /// Ends with a slash and the endpoint paths begin without one, so plain concatenation gives
        /// exactly one separator. ServiceAddress points it at the service set in the environment.
        /// </summary>
        public static readonly string baseUrl = ElvoNo.CLM3D.ServiceAddress.Resolve("https://service-host.example/");

        /// <summary>
        /// Relative paths, joined to baseUrl by plain concatenation.
        /// </summary>
        public const string ApiEndPoint_AuthAuthenticate = "Auth/Authenticate";
        public const string ApiEndPoint_SettingQuerySystem = "Setting/QuerySystem";

        public const string Text_EnterUserNameAndPassword = "Please enter username and password";

        public const string Demo = "Demo";
        public const string Subscriber = "Subscriber";
        public const string Angel = "Angel";
        public const string Gold = "Gold";
        public const string User = "User";
        public const string Invalid = "Invalid";
        public const string InvalidLogin = "Invalid Login";
        public const string Error = "Error";

        /// <summary>
        /// Sentence fragments: YouAre ends in a space and FullStop holds only the period, so
        /// neither reads as a full message on its own.
        /// </summary>
        public const string YouAre = "You are a ";
        public const string FullStop = ".";

        public const string UserStatusMessage = "You need to be a Paid Subscriber." + "Login to AlnoTro, choose Member / Subscriber and subscribe.";
        public const string InvalidStatusMessage = "Your username or password is incorrect. " + " Status - ";
        public const string ErrorStatusMessage = "There is an error connecting to AlnoTro. " + " Please check your internet connection and try again later.";
        public const string ServerError = "There was a problem accessing the AlnoTro servers - ";
        public const string AncestryLoginMessage = "You are logged into Ancestry";
       
        /// <summary>
        /// Hex string form; GreenColor below is the framework's named green, not this value.
        /// </summary>
        public static readonly string Green = "#8bd666";
        public static bool IsLoggedIn = false;
        public const string NeedDatabase = "Please provide database name";
        public const string NeedDatabasePath = "Please select folder to create database";

        public const string NeedProfile = "Please select the profile to gather all";
        public const string NeedToLogin = "Please login first to gather all";


        public static Xamarin.Forms.Color GreenColor = Xamarin.Forms.Color.Green;
        public static Xamarin.Forms.Color RedColor = Xamarin.Forms.Color.Red;

        /// <summary>
        /// The navigation commands assign literals with this same text to ActiveMenu, so renaming
        /// one here without the other stops that button's highlight.
        /// </summary>
        public const string Home = "Home";
        public const string Gather = "Gather";
        public const string Autosomal = "Autosomal";
        public const string People = "People";
        public const string Data = "Data";
        public const string LabelError = "";

        public const string YouAreGathering = "Your are gathering all data of ";

        /// <summary>
        /// Parsed by CommonUtility.ConvertStringToColor into the background of the active nav
        /// button.
        /// </summary>
        public const string BlueColorString = "#585EA4";

        public const string ButtonText_GatherMatchesOverlapped = "Gather Matches that Overlap each other";
        public const string ButtonText_GatherMatchesAll = "Gather ALL Matches";
        
    }
}
