// Stands in for Xamarin.Forms.Forms.Init of Xamarin.Forms.Platform.WPF: platform services, system resources and the alert dialog, on the console.
using System;
using System.Linq;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.WPF;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static readonly object subscriber = new object();

        public static bool IsInitialized { get; private set; }

        /// <summary>Raised for each alert shown: title, message.</summary>
        public static event Action<string, string> AlertShown;

        public static void Init()
        {
            if (IsInitialized) return;
            Device.SetIdiom(TargetIdiom.Desktop);
            Device.PlatformServices = new WPFPlatformServices();
            Device.Info = new WPFDeviceInfo();
            DependencyService.Register<ISystemResourcesProvider, WPFResourcesProvider>();

            // In this stub, alerts are answered from standard input instead of a WPF window. The
            // Accept text, "y" or "yes" in any case accepts; ended input or an alert without an
            // Accept button gives false.
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, args) =>
            {
                Console.WriteLine("ALERT [" + args.Title + "] " + args.Message + " (" + string.Join("/", new[] { args.Accept, args.Cancel }.Where(b => b != null)) + ")");
                AlertShown?.Invoke(args.Title, args.Message);
                if (args.Accept == null) args.SetResult(false);
                else
                {
                    string answer = ConsoleDialog.Ask(args.Accept + "/" + args.Cancel + "?");
                    args.SetResult(answer != null && (answer.Equals(args.Accept, StringComparison.OrdinalIgnoreCase) || answer.Equals("y", StringComparison.OrdinalIgnoreCase) || answer.Equals("yes", StringComparison.OrdinalIgnoreCase)));
                }
            });
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.WPF
{
    /// <summary>A dialog's answer: one line from standard input (null when input has ended).</summary>
    public static class ConsoleDialog
    {
        public static string Ask(string prompt)
        {
            Console.WriteLine("? " + prompt);
            return Console.In.ReadLine();
        }
    }
}
