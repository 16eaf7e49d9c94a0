/*
 * Runs a real VPNService on a free loopback port and drives it over a WebSocket with JSON
 * messages. A background loop appends every incoming message to one list, and both replies and
 * pushes are found by polling that list from an index, so a message that arrived before the wait
 * began is still seen. Send moves the shared cursor to the end of the list when a request goes
 * out, and each Push advances it past what it took. Pushes are therefore consumed in order, and
 * only those following the latest request are considered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using MineLix.Business;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dorvotia.Business.Tests
{
    // Starts a VPNService on a free port and talks to it as the desktop UI does: JSON messages over a WebSocket.
    public sealed class ServiceClient : IAsyncDisposable
    {
        /// <summary>
        /// Every message received, in arrival order; the receive loop adds to it and the waiters
        /// search it, both under a lock on the list.
        /// </summary>
        private readonly List<JObject> messages = new List<JObject>();
        private readonly ClientWebSocket socket = new ClientWebSocket();
        /// <summary>
        /// Index from which Push starts searching.
        /// </summary>
        private int cursor;
        /// <summary>
        /// Request ids count up from 1 for each client, and Request checks that the reply carries
        /// the id just used.
        /// </summary>
        private int lastId;

        private ServiceClient(VPNService service, int port)
        {
            Service = service;
            Port = port;
        }

        public VPNService Service { get; }
        public int Port { get; }

        public static Uri Address(int port) => new Uri($"ws://localhost:{port}/");

        public static async Task<ServiceClient> StartAsync()
        {
            // Binding port 0 lets the operating system pick a free port; the listener is then
            // stopped so that the service can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var service = new VPNService(port);
            await service.StartAsync();
            var client = new ServiceClient(service, port);
            await client.socket.ConnectAsync(Address(port), default);
            // The receive loop runs in the background for the life of the socket, and its task is
            // not awaited.
            _ = client.ReceiveAsync();
            return client;
        }

        public async Task InitializeAsync()
        {
            Assert.True((bool)await Request("initialize", new { secretKey = "test-secret-key", serviceName = "DorvoTia", directoryName = "DorvoTia", vpnInterfaceName = "DorvoTia VPN" }));
            // The initialize request returning true is not enough; the client also waits for a
            // status push that reports IsInitialized.
            await Push("status", s => (bool)s["IsInitialized"]);
        }

        // Initializes, sets credentials and connects; returns the first status that says connected
        public async Task<JToken> ConnectAsync(string country, string protocol)
        {
            await InitializeAsync();
            Assert.True((bool)await Request("setCredentials", new { username = "user", password = "secret" }));
            Assert.True((bool)await Request("connect", new { country, protocol }));
            return await Push("status", s => (string)s["State"] == "connected");
        }

        // Sends a request and returns the result of its response
        public async Task<JToken> Request(string action, object data = null)
        {
            var reply = await Send(JsonConvert.SerializeObject(new { id = ++lastId, action, data }));
            // A reply of type error fails here, since Send also stops at error messages.
            Assert.Equal("response", (string)reply["type"]);
            Assert.Equal(lastId, (int)reply["id"]);
            return reply["result"];
        }

        // Sends any text and returns the reply to it; the pushes it causes are looked for from here on
        public async Task<JObject> Send(string text)
        {
            int start;
            lock (messages)
            {
                start = cursor = messages.Count;
            }
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
            // The reply is the first response or error after the send point; ids are not compared
            // here.
            return (await WaitFor(start, m => (string)m["type"] == "response" || (string)m["type"] == "error")).message;
        }

        // Waits for the next push of this type that matches, after the last one taken
        public async Task<JToken> Push(string type, Func<JToken, bool> match = null)
        {
            var (message, index) = await WaitFor(cursor, m => (string)m["type"] == type && (match == null || match(m["data"])));
            // Moving past the match lets a second Push of the same type find the next message. For
            // example, a disconnected status at index 7 sets the cursor to 8, so a following wait
            // for connected starts at 8.
            cursor = index + 1;
            return message["data"];
        }

        private async Task<(JObject message, int index)> WaitFor(int from, Predicate<JObject> match)
        {
            // Polls every 20 ms for at most 15000 ms, which is 750 checks, before giving up with a
            // TimeoutException.
            for (var waited = 0; waited < 15000; waited += 20)
            {
                lock (messages)
                {
                    var index = messages.FindIndex(from, match);
                    if (index >= 0)
                    {
                        return (messages[index], index);
                    }
                }
                await Task.Delay(20);
            }
            throw new TimeoutException("The expected message did not arrive");
        }

        private async Task ReceiveAsync()
        {
            var buffer = new byte[65536];
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(buffer, default);
                    // A message may arrive in several frames, and they are joined until
                    // EndOfMessage.
                    message.Write(buffer, 0, received.Count);
                }
                while (!received.EndOfMessage);

                // A close frame ends the loop without adding anything to the list.
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                lock (messages)
                {
                    messages.Add(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                }
            }
        }

        public ValueTask DisposeAsync()
        {
            // The service is stopped before the socket is disposed, and no close handshake is
            // sent.
            Service.Stop();
            socket.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
