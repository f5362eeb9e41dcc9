using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalvoVo;
using RalvoVo.Utilities;
using Xamarin.Forms;
using Xunit;

// The tests share process-wide state (Application.Current, AppSettings, the address settings), so
// they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlnoTro.Tests
{
    /// <summary>
    /// Drives the app's pages as a person would, through the renderer stand-in.
    /// </summary>
    static class Ui
    {
        public static string NewFolder(string prefix)
        {
            string folder = Path.Combine(Path.GetTempPath(), prefix + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static T WaitFor<T>(Func<T> get, Func<T, bool> done, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            T value = get();
            while (!done(value) && clock.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                Thread.Sleep(50);
                value = get();
            }
            Assert.True(done(value), "still " + value);
            return value;
        }

        /// <summary>
        /// Starts the program's window and signs in on its sign-in page with an account that the
        /// test's own call gave a paid level (the check stays in force); HomePage then creates the
        /// database in folder (initDB as at the program's start), but for the Demo; returns once it is there.
        /// </summary>
        public static GalveTra.MainWindow StartPaid(string folder, string dbName = "ui.db", string level = CommonFields.Gold)
        {
            SynchronizationContext.SetSynchronizationContext(new InOrder());
            GalveTra.Properties.Settings.FilePath = Path.Combine(folder, "user.config");
            var window = new GalveTra.MainWindow();
            string user = "paid" + Guid.NewGuid().ToString("N");
            MakerServiceFixture.Shared.SetLevel(user, level);
            AppSettings.DBFolder = folder;
            AppSettings.DBName = dbName;
            AppSettings.initDB = true;
            var signIn = (RalvoVo.Views.Option)window.CurrentPage;
            Type(signIn, "UserName", user);
            Type(signIn, "Password", "pw");
            Tap(signIn, "Login");
            WaitFor(() => window.CurrentPage, p => p is RalvoVo.Views.HomePage);
            if (level != CommonFields.Demo) // the Demo opens no database
                WaitFor(() => window.CurrentPage.FindByName<Label>("lblDB").Text, t => t == "Database Available");
            return window;
        }

        /// <summary>Pushes page as the app's navigation does and waits until it is shown.</summary>
        public static T Open<T>(GalveTra.MainWindow window, T page) where T : Page
        {
            Application.Current.MainPage.Navigation.PushAsync(page);
            WaitFor(() => window.CurrentPage, p => p == page);
            return page;
        }

        /// <summary>Taps the card (a TapGestureRecognizer's x:Name) on page and waits until a T is shown.</summary>
        public static T Card<T>(GalveTra.MainWindow window, Page page, string card) where T : Page
        {
            var tap = page.FindByName<TapGestureRecognizer>(card);
            tap.SendTapped((View)tap.Parent);
            return (T)WaitFor(() => window.CurrentPage, p => p is T);
        }

        /// <summary>Taps the button with that x:Name, else the one with that text.</summary>
        public static void Tap(Element page, string button) => ((IButtonController)(page.FindByName<Button>(button) ?? ((IElementController)page).Descendants().OfType<Button>().First(b => b.Text == button))).SendClicked();

        public static void Type(Element page, string entry, string text) => page.FindByName<InputView>(entry).Text = text;

        public static void Pick(Element page, string picker, int index) => page.FindByName<Picker>(picker).SelectedIndex = index;

        /// <summary>
        /// Does tap while the page's context is held (nothing posted to it runs), reads what the
        /// page shows then, and frees the context.
        /// </summary>
        public static T WhileHeld<T>(Action tap, Func<T> read)
        {
            var held = new ManualResetEventSlim();
            SynchronizationContext.Current.Post(_ => held.Wait(), null);
            try { tap(); return read(); }
            finally { held.Set(); }
        }

        /// <summary>
        /// The UI thread's order where no loop runs: what a page posts to its context (progress
        /// reports, the rest of a handler after an await) runs one piece at a time, in order, as
        /// the WPF dispatcher would run it.
        /// </summary>
        class InOrder : SynchronizationContext
        {
            Task last = Task.CompletedTask;

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (this)
                    last = last.ContinueWith(_ =>
                    {
                        SetSynchronizationContext(this);
                        try { d(state); }
                        finally { SetSynchronizationContext(null); }
                    }, TaskScheduler.Default);
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
