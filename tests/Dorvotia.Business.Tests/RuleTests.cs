/*
 * Checks, through the WebSocket test client, the service rules that dialing depends on. These are
 * which inventory protocol a requested protocol string resolves to, how an unknown protocol or an
 * incomplete dedicated-IP host is reported, that actions and queries are refused until the SDK
 * reports it is initialized, and that a second connect replaces a dial that has not finished. Each
 * test starts its own service on a fresh port and disposes of it at the end.
 */
using System.Threading.Tasks;
using Xunit;

namespace Dorvotia.Business.Tests
{
    // The rules that the jobs rest on: protocol matching, the not-initialized guards, a dial still pending
    public class RuleTests
    {
        /// <summary>
        /// Each row pairs a requested protocol with the inventory name that the connected status
        /// must report; "UDP" resolves to "OpenVPN UDP" by a partial match rather than by its exact
        /// name.
        /// </summary>
        [Theory]
        [InlineData("UDP", "OpenVPN UDP")]
        [InlineData("OpenVPN TCP", "OpenVPN TCP")]
        [InlineData("IKEv2", "IPSec/IKEv2")]
        [InlineData("WireGuard", "WireGuard UDP")]
        public async Task Connect_FindsTheProtocolBySlugNameOrPartialMatch(string protocol, string name)
        {
            await using var client = await ServiceClient.StartAsync();
            Assert.Equal(name, (string)(await client.ConnectAsync("united-states", protocol))["CurrentProtocol"]);
        }

        /// <summary>
        /// "IKEV" still resolves to "IPSec/IKEv2", so the dedicated-IP lookup also matches a
        /// fragment whose case differs from the name.
        /// </summary>
        [Theory]
        [InlineData("IKEV", "IPSec/IKEv2")]
        [InlineData("OpenVPN TCP", "OpenVPN TCP")]
        [InlineData("IKEv2", "IPSec/IKEv2")]
        [InlineData("WireGuard", "WireGuard UDP")]
        public async Task ConnectDedicatedIP_FindsTheProtocolBySlugNameOrPartialMatch(string protocol, string name)
        {
            await using var client = await ServiceClient.StartAsync();
            await client.InitializeAsync();
            await client.Request("setUUID", new { uuid = "device-uuid" });
            await client.Request("connectDedicatedIP", new { hosts = new[] { new { dns = "dedicated.example", protocol } }, dedicatedIP = "127.0.0.1" });
            // The request result is not checked here; the chosen protocol is read from the first
            // connected status pushed after the request was sent.
            Assert.Equal(name, (string)(await client.Push("status", s => (string)s["State"] == "connected"))["CurrentProtocol"]);
        }

        [Fact]
        public async Task AProtocolThatMatchesNothing_EndsInADialError()
        {
            await using var client = await ServiceClient.StartAsync();
            await client.InitializeAsync();
            await client.Request("setUUID", new { uuid = "device-uuid" });

            // An unknown protocol does not make the request fail: connect still returns true, and
            // the problem arrives later as an error status.
            Assert.True((bool)await client.Request("connect", new { country = "US", protocol = "L2TP" }));
            Assert.Equal("Protocol 'L2TP' is not in the inventory", (string)(await client.Push("status", s => (string)s["State"] == "error"))["Error"]);

            // Send resets the push cursor when this request goes out, so the test waits for a new
            // error status rather than matching the first one again.
            Assert.True((bool)await client.Request("connectDedicatedIP", new { hosts = new[] { new { dns = "dedicated.example", protocol = "L2TP" } }, dedicatedIP = "127.0.0.1" }));
            Assert.Equal("Protocol 'L2TP' is not in the inventory", (string)(await client.Push("status", s => (string)s["State"] == "error"))["Error"]);
        }

        [Fact]
        public async Task ConnectDedicatedIP_WithNoHostThatNamesDnsAndProtocol_IsRefused()
        {
            await using var client = await ServiceClient.StartAsync();
            await client.InitializeAsync();
            // A host without a protocol leaves no usable host, so unlike the unknown-protocol case
            // the request itself returns false, and an error status is also pushed.
            Assert.False((bool)await client.Request("connectDedicatedIP", new { hosts = new[] { new { dns = "dedicated.example" } }, dedicatedIP = "127.0.0.1" }));
            Assert.Equal("No valid hosts found in the provided data", (string)(await client.Push("status", s => (string)s["State"] == "error"))["Error"]);
        }

        [Fact]
        public async Task UntilInitialized_ActionsAreRefused()
        {
            await using var client = await ServiceClient.StartAsync();
            // One data object carries the fields that any listed action could read, so the same
            // payload serves each request.
            var data = new { country = "US", protocol = "UDP", hosts = new[] { new { dns = "dedicated.example", protocol = "UDP" } }, dedicatedIP = "127.0.0.1", timer = "MANUAL" };
            foreach (var action in new[] { "connect", "connectDedicatedIP", "disconnect", "cancel", "pause", "resume" })
            {
                Assert.False((bool)await client.Request(action, data));
            }
            foreach (var action in new[] { "getProtocols", "getCountriesForSmartDialing", "getOptimizedCountries" })
            {
                // While the service is uninitialized, the query actions return an empty result
                // rather than false.
                Assert.Empty(await client.Request(action));
            }
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, (await client.Request("getRecommendedCountry")).Type);

            // Initialize has returned, but the SDK has not yet said it is initialized
            Assert.True((bool)await client.Request("initialize", new { secretKey = "test-secret-key" }));
            // Connect is still refused in the window before the SDK's initialized status, and
            // getStatus reports that window as still initializing.
            Assert.False((bool)await client.Request("connect", data));
            Assert.Contains("still initializing", (string)(await client.Request("getStatus"))["Error"]);
        }

        [Fact]
        public async Task Connect_CancelsADialStillPending()
        {
            await using var client = await ServiceClient.StartAsync();
            await client.InitializeAsync();
            await client.Request("setUUID", new { uuid = "device-uuid" });
            await client.Request("connect", new { country = "US", protocol = "UDP" });

            // The first dial is left pending. The second connect is accepted, a disconnected
            // status follows, and only then does a connection to GB arrive.
            Assert.True((bool)await client.Request("connect", new { country = "GB", protocol = "UDP" }));
            await client.Push("status", s => (string)s["State"] == "disconnected");
            Assert.Equal("GB", (string)(await client.Push("status", s => (string)s["State"] == "connected"))["Country"]);
        }
    }
}
