/*
 * Tests GFLocal, a local HTTP bridge that forwards to one shared MakerService. A module
 * initializer starts that service and puts its URL in the environment before any test runs. Each
 * test signs in through the fixture for a token, then starts a bridge on a free loopback port and
 * waits until it reports active. The tests post tag associations through the bridge's URL and read
 * them back with MyTags, MatchTags and AnonNames. A refused token must give empty tag data and an
 * error status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using AlnoTroService;
using ElvoNo.CLM3D;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlnoTro.Tests
{
    /// <summary>
    /// One maker's-service stand-in for the whole run, started before any test (the program reads
    /// ALNOTRO_SERVICE_URL once); tests that talk to it join [Collection("MakerService")].
    /// </summary>
    public class MakerServiceFixture
    {
        /// <summary>
        /// Static, so the module initializer and every fixture instance share one service for the
        /// whole run.
        /// </summary>
        public static readonly MakerService Shared = new MakerService();

        public MakerService Service => Shared;

        /// <summary>
        /// A module initializer runs when the test assembly loads, ahead of any test and of any
        /// code that reads the variable.
        /// </summary>
        [ModuleInitializer]
        internal static void StartShared()
        {
            Shared.Start();
            // The variable takes the service's Url only after Start has run.
            Environment.SetEnvironmentVariable(ServiceAddress.Variable, Shared.Url);
        }

        public static string Post(string url, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // Blocks on .Result and returns the reply body as text, whatever the HTTP status, so
            // callers can parse error replies too.
            return new HttpClient().PostAsync(url, content).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Signs in as the start page does and returns the token.</summary>
        public string SignIn(string username) =>
            (string)JObject.Parse(Post(Service.Url + "Auth/Authenticate", new { username, password = "secret" }))["Token"];
    }

    [CollectionDefinition("MakerService")]
    public class MakerServiceCollection : ICollectionFixture<MakerServiceFixture> { }

    [Collection("MakerService")]
    public class BridgeTests
    {
        readonly MakerServiceFixture maker;

        public BridgeTests(MakerServiceFixture maker) { this.maker = maker; }

        internal static GFLocal StartBridge(string token, out string url)
        {
            // Port 0 makes the OS choose a free port. The listener is stopped at once so the
            // bridge can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            var bridge = new GFLocal(port);
            bridge.Start(token, port);
            url = "http://localhost:" + port + "/";
            // Polls up to 50 times at 100 ms, about five seconds, before the assert below fails
            // the test.
            for (int i = 0; i < 50 && !bridge.Active(null, null); i++) Thread.Sleep(100);
            Assert.True(bridge.Active(null, null));
            return bridge;
        }

        [Fact]
        public void BridgeServesTagsAndAnonymousNames()
        {
            GFLocal bridge = StartBridge(maker.SignIn("bridge"), out string url);
            try
            {
                MakerServiceFixture.Post(url + "Match/AssociateTag", new { Kit1Identifier = "K1", Kit2Identifier = "M1", TagText = "Smith line", TagColor = "red" });
                // The second tag goes to a list of matches given as a JSON array in a string, so
                // M1 ends up with two tags and M2 with one.
                MakerServiceFixture.Post(url + "Match/AssociateTag", new { Kit1Identifier = "K1", KitIdentifierList = "[\"M1\",\"M2\"]", TagText = "Jones line" });
                MakerServiceFixture.Post(url + "GF/RenewToken", new { });

                // The expected tags are in alphabetical order, not in the order they were added.
                Assert.Equal(new[] { "Jones line", "Smith line" }, bridge.MyTags());
                JObject tags = bridge.MatchTags("K1", new List<string> { "M1", "M2", "M3" });
                // Maps each match id to its sorted tag texts joined by commas. M3 has no tags and
                // is expected to be absent from Data, not listed with an empty set.
                var byMatch = tags["Data"].ToDictionary(t => (string)t["KitIdentifier"], t => string.Join(",", t["Tags"].Select(x => (string)x["TagText"]).OrderBy(x => x)));
                Assert.Equal(new Dictionary<string, string> { ["M1"] = "Jones line,Smith line", ["M2"] = "Jones line" }, byMatch);

                var anon = bridge.AnonNames(new List<string> { "Jane Doe", "John Roe" });
                // Passes only if both names map to values that differ from each other and from
                // both real names.
                Assert.Equal(2, anon.Values.Except(new[] { "Jane Doe", "John Roe" }).Distinct().Count());

                // The bridge answers this machine only: its network addresses are not served.
                foreach (IPAddress address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)))
                    Assert.ThrowsAny<SocketException>(() => new TcpClient().Connect(address, new Uri(url).Port));
            }
            finally
            {
                // In finally, so the bridge and its port are released even when an assert fails.
                bridge.Stop();
            }
        }

        [Fact]
        public void FailedServiceReplyGivesNoTags()
        {
            new GFLocal().Stop();
            // The service refuses the token "expired", so calls that go through the bridge fail.
            GFLocal bridge = StartBridge("expired", out string url);
            JObject tags = bridge.MatchTags("K1", new List<string> { "M1" });
            // A tag the service refuses comes back as an error, not as an empty reply.
            string tagged = MakerServiceFixture.Post(url + "Match/AssociateTag", new { Kit1Identifier = "K1", Kit2Identifier = "M1", TagText = "Smith line" });
            // Stopped before the asserts, because a failing assert would otherwise leave the
            // bridge running.
            bridge.Stop();
            Assert.Empty(tags["Data"]);
            Assert.Equal("Error", (string)JObject.Parse(tagged)["Status"]);
        }
    }
}
