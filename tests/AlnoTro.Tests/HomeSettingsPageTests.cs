/*
 * Drives the Home, Settings and credential pages through the Ui helpers after a paid start, and
 * checks labels, the saved settings file, files on disk and the titles of alerts raised during the
 * test. Each test gets its own instance, so the constructor subscribes Alert to Forms.AlertShown
 * and Dispose unsubscribes it, which keeps the alert list to one test. The settings test feeds the
 * folder picker through Console input. The credential test swaps the served site between a
 * refusing and an accepting sign-in around each save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RalvoVo;
using RalvoVo.Views;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>Home, Settings and Credentials, run from their pages behind the subscription check.</summary>
    public class HomeSettingsPageTests : IDisposable
    {
        /// <summary>
        /// Only alert titles are kept and messages are dropped, so asserts can compare titles and
        /// nothing else.
        /// </summary>
        readonly List<string> alerts = new List<string>();

        public HomeSettingsPageTests() => Forms.AlertShown += Alert;

        public void Dispose() => Forms.AlertShown -= Alert;

        void Alert(string title, string message) => alerts.Add(title);

        static string Label(Page page, string name) => page.FindByName<Label>(name).Text;

        [Fact]
        public void Home_CreatesTheDatabaseOnce_AndOpensTheFolder()
        {
            // Creating home.db and then deleting it leaves the settings naming a database file
            // that does not exist, which the asserts below depend on.
            string folder = Ui.NewFolder("Home");
            var window = Ui.StartPaid(folder, "home.db");
            File.Delete(Path.Combine(folder, "home.db"));

            // The shell opens the folder: a stand-in xdg-open on PATH records what it was given.
            string bin = Ui.NewFolder("HomeBin"), opened = Path.Combine(bin, "opened");
            // The script writes its first argument into the file at opened, so the folder the page
            // passed can be read back; the Unix mode makes the script executable.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting bin first on PATH means this xdg-open is found before any other; PATH is
            // restored right after the tap.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            var home = Ui.Open(window, new HomePage());
            Ui.Tap(home, "FileLink");
            Environment.SetEnvironmentVariable("PATH", path);
            // The script runs as a separate process, so the file is polled until it holds a
            // non-empty path.
            Assert.Equal(folder, Ui.WaitFor(() => File.Exists(opened) ? File.ReadAllText(opened).Trim() : "", t => t != ""));
            // With the database missing, Home neither reports it available nor creates the file.
            Assert.False(home.FindByName<Label>("lblDB").IsVisible);
            Assert.False(File.Exists(Path.Combine(folder, "home.db")));

            // Pointing DBFolder at the recorded file, which is not a folder, makes the next Home
            // page raise an alert titled "Error checking folder".
            AppSettings.DBFolder = opened;
            Ui.Open(window, new HomePage());
            Assert.Equal(new[] { "Error checking folder" }, Ui.WaitFor(() => alerts.ToArray(), a => a.Length > 0));
        }

        [Fact]
        public void Settings_ChooseFolderAndName_Save_FixDatabase_Bridge()
        {
            string folder = Ui.NewFolder("Settings"), other = Ui.NewFolder("Settings2");
            var window = Ui.StartPaid(folder, "a.db");
            Ui.Tap(window.CurrentPage, "SettingsLink");
            var settings = Ui.WaitFor(() => window.CurrentPage, p => p is SettingsPage);

            // The folder picker reads its choice as one line of Console input, so the second
            // folder is queued before the tap.
            Console.SetIn(new StringReader(other + "\n"));
            Ui.Tap(settings, "btnFolderPicker");
            Ui.Type(settings, "DBName", "");
            Ui.Tap(settings, "FileLink");
            // With an empty name, FileLink does not create anything, and the status text starts
            // with the dash shown.
            Assert.Equal("-Please provide database name", Label(settings, "labelStatus"));
            Ui.Type(settings, "DBName", "b.db");
            Ui.Tap(settings, "btnSave");
            // Save writes both the folder and the name to the settings file, which is read back
            // here as JSON.
            var saved = JObject.Parse(File.ReadAllText(GalveTra.Properties.Settings.FilePath));
            Assert.Equal(other + " b.db", saved["DBFolderPath"] + " " + saved["DBName"]);
            // DBLink creates the database under the saved name in the chosen folder.
            Ui.Tap(settings, "DBLink");
            Assert.True(File.Exists(Path.Combine(other, "b.db")));

            var home = Ui.Open(window, new HomePage());
            Ui.WaitFor(() => Label(home, "lblDB"), t => t == "Database Available");
            Assert.Contains(other, Label(home, "lblFolder"));

            settings = Ui.Open(window, new SettingsPage());
            // Active is polled until it reports true; stopping the server clears Running at once
            // and enables the start button again.
            Ui.Tap(settings, "btnStartServer");
            Ui.WaitFor(() => AppSettings.GFLocal.Active(null, null), a => a);
            Ui.Tap(settings, "btnStopServer");
            Assert.False(AppSettings.GFLocal.Running);
            Assert.True(settings.FindByName<Button>("btnStartServer").IsEnabled);
            // No alert was raised anywhere in the flow.
            Assert.Empty(alerts);
        }

        [Fact]
        public void Credentials_AddSaveUpdateClose()
        {
            var window = Ui.StartPaid(Ui.NewFolder("Credentials"));
            var gather = Ui.Open(window, new AncestryGather());
            Ui.Tap(gather, "buttonCredentails");
            var page = (CredentialPage)Ui.WaitFor(() => window.CurrentPage, p => p is CredentialPage);
            Assert.Equal("Ancestry", page.Company);
            // A unique username keeps this test's entries apart from credentials that other runs
            // left in the shared settings.
            string user = "cred" + Guid.NewGuid().ToString("N") + "@example.com";
            // Joins the passwords of every Ancestry credential with this username; the result is
            // empty when there is none and comma-separated when there are duplicates.
            Func<string> stored = () => string.Join(",", AppSettings.Credentials.Where(c => c.Company == "Ancestry" && c.Username == user).Select(c => c.Password));

            Ui.Tap(page, "buttonNew");
            Ui.Type(page, "txtUsername", user);
            Ui.Type(page, "txtPassword", "wrong");
            // The save first tries the login against the served site; when the site refuses it,
            // the error label is set and nothing is stored.
            using (Sites.Ancestry("WrongPassword"))
                Ui.Tap(page, "buttonSave");
            Assert.Equal("Invalid Login.", Label(page, "lblError"));
            Assert.Equal("", stored());

            using (Sites.Ancestry())
            {
                Ui.Type(page, "txtPassword", "secret");
                Ui.Tap(page, "buttonSave");
                // A successful save hides the edit grid.
                Assert.False(page.FindByName<Grid>("gridOptions").IsVisible);
                // Tapping the saved entry opens it to change its password.
                page.FindByName<ListView>("listCredentials").NotifyRowTapped(page.CredentialList.IndexOf(page.CredentialList.Single(c => c.Username == user)), null);
                Assert.True(page.FindByName<Grid>("gridOptions").IsVisible);
                Assert.Equal(user + " secret", page.FindByName<InputView>("txtUsername").Text + " " + page.FindByName<InputView>("txtPassword").Text);
                Ui.Type(page, "txtPassword", "secret2");
                Ui.Tap(page, "buttonSave");
            }
            Assert.Equal("secret2", stored());
            // The change also reaches the persisted settings under their Credentails key.
            Assert.Contains(user, GalveTra.Properties.Settings.Default.Credentails);
            // A new username typed in the opened entry renames that entry.
            using (Sites.Ancestry())
            {
                page.FindByName<ListView>("listCredentials").NotifyRowTapped(page.CredentialList.IndexOf(page.CredentialList.Single(c => c.Username == user)), null);
                Ui.Type(page, "txtUsername", "new" + user);
                Ui.Tap(page, "buttonSave");
            }
            // The old username no longer has an entry, and the new one carries the password, so
            // the entry was renamed rather than copied.
            Assert.Equal("", stored());
            user = "new" + user;
            Assert.Equal("secret2", stored());
            // buttonClose only hides the edit grid; buttonCloseWindow returns to the gather page,
            // whose picker then lists the renamed user.
            Ui.Tap(page, "buttonClose");
            Assert.False(page.FindByName<Grid>("gridOptions").IsVisible);
            Ui.Tap(page, "buttonCloseWindow");
            Ui.WaitFor(() => window.CurrentPage, p => p == gather);
            Assert.Contains(user, gather.FindByName<Picker>("comboCredential").Items);
        }
    }
}
