// Stand-in for the Atom VPN SDK's AtomManager (see README.md). It dials no real VPN: countries and protocols
// come from atom-inventory.json, which stands in for the inventory the real SDK fetches with the secret key;
// a dial is a short wait, and the traffic it reports is what this machine's network interfaces count.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Atom.Core.Models;
using Atom.SDK.Core;
using Atom.SDK.Core.CustomEventArgs;
using Atom.SDK.Core.CustomEventArgs.AtomShield;
using Atom.SDK.Core.Enumerations;
using Atom.SDK.Core.Enumerations.AtomShield;
using Atom.SDK.Core.Models;

namespace Atom.SDK.Net
{
    public record AtomConfiguration(string SecretKey, string ServiceName, string DirectoryName, string VpnInterfaceName);

    public class AtomManager
    {
        private static readonly TimeSpan DialTime = TimeSpan.FromSeconds(1);
        private static readonly int[] PauseMinutes = { 0, 5, 10, 15, 20, 30, 60 };

        private List<Country> countries;
        private List<Protocol> protocols;
        private object pendingDial;   // the dial under way: Cancel, or a newer Connect, takes it away
        private object pendingPause;  // the pause in force: Resume, or its timer, takes it away
        private ConnectionDetails connection;
        private bool shieldEstablished;
        private Timer packetTimer;

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<ConnectedEventArgs> Connected;
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<DialErrorEventArgs> DialError;
        public event EventHandler<AtomInitializedEventArgs> AtomInitialized;
        public event EventHandler<PacketsTransmittedEventArgs> PacketsTransmitted;
        public event EventHandler<PausedEventArgs> OnVPNPaused;
        public event EventHandler<AtomShieldStatusChangedEventArgs> AtomShieldStatusChanged;
#pragma warning disable CS0067 // declared for VPNManager's handlers; nothing in this stand-in causes them
        public event EventHandler<Atom.SDK.Core.ErrorEventArgs> Redialing;
        public event EventHandler<UnableToAccessInternetEventArgs> OnUnableToAccessInternet;
        public event EventHandler<AtomDependenciesMissingEventArgs> AtomDependenciesMissing;
        public event EventHandler<AtomShieldDataEventArgs> AtomShieldDataRecieved;
#pragma warning restore CS0067

        public Credentials Credentials { get; set; }
        public string UUID { get; set; }

        private class Inventory
        {
            public List<Country> Countries { get; set; }
            public List<Protocol> Protocols { get; set; }
        }

        public static AtomManager Initialize(AtomConfiguration configuration)
        {
            var inventory = JsonSerializer.Deserialize<Inventory>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "atom-inventory.json")));
            var manager = new AtomManager { countries = inventory.Countries, protocols = inventory.Protocols };

            // Raised shortly after returning, on another thread, so that handlers registered after Initialize receive it
            Task.Delay(300).ContinueWith(_ => manager.AtomInitialized?.Invoke(manager, new AtomInitializedEventArgs { IsInitializedSuccessfully = true }));
            return manager;
        }

        public List<Country> GetCountries() => countries;

        public List<Protocol> GetProtocols() => protocols;

        public List<Country> GetCountriesForSmartDialing() => countries.Where(c => c.IsSmartDialingSupported).ToList();

        public List<Country> GetOptimizedCountries() => countries.OrderBy(c => c.Latency).ToList();

        public Location GetRecommendedLocation() => new Location { Country = countries.MinBy(c => c.Latency) };

        // A dial replaces whatever connection there was
        public void Connect(VPNProperties properties)
        {
            var dial = new object();
            pendingDial = dial;
            connection = null;
            pendingPause = null;
            StopPackets();
            StateChanged?.Invoke(this, new StateChangedEventArgs { State = VPNState.Connecting });
            if (properties.AtomShieldFeatures != null)
            {
                AtomShieldStatusChanged?.Invoke(this, new AtomShieldStatusChangedEventArgs { Status = AtomShieldStatus.Establishing });
            }
            Task.Delay(DialTime).ContinueWith(_ => FinishDial(dial, properties));
        }

        private void FinishDial(object dial, VPNProperties properties)
        {
            if (Interlocked.CompareExchange(ref pendingDial, null, dial) != dial)
            {
                return;
            }

            var dedicated = properties.DedicatedDNSList != null;
            var country = dedicated ? null : countries.FirstOrDefault(c =>
                Matches(properties.Country?.ISOCode, c.ISOCode) || Matches(properties.Country?.CountrySlug, c.CountrySlug));
            var protocol = protocols.FirstOrDefault(p => Matches(properties.Protocol?.ProtocolSlug, p.ProtocolSlug));

            string error = null;
            if (Credentials == null && string.IsNullOrEmpty(UUID))
                error = "Neither credentials nor a UUID are set";
            else if (dedicated && properties.DedicatedDNSList.Count == 0)
                error = "The dedicated DNS list is empty";
            else if (!dedicated && country == null)
                error = $"Country '{properties.Country?.ISOCode}' is not in the inventory";
            else if (protocol == null)
                error = $"Protocol '{properties.Protocol?.ProtocolSlug}' is not in the inventory";
            if (error != null)
            {
                DialError?.Invoke(this, new DialErrorEventArgs { Message = error });
                return;
            }

            connection = new ConnectionDetails
            {
                Country = country,
                City = country?.Cities.FirstOrDefault(),
                Protocol = protocol,
                AllowLocalNetworkTraffic = properties.AllowLocalNetworkTraffic,
            };
            shieldEstablished = properties.AtomShieldFeatures != null;
            if (shieldEstablished)
            {
                AtomShieldStatusChanged?.Invoke(this, new AtomShieldStatusChangedEventArgs { Status = AtomShieldStatus.Established });
            }
            RaiseConnected();
            StateChanged?.Invoke(this, new StateChangedEventArgs { State = VPNState.Connected });
        }

        private static bool Matches(string wanted, string value) =>
            wanted != null && wanted.Equals(value, StringComparison.OrdinalIgnoreCase);

        public void Cancel()
        {
            if (Interlocked.Exchange(ref pendingDial, null) != null)
            {
                Disconnected?.Invoke(this, new DisconnectedEventArgs { Message = "The dial was cancelled" });
            }
        }

        public void Disconnect()
        {
            if (connection == null)
            {
                throw new InvalidOperationException("There is no VPN connection to disconnect");
            }

            connection = null;
            pendingPause = null;
            StopPackets();
            Disconnected?.Invoke(this, new DisconnectedEventArgs { Message = "Disconnected" });
            if (shieldEstablished)
            {
                shieldEstablished = false;
                AtomShieldStatusChanged?.Invoke(this, new AtomShieldStatusChangedEventArgs { Status = AtomShieldStatus.Disconnected });
            }
        }

        public Task Pause(PauseVPNTimer timer)
        {
            if (connection == null || pendingPause != null)
            {
                throw new InvalidOperationException("There is no running VPN connection to pause");
            }

            var pause = new object();
            pendingPause = pause;
            StopPackets();
            OnVPNPaused?.Invoke(this, new PausedEventArgs { State = VPNState.Paused });
            if (timer != PauseVPNTimer.MANUAL)
            {
                Task.Delay(TimeSpan.FromMinutes(PauseMinutes[(int)timer])).ContinueWith(_ =>
                {
                    if (Interlocked.CompareExchange(ref pendingPause, null, pause) == pause)
                    {
                        RaiseConnected();
                    }
                });
            }
            return Task.CompletedTask;
        }

        public void Resume()
        {
            if (Interlocked.Exchange(ref pendingPause, null) == null)
            {
                throw new InvalidOperationException("The VPN connection is not paused");
            }

            RaiseConnected();
        }

        private void RaiseConnected()
        {
            Connected?.Invoke(this, new ConnectedEventArgs { ConnectionDetails = connection });
            StopPackets();
            packetTimer = new Timer(_ => SendPackets(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        private void SendPackets()
        {
            var statistics = NetworkInterface.GetAllNetworkInterfaces().Select(i => i.GetIPStatistics()).ToList();
            PacketsTransmitted?.Invoke(this, new PacketsTransmittedEventArgs
            {
                BytesReceived = statistics.Sum(s => s.BytesReceived),
                BytesSent = statistics.Sum(s => s.BytesSent),
            });
        }

        private void StopPackets()
        {
            packetTimer?.Dispose();
            packetTimer = null;
        }
    }
}
