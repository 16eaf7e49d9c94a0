/*
 * Exercises each job of the service end to end over its WebSocket, as the desktop UI does. Every
 * test starts its own service through ServiceClient, sends requests, waits on status or packet
 * pushes chosen by a predicate, and checks the fields that come back. The expected countries,
 * protocols and error texts are those of AtomManager and its inventory file, so changing either
 * changes these assertions.
 */
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dorvotia.Business.Tests
{
    // One test a job, through the service as the desktop UI uses it
    public class JobTests
    {
        /// <summary>
        /// Reads one string field from each item of a JSON array, in array order, so whole lists
        /// can be compared with Assert.Equal.
        /// </summary>
        private static string[] Values(JToken list, string name) => list.Select(item => (string)item[name]).ToArray();

        [Fact]
        public async Task StartAndStop_ServiceAnswersOnItsPortUntilStopped()
        {
            await using var client = await ServiceClient.StartAsync();
            Assert.Equal("disconnected", (string)(await client.Request("getStatus"))["State"]);

            // A page of this machine may connect, a foreign site's page may not
            using var local = new ClientWebSocket();
            local.Options.SetRequestHeader("Origin", "http://localhost:3000");
            await local.ConnectAsync(ServiceClient.Address(client.Port), default);
            using var foreign = new ClientWebSocket();
            foreign.Options.SetRequestHeader("Origin", "https://evil.example");
            await Assert.ThrowsAnyAsync<WebSocketException>(() => foreign.ConnectAsync(ServiceClient.Address(client.Port), default));

            client.Service.Stop();
            using var late = new ClientWebSocket();
            await Assert.ThrowsAnyAsync<WebSocketException>(() => late.ConnectAsync(ServiceClient.Address(client.Port), default));
        }

        [Fact]
        public async Task Initialize_WithASecretKeyIsInitialized_WithAnEmptyOneFails()
        {
            await using var client = await ServiceClient.StartAsync();
            Assert.False((bool)await client.Request("initialize", new { secretKey = "" }));
            Assert.Contains("Secret key", (string)(await client.Push("status", s => (string)s["State"] == "error"))["Error"]);

            await client.InitializeAsync();
        }

        [Fact]
        public async Task Credentials_AreRefusedBeforeInitialize_AndDialWithThem()
        {
            // Before initialize both setters return false. After it, connect is accepted but the
            // dial fails AtomManager's check for credentials or a UUID, seen as an error push.
            // Once credentials are stored the same dial connects, and both setters then return
            // true.
            await using var client = await ServiceClient.StartAsync();
            Assert.False((bool)await client.Request("setCredentials", new { username = "user", password = "secret" }));
            Assert.False((bool)await client.Request("setUUID", new { uuid = "device-uuid" }));

            await client.InitializeAsync();
            await client.Request("connect", new { country = "US", protocol = "UDP" });
            Assert.Contains("credentials", (string)(await client.Push("status", s => (string)s["State"] == "error"))["Error"]);

            await client.Request("storeCredentials", new { username = "user", password = "secret" });
            await client.Request("connect", new { country = "US", protocol = "UDP" });
            await client.Push("status", s => (string)s["State"] == "connected");
            Assert.True((bool)await client.Request("setCredentials", new { username = "user", password = "secret" }));
            Assert.True((bool)await client.Request("setUUID", new { uuid = "device-uuid" }));
        }

        [Fact]
        public async Task Connect_ReachesTheCountryWithTheProtocol_OrSaysWhyNot()
        {
            // The request names IPSEC while the status shows IPSec/IKEv2, and ConnectedLocation is
            // the country's first city, which AtomManager picks. An unknown country is accepted
            // (true) and fails later in the dial with AtomManager's exact message. An empty
            // country is refused at once with false.
            await using var client = await ServiceClient.StartAsync();
            var connected = await client.ConnectAsync("DE", "IPSEC");
            Assert.Equal("DE", (string)connected["Country"]);
            Assert.Equal("IPSec/IKEv2", (string)connected["CurrentProtocol"]);
            Assert.Equal("Frankfurt", (string)connected["ConnectedLocation"]);

            Assert.True((bool)await client.Request("connect", new { country = "ZZ", protocol = "UDP" }));
            Assert.Equal("Country 'ZZ' is not in the inventory", (string)(await client.Push("status", s => (string)s["State"] == "error"))["Error"]);

            Assert.False((bool)await client.Request("connect", new { country = "", protocol = "UDP" }));
        }

        [Fact]
        public async Task ConnectDedicatedIP_ReachesTheHosts_NotAnEmptyList()
        {
            // The reported protocol matches the first host's, IPSEC shown as IPSec/IKEv2. An empty
            // host list is refused at once with false rather than being dialled.
            await using var client = await ServiceClient.StartAsync();
            await client.InitializeAsync();
            await client.Request("setUUID", new { uuid = "device-uuid" });
            var hosts = new[] { new { dns = "dedicated-1.example", protocol = "IPSEC" }, new { dns = "dedicated-2.example", protocol = "UDP" } };

            Assert.True((bool)await client.Request("connectDedicatedIP", new { hosts, dedicatedIP = "127.0.0.1" }));
            var connected = await client.Push("status", s => (string)s["State"] == "connected");
            Assert.Equal("IPSec/IKEv2", (string)connected["CurrentProtocol"]);

            Assert.False((bool)await client.Request("connectDedicatedIP", new { hosts = new object[0], dedicatedIP = "127.0.0.1" }));
        }

        [Fact]
        public async Task DisconnectAndCancel_EndInDisconnected()
        {
            // Cancel lands inside AtomManager's one-second dial. Waiting 1,500 ms, longer than
            // that dial, shows the cancelled dial never completes: FinishDial finds pendingDial
            // already cleared and returns.
            await using var client = await ServiceClient.StartAsync();
            await client.ConnectAsync("US", "UDP");
            Assert.True((bool)await client.Request("disconnect"));
            await client.Push("status", s => (string)s["State"] == "disconnected");

            await client.Request("connect", new { country = "GB", protocol = "TCP" });
            Assert.True((bool)await client.Request("cancel"));
            await client.Push("status", s => (string)s["State"] == "disconnected");
            await Task.Delay(1500);
            Assert.Equal("disconnected", (string)(await client.Request("getStatus"))["State"]);
        }

        [Fact]
        public async Task PauseAndResume_OnlyAConnection()
        {
            // With no connection, pause returns false even after initialize. The timer is accepted
            // as a number (1) or a member name ("MINUTES_5"). Resuming before the five minutes are
            // up clears the pause, so the timer's later callback finds it gone and raises nothing.
            await using var client = await ServiceClient.StartAsync();
            await client.InitializeAsync();
            Assert.False((bool)await client.Request("pause", new { timer = 1 }));

            await client.ConnectAsync("US", "UDP");
            Assert.True((bool)await client.Request("pause", new { timer = "MINUTES_5" }));
            Assert.True((bool)(await client.Push("status", s => (string)s["State"] == "paused"))["IsPaused"]);
            Assert.True((bool)await client.Request("resume"));
            Assert.False((bool)(await client.Push("status", s => (string)s["State"] == "connected"))["IsPaused"]);
        }

        [Fact]
        public async Task Locations_ComeFromTheInventory_OnlyOnceInitialized()
        {
            // Before initialize the country list is empty. Afterwards getCountries keeps inventory
            // order and smart dialing keeps only the supported countries. getOptimizedCountries
            // sorts by ascending Latency, and the recommended country has the lowest Latency, so
            // it equals the first optimized entry, DE.
            await using var client = await ServiceClient.StartAsync();
            Assert.Empty(await client.Request("getCountries"));

            await client.InitializeAsync();
            Assert.Equal(new[] { "US", "GB", "DE", "JP", "CA" }, Values(await client.Request("getCountries"), "ISOCode"));
            Assert.Equal(new[] { "IKEV", "UDP", "TCP", "WIREGUARD_UDP" }, Values(await client.Request("getProtocols"), "ProtocolSlug"));
            Assert.Equal(new[] { "US", "GB", "CA" }, Values(await client.Request("getCountriesForSmartDialing"), "ISOCode"));
            Assert.Equal(new[] { "DE", "GB", "US", "CA", "JP" }, Values(await client.Request("getOptimizedCountries"), "ISOCode"));
            Assert.Equal("DE", (string)(await client.Request("getRecommendedCountry"))["ISOCode"]);
        }

        [Fact]
        public async Task StatusAndTraffic_GetStatusMatchesThePushes_PacketsArriveWhileConnected()
        {
            // Packet pushes come from a one-second timer started on connect, whose first tick is
            // immediate. Their counts are byte totals over this machine's network interfaces, so
            // only a positive sum can be checked. getStatus must agree with the connected push on
            // each listed field and already carry traffic.
            await using var client = await ServiceClient.StartAsync();
            var connected = await client.ConnectAsync("GB", "TCP");
            var packets = await client.Push("packets");
            Assert.True((long)packets["BytesReceived"] + (long)packets["BytesSent"] > 0);

            var status = await client.Request("getStatus");
            foreach (var name in new[] { "State", "Country", "CurrentProtocol", "ConnectedLocation", "ConnectedTime", "IsInitialized" })
            {
                Assert.Equal(connected[name], status[name]);
            }
            Assert.True((long)status["BytesReceived"] > 0);
        }

        [Fact]
        public async Task AdGuard_PreferenceAppliesToTheNextConnection_DisablingReconnectsWithout()
        {
            // The AdGuard setting can be set before any connection and shows on the next one as
            // established. Enabling Local LAN Access on a live connection shows as a disconnected
            // push followed by a connected one.
            await using var client = await ServiceClient.StartAsync();
            await client.InitializeAsync();
            Assert.True((bool)await client.Request("enableAdGuard"));
            Assert.True((bool)(await client.Request("getAdGuardStatus"))["isInitialized"]);

            Assert.Equal("established", (string)(await client.ConnectAsync("US", "UDP"))["AdGuardStatus"]);
            Assert.Equal("established", (string)(await client.Request("getAdGuardStatus"))["status"]);
            await client.Request("enableLocalLanAccess");
            await client.Push("status", s => (string)s["State"] == "disconnected");
            await client.Push("status", s => (string)s["State"] == "connected");

            // The reconnect without ad blocking shows the shield down, and keeps Local LAN Access
            Assert.True((bool)await client.Request("disableAdGuard"));
            await client.Push("status", s => (string)s["State"] == "disconnected" && (string)s["AdGuardStatus"] == "disconnected");
            Assert.True((bool)(await client.Push("status", s => (string)s["State"] == "connected"))["IsAllowLocalNetworkTrafficRequested"]);
            var adGuard = await client.Request("getAdGuardStatus");
            Assert.False((bool)adGuard["enabled"]);
            Assert.Equal("disconnected", (string)adGuard["status"]);
        }

        [Fact]
        public async Task LocalLanAccess_ToggleReconnectsWithIt_EnableAndDisableSetIt()
        {
            // Toggling on a live connection reconnects with LAN access requested, and isConnected
            // comes back as the string "connected". With no connection, enable and disable are
            // checked through the status request alone, without awaiting pushes.
            await using var client = await ServiceClient.StartAsync();
            await client.ConnectAsync("US", "UDP");
            Assert.True((bool)await client.Request("toggleLocalLanAccess"));
            await client.Push("status", s => (string)s["State"] == "disconnected");
            Assert.True((bool)(await client.Push("status", s => (string)s["State"] == "connected"))["IsAllowLocalNetworkTrafficRequested"]);
            var lan = await client.Request("getLocalLanAccessStatus");
            Assert.True((bool)lan["enabled"]);
            Assert.Equal("connected", (string)lan["isConnected"]);

            await client.Request("disconnect");
            await client.Request("disableLocalLanAccess");
            Assert.False((bool)(await client.Request("getLocalLanAccessStatus"))["enabled"]);
            await client.Request("enableLocalLanAccess");
            Assert.True((bool)(await client.Request("getLocalLanAccessStatus"))["enabled"]);
        }

        [Fact]
        public async Task EnhancedConnectivity_EachChangeReconnects()
        {
            // Each of the three requests reconnects. The toggle follows the disable and turns the
            // setting back on, so the expected values run true, false, true.
            await using var client = await ServiceClient.StartAsync();
            await client.ConnectAsync("US", "UDP");
            foreach (var (action, enabled) in new[] { ("enableEnhancedConnectivity", true), ("disableEnhancedConnectivity", false), ("toggleEnhancedConnectivity", true) })
            {
                Assert.True((bool)await client.Request(action));
                await client.Push("status", s => (string)s["State"] == "disconnected");
                await client.Push("status", s => (string)s["State"] == "connected");
                Assert.Equal(enabled, (bool)(await client.Request("getEnhancedConnectivityStatus"))["enabled"]);
            }
        }

        [Fact]
        public async Task BadRequests_GetAnError_AndTheClientStaysConnected()
        {
            // Text that is not JSON and an unknown action each get an error reply, and the second
            // echoes id 7 and names the action. The final getStatus shows the socket stayed open,
            // since HandleRequestAsync turns failures into replies instead of ending the loop.
            await using var client = await ServiceClient.StartAsync();
            Assert.Equal("error", (string)(await client.Send("not json"))["type"]);
            var unknown = await client.Send("{\"id\": 7, \"action\": \"fly\"}");
            Assert.Equal("error", (string)unknown["type"]);
            Assert.Equal(7, (int)unknown["id"]);
            Assert.Contains("fly", (string)unknown["error"]);

            Assert.Equal("disconnected", (string)(await client.Request("getStatus"))["State"]);
        }
    }
}
