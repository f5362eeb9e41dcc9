/*
 * Runs end-to-end checks of the app in two ways. The first test starts the FormsHost program as a
 * separate dotnet process, feeds it typed commands on standard input and checks the PAGE, ALERT
 * and field lines it prints. It runs the host twice in one home folder, so settings saved by the
 * first run must show up in the second. The second test starts the app in-process through
 * Ui.StartPaid, clicks each header button and card, waits each time until the window's current
 * page has the expected type, and ends by tapping the header's gear image. Both tests share the
 * MakerServiceFixture of the "MakerService" collection, and the host process gets that fixture's
 * service URL through an environment variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ElvoNo.CLM3D;
using RalvoVo;
using RalvoVo.Utilities;
using RalvoVo.ViewModels;
using RalvoVo.Views;
using RalvoVo.Views.People;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    [Collection("MakerService")]
    public class AppTests
    {
        readonly MakerServiceFixture maker;

        public AppTests(MakerServiceFixture maker) { this.maker = maker; }

        /// <summary>The README's start: FormsHost with the given typed lines, in a home of its own.</summary>
        string RunHost(string home, string input)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "FormsHost.dll") + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // Pointing HOME at the test's folder and removing the XDG overrides makes .NET place
            // local application data under home/.local/share, which is where the first test then
            // looks for user.config. Each test therefore starts with settings of its own.
            start.Environment["HOME"] = home;
            start.Environment.Remove("XDG_DATA_HOME");
            start.Environment.Remove("XDG_CONFIG_HOME");
            start.Environment[ServiceAddress.Variable] = maker.Service.Url;
            using (Process host = Process.Start(start))
            {
                // Closing input after the script makes every later ReadLine in the host return
                // null, so a prompt after the script gets no answer instead of waiting forever.
                host.StandardInput.Write(input);
                host.StandardInput.Close();
                // The output is read to the end before waiting, so a host that fills its output
                // pipe cannot stall the wait; the assert fails the test if the host is still
                // running after 60 seconds.
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(60000));
                return output;
            }
        }

        [Fact]
        public void Start_UnpaidSignInStaysOnSignInPage_AndSettingsComeBack()
        {
            string home = Ui.NewFolder("AppTests");
            // The first Login has empty fields and must give the enter-name alert. The name,
            // password and Remember switch are then set, and the second Login must give the
            // user-status alert and stay off HomePage.
            string first = RunHost(home, "tap Login\ntype UserName ann\ntype Password pw\ntap SwitchRemember\ntap Login\n");

            Assert.Contains("PAGE Option", first);
            Assert.Contains("ALERT [Validation] " + CommonFields.Text_EnterUserNameAndPassword, first);
            Assert.Contains("ALERT [Validation] " + CommonFields.UserStatusMessage, first);
            Assert.DoesNotContain("PAGE HomePage", first);
            Assert.True(File.Exists(Path.Combine(home, ".local", "share", "AlnoTro", "user.config")));

            // An empty script makes the second run only show its start page, whose printed fields
            // must carry the name and switch saved by the first run.
            string second = RunHost(home, "");
            Assert.Contains("UserName [CustomEntry]: ann", second);
            Assert.Contains("SwitchRemember [Switch]: on", second);
        }

        [Fact]
        public void BehindTheCheck_HomeOpensAndEveryPageIsCreated()
        {
            string folder = Ui.NewFolder("AppTests");
            var window = Ui.StartPaid(folder, "AppTests.db");
            var home = (HomePage)window.CurrentPage;
            Assert.Contains(AppSettings.Version, home.FindByName<Label>("lblWelcome").Text);
            Assert.Contains(folder, home.FindByName<Label>("lblFolder").Text);
            Assert.True(File.Exists(Path.Combine(folder, "AppTests.db")));

            var header = ((IElementController)home).Descendants().OfType<HeaderContentViews>().Single();
            // Each entry pairs a header button with the page type it must open, and lists that
            // page's card taps with the page each must open; btnHome comes last and only returns
            // to HomePage.
            var pages = new (string button, Type page, (string card, Type page)[] cards)[]
            {
                ("btnGather", typeof(GatherPage), new[] { ("tpAncestry", typeof(AncestryGather)), ("tp23Adme", typeof(Meand23Page)), ("tpFtdna", typeof(FTDNA)), ("tpMyHeritage", typeof(MHGather)), ("tpGEDmatch", typeof(GEDmatch)) }),
                ("btnAutosomal", typeof(AutosomalPage), new[] { ("tpCLM3D", typeof(CLM3D)), ("tpCMA", typeof(CMA)) }),
                ("btnPeople", typeof(PeoplePage), new[] { ("tpSurname", typeof(SurnameSearch)), ("tpWikiTree", typeof(WikiTreePage)) }),
                ("btnData", typeof(DataPage), new[] { ("tpHistory", typeof(GatherHistory)), ("tpScheduling", typeof(SchedulingPage)) }),
                ("btnHome", typeof(HomePage), new (string, Type)[0]),
            };
            foreach (var (button, pageType, cards) in pages)
            {
                ((IButtonController)header.FindByName<Button>(button)).SendClicked();
                Page page = Ui.WaitFor(() => window.CurrentPage, p => p.GetType() == pageType);
                foreach (var (card, cardPage) in cards)
                {
                    var tap = page.FindByName<TapGestureRecognizer>(card);
                    // The recognizer's parent view is passed as the sender, as a real tap on that
                    // card would pass it.
                    tap.SendTapped((View)tap.Parent);
                    Ui.WaitFor(() => window.CurrentPage, p => p.GetType() == cardPage);
                }
            }

            // The gear is the only header image with a gesture recognizer, and Single fails the
            // test if there are none or several.
            var gear = ((IElementController)header).Descendants().OfType<Image>().Single(i => i.GestureRecognizers.Count > 0);
            ((TapGestureRecognizer)gear.GestureRecognizers[0]).SendTapped(gear);
            Ui.WaitFor(() => window.CurrentPage, p => p is SettingsPage);
        }
    }
}
