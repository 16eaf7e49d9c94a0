/*
 * Runs a console host that creates a VPN service on port 8892, starts it, then polls once a second
 * until a Ctrl+C or process-exit handler clears the running flag and stops the service. If startup
 * throws, the message is printed and the process exits with code 1. Both signal handlers go
 * through one shutdown routine guarded by the shared static flag. The remaining classes hold plain
 * data for status, connection requests and traffic counters, with defaults for state strings and
 * switching options.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using Newtonsoft.Json;

namespace MineLix.Business
{
    internal class Program
    {
        private static VPNService vpnService;
        /// <summary>
        /// Starts true so the wait loop in Main runs after startup, and is cleared only by
        /// ShutdownService.
        /// </summary>
        private static bool isRunning = true;

        private static async Task Main(string[] args)
        {
            Console.WriteLine("🚀 ========================================");
            Console.WriteLine("🚀 Starting Windows VPN Helper Service");
            Console.WriteLine("🚀 ========================================");

            // Register cleanup handlers
            Console.CancelKeyPress += OnCancelKeyPress;
            // The handlers are registered before the service is created, so a signal arriving
            // during startup finds vpnService null and the null-conditional call skips Stop.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

            try
            {
                // Create VPN service instance
                vpnService = new VPNService(8892);
                
                Console.WriteLine("🔧 Starting VPN Service on port 8892...");
                
                await vpnService.StartAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Failed to start VPN Service: {ex.Message}");
                // Exiting here means the wait loop below is reached only after StartAsync
                // completes without throwing.
                Environment.Exit(1);
            }

            // Keep the main thread alive until shutdown
            while (isRunning)
            {
                // The flag is checked once per second, so shutdown is noticed up to about a second
                // after it is cleared.
                await Task.Delay(1000);
            }

            Console.WriteLine("🛑 VPN Service stopped");
        }

        private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Console.WriteLine("🛑 Received shutdown signal (Ctrl+C)");
            // Cancelling the default Ctrl+C termination lets Main leave its loop and print the
            // stopped message instead of the process being killed.
            e.Cancel = true;
            ShutdownService();
        }

        private static void OnProcessExit(object sender, EventArgs e)
        {
            Console.WriteLine("🛑 Process exit signal received");
            ShutdownService();
        }

        private static void ShutdownService()
        {
            // A signal that arrives after shutdown has already begun does nothing, so Ctrl+C
            // followed by process exit does not stop the service twice.
            if (isRunning)
            {
                isRunning = false;
                vpnService?.Stop();
            }
        }
    }

    /// <summary>
    /// A new instance reports "disconnected" for both State and AdGuardStatus and stamps
    /// LastPacketUpdate with the local time of creation.
    /// </summary>
    public class VPNStatus
    {
        public string State { get; set; } = "disconnected";
        public bool IsPaused { get; set; }
        public string Country { get; set; }
        public string CurrentProtocol { get; set; }
        public string ConnectedLocation { get; set; }
        public string Error { get; set; }
        public DateTime? ConnectedTime { get; set; }
        public bool IsAllowLocalNetworkTrafficRequested { get; set; }
        public bool ExtensionsAvailable { get; set; }
        public string ExtensionStatus { get; set; }
        public long BytesReceived { get; set; }
        public long BytesSent { get; set; }
        public DateTime LastPacketUpdate { get; set; } = DateTime.Now;
        public bool IsInitialized { get; set; }
        public bool AllowLocalNetworkTraffic { get; set; }
        
        // AdGuard properties
        public bool AdGuardEnabled { get; set; }
        public string AdGuardStatus { get; set; } = "disconnected";
        public int AdGuardBlockedAds { get; set; }
        public bool EnhancedConnectivityEnabled { get; set; }
        public int AdGuardBlockedTrackers { get; set; }
        public bool AdGuardPreferenceEnabled { get; set; }
    }

    public class ConnectionParams
    {
        public string Country { get; set; }
        public string City { get; set; }
        public string Protocol { get; set; }
        public string SecondaryProtocol { get; set; }
        public string TertiaryProtocol { get; set; }
        public bool UseOptimization { get; set; }
        public bool UseSmartDialing { get; set; }
        public bool AllowLocalNetworkTraffic { get; set; }
        public bool UseTunnelAdapterForOpenVPNDialing { get; set; }
        
        // Protocol switching properties
        public bool EnableProtocolSwitch { get; set; } = true;
        public bool UseFailover { get; set; } = true;
        
        // Enhanced Connectivity and AdGuard properties
        public bool EnhancedConnectivityEnabled { get; set; }
        public bool AdGuardEnabled { get; set; }
    }

    public class PacketData
    {
        public long BytesReceived { get; set; }
        public long BytesSent { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
