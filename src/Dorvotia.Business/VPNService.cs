/*
 * Serves VPNManager to pages on this machine over a WebSocket. StartAsync creates the manager,
 * routes its status and packet callbacks into Broadcast, opens an HttpListener on localhost and
 * starts an accept loop that runs on its own. That loop answers plain HTTP with 400 and a
 * non-loopback Origin with 403. Each accepted socket gets a receive loop that parses every whole
 * message as a JSON request, runs its action on the manager and sends back a reply carrying the
 * request's id. Replies and broadcasts both go through SendAsync and the clients map, whose
 * per-socket semaphore lets only one send at a time reach a socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MineLix.Business
{
    public class VPNService
    {
        private readonly int port;
        /// <summary>
        /// Holds each socket whose receive loop is running, with the lock for its sends.
        /// HandleClientAsync adds the entry before its first read and removes it when the loop
        /// ends, and only sockets present here get broadcasts or replies.
        /// </summary>
        private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> clients = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
        private HttpListener httpListener;
        private VPNManager vpnManager;

        public VPNService(int port)
        {
            this.port = port;
        }

        public Task StartAsync()
        {
            vpnManager = new VPNManager();
            vpnManager.SetStatusUpdateHandler(status => Broadcast(new { type = "status", data = status }));
            vpnManager.SetPacketUpdateHandler(packets => Broadcast(new { type = "packets", data = packets }));

            httpListener = new HttpListener();
            httpListener.Prefixes.Add($"http://localhost:{port}/");
            httpListener.Start();
            Console.WriteLine($"[VPNService] Listening on ws://localhost:{port}/");

            _ = AcceptClientsAsync();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Order matters. Closing the listener first makes the pending GetContextAsync fail while
        /// IsListening is already false, so the accept loop ends without logging. Aborting each
        /// socket then makes its pending ReceiveAsync throw, so each receive loop ends through its
        /// finally. The null-conditional calls let Stop run even if StartAsync never did.
        /// </summary>
        public void Stop()
        {
            Console.WriteLine("[VPNService] Stopping");
            httpListener?.Close();
            foreach (var client in clients.Keys)
            {
                client.Abort();
            }
            clients.Clear();
            vpnManager?.Dispose();
        }

        private async Task AcceptClientsAsync()
        {
            while (httpListener.IsListening)
            {
                try
                {
                    var context = await httpListener.GetContextAsync();
                    if (!context.Request.IsWebSocketRequest)
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                        continue;
                    }

                    // Only this machine's pages may talk to the service; a client that is not a browser sends no Origin
                    var origin = context.Request.Headers["Origin"];
                    if (origin != null && !(Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback))
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        continue;
                    }

                    var webSocketContext = await context.AcceptWebSocketAsync(null);
                    Console.WriteLine("[VPNService] Client connected");
                    _ = HandleClientAsync(webSocketContext.WebSocket);
                }
                catch (Exception ex)
                {
                    // Exceptions after Stop are expected and not logged; while still listening, a
                    // failed accept is logged and the loop goes on.
                    if (httpListener.IsListening)
                    {
                        Console.WriteLine($"[VPNService] Error accepting client: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Messages from one socket are handled strictly in turn: the next is not read until the
        /// reply to the last has been sent. So a slow action delays that client's later requests
        /// but not other clients'. Any exception, including the one Stop's Abort causes, ends the
        /// loop, and the finally unregisters the socket.
        /// </summary>
        private async Task HandleClientAsync(WebSocket client)
        {
            clients[client] = new SemaphoreSlim(1, 1);
            // The 8 KB buffer is reused for every read, and reads are appended until EndOfMessage,
            // so a 20,000-byte message might arrive as 8,192 + 8,192 + 3,616 bytes.
            var buffer = new byte[8192];
            try
            {
                while (client.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Write(buffer, 0, received.Count);
                    }
                    while (!received.EndOfMessage);

                    // The peer's close frame is answered with a normal close and is never parsed
                    // as a request.
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        break;
                    }

                    var response = await HandleRequestAsync(Encoding.UTF8.GetString(message.ToArray()));
                    await SendAsync(client, JsonConvert.SerializeObject(response));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNService] Client connection ended: {ex.Message}");
            }
            finally
            {
                clients.TryRemove(client, out _);
                Console.WriteLine("[VPNService] Client disconnected");
            }
        }

        /// <summary>
        /// Never throws: text that is not a JSON object, an unknown action, a bad argument or a
        /// manager exception becomes an object with type "error", the id and the message. The id is
        /// echoed whatever its JSON type, so clients can match replies. It is null when the request
        /// lacks one or parsing failed, since request is still null then: "not json" gives a null
        /// id, while {"id":7,"action":"fly"} gives id 7.
        /// </summary>
        private async Task<object> HandleRequestAsync(string message)
        {
            JObject request = null;
            try
            {
                request = JObject.Parse(message);
                var action = (string)request["action"];
                // Missing or non-object data becomes an empty object, so the lookups in
                // ExecuteAsync give null instead of throwing.
                var data = request["data"] as JObject ?? new JObject();
                Console.WriteLine($"[VPNService] Request: {action}");

                var result = await ExecuteAsync(action, data);
                return new { type = "response", id = request["id"], action, result };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNService] Request failed: {ex.Message}");
                return new { type = "error", id = request?["id"], error = ex.Message };
            }
        }

        /// <summary>
        /// Each action maps to one VPNManager call whose result is passed back unchanged, and
        /// string arguments are read by key, a missing key becoming null through the JToken cast.
        /// storeCredentials has no result and reports true once it returns without throwing. An
        /// unknown action throws and is reported by HandleRequestAsync.
        /// </summary>
        private async Task<object> ExecuteAsync(string action, JObject data)
        {
            switch (action)
            {
                case "initialize":
                    return await vpnManager.Initialize((string)data["secretKey"], (string)data["serviceName"], (string)data["directoryName"], (string)data["vpnInterfaceName"]);
                case "storeCredentials":
                    vpnManager.StoreCredentials((string)data["username"], (string)data["password"]);
                    return true;
                case "setCredentials":
                    return await vpnManager.SetCredentials((string)data["username"], (string)data["password"]);
                case "setUUID":
                    return await vpnManager.SetUUID((string)data["uuid"]);
                case "connect":
                    return await vpnManager.ConnectWithParameters(data.ToObject<ConnectionParams>());
                case "connectDedicatedIP":
                    return await vpnManager.ConnectWithDedicatedIP(data["hosts"]?.ToObject<List<Dictionary<string, object>>>(), (string)data["dedicatedIP"]);
                case "disconnect":
                    return await vpnManager.Disconnect();
                case "cancel":
                    return await vpnManager.Cancel();
                case "pause":
                    // Enum.Parse takes a member name or a number, so "MINUTES_5" and 1 give the
                    // same value, and a missing timer throws into an error reply. The cast to the
                    // SDK enum goes by number, so both enums must keep the same values.
                    var timer = Enum.Parse<PauseVPNTimer>(data["timer"]?.ToString());
                    return await vpnManager.Pause((Atom.SDK.Core.Enumerations.PauseVPNTimer)timer);
                case "resume":
                    return await vpnManager.Resume();
                case "getCountries":
                    return await vpnManager.GetCountries();
                case "getCountriesForSmartDialing":
                    return await vpnManager.GetCountriesForSmartDialing();
                case "getOptimizedCountries":
                    return await vpnManager.GetOptimizedCountries();
                case "getRecommendedCountry":
                    return await vpnManager.GetRecommendedCountry();
                case "getProtocols":
                    return await vpnManager.GetProtocols();
                case "getStatus":
                    return vpnManager.GetCurrentStatus();
                case "enableAdGuard":
                    return await vpnManager.EnableAdGuard();
                case "disableAdGuard":
                    return await vpnManager.DisableAdGuard();
                case "getAdGuardStatus":
                    return vpnManager.GetAdGuardStatus();
                case "enableLocalLanAccess":
                    return await vpnManager.EnableLocalLanAccess();
                case "disableLocalLanAccess":
                    return await vpnManager.DisableLocalLanAccess();
                case "toggleLocalLanAccess":
                    return await vpnManager.ToggleLocalLanAccess();
                case "getLocalLanAccessStatus":
                    return vpnManager.GetLocalLanAccessStatus();
                case "enableEnhancedConnectivity":
                    return await vpnManager.EnableEnhancedConnectivity();
                case "disableEnhancedConnectivity":
                    return await vpnManager.DisableEnhancedConnectivity();
                case "toggleEnhancedConnectivity":
                    return await vpnManager.ToggleEnhancedConnectivity();
                case "getEnhancedConnectivityStatus":
                    return vpnManager.GetEnhancedConnectivityStatus();
                default:
                    throw new ArgumentException($"Unknown action: {action}");
            }
        }

        /// <summary>
        /// Serializes once, then starts one send per registered socket without awaiting it, so a
        /// slow socket holds up neither the others nor the manager callback that called this.
        /// </summary>
        private void Broadcast(object message)
        {
            var json = JsonConvert.SerializeObject(message);
            foreach (var client in clients.Keys)
            {
                _ = SendAsync(client, json);
            }
        }

        // Sends to one client go one at a time
        private async Task SendAsync(WebSocket client, string json)
        {
            if (!clients.TryGetValue(client, out var sendLock))
            {
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(json);
            // A WebSocket allows only one outstanding send, so replies and broadcasts to one
            // socket wait their turn here.
            await sendLock.WaitAsync();
            try
            {
                await client.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Errors are logged instead of thrown, so a failed broadcast leaves no faulted
                // discarded task and a failed reply does not by itself end the receive loop.
                Console.WriteLine($"[VPNService] Error sending to client: {ex.Message}");
            }
            finally
            {
                sendLock.Release();
            }
        }
    }
}
