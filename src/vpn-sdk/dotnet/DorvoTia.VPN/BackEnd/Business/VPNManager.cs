/*
 * Wraps the Atom SDK's AtomManager behind one status-reporting object. Initialize builds the
 * configuration, creates the manager and subscribes the event handlers, but connecting is refused
 * until the AtomInitialized event confirms success and IsAtomManagerReady sees countries and
 * protocols. Every SDK event and every public call changes one shared VPNStatus, and
 * NotifyStatusUpdate pushes a copy of it to the registered handler, dropping identical snapshots
 * that arrive within 100 ms. The connect paths turn strings into SDK Country and Protocol objects,
 * add stored preferences (ad blocking, local LAN, enhanced connectivity) and apply stored
 * credentials just before AtomManager.Connect. While connected, a one-second timer turns byte
 * totals into per-tick deltas for the packet handler, and preference changes made while connected
 * trigger a disconnect, a delay and a reconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Atom.SDK.Net;
using Atom.SDK.Core;
using Atom.SDK.Core.Enumerations;
using Atom.SDK.Core.Enumerations.AtomShield;
using Atom.Core.Models;
using Atom.SDK.Core.Models;

namespace MineLix.Business
{
    /// <summary>
    /// Call SetStatusUpdateHandler before Initialize if early notifications matter, because
    /// NotifyStatusUpdate invokes the handler with ?. and drops anything raised while it is null.
    /// SDK event handlers, the packet timer callback and the public async methods all read and
    /// write currentStatus and the tracking fields directly.
    /// </summary>
    public class VPNManager
    {
        /// <summary>
        /// Stays null until Initialize succeeds and is set back to null when Initialize fails.
        /// Every SDK-facing public method checks it, along with isInitialized, before use.
        /// </summary>
        private AtomManager atomManagerInstance;
        /// <summary>
        /// Built from Initialize's four arguments and handed to AtomManager.Initialize.
        /// </summary>
        private AtomConfiguration atomConfiguration;
        /// <summary>
        /// The single mutable status object shared by the event handlers, the packet timer and the
        /// public methods. Outside callers only ever receive field-by-field copies from
        /// GetCurrentStatus.
        /// </summary>
        private VPNStatus currentStatus;
        /// <summary>
        /// Invoked by NotifyStatusUpdate. While it is null, snapshots are still serialized and the
        /// throttle fields still advance, but nothing is delivered.
        /// </summary>
        private Action<VPNStatus> statusUpdateHandler;
        /// <summary>
        /// When this is null, UpdatePacketStats returns at once and the byte baselines do not move.
        /// </summary>
        private Action<PacketData> packetUpdateHandler;
        private HttpClient httpClient;
        /// <summary>
        /// Set to true only in AtomManagerInstance_AtomInitialized, after a successful event and a
        /// passing readiness check. The getters, SetCredentials, SetUUID, Disconnect, Cancel, Pause
        /// and Resume all require it.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// Paired with isInitialized as a gate. After Initialize it is (waiting=true,
        /// initialized=false); after a successful AtomInitialized it is (false, true).
        /// ConnectWithParameters needs exactly the second pair.
        /// </summary>
        private bool waitingForAtomInitialized;
        
        // Packet monitoring timer
        private System.Threading.Timer packetUpdateTimer;
        
        // Track previous values to calculate differences
        private long lastBytesReceived = 0;
        /// <summary>
        /// Baseline for the sent-bytes delta. Like lastBytesReceived, it lasts across connections
        /// and changes only when UpdatePacketStats emits a packet update.
        /// </summary>
        private long lastBytesSent = 0;
        
        // Performance management - prevent spam and duplicate events
        private string lastStatusState = "";
        /// <summary>
        /// Serialized form of the last snapshot that passed the throttle. An identical JSON string
        /// within the throttle window is treated as a duplicate.
        /// </summary>
        private string lastStatusJson = "";
        /// <summary>
        /// Starts at MinValue, so the first notification is always older than the window and is
        /// always delivered.
        /// </summary>
        private DateTime lastStatusUpdate = DateTime.MinValue;
        /// <summary>
        /// Duplicate window. For example, the same snapshot at 0 ms and again at 60 ms is delivered
        /// once; if it comes again at 160 ms it is delivered a second time.
        /// </summary>
        private readonly TimeSpan statusUpdateThrottle = TimeSpan.FromMilliseconds(100);
        
        // Store credentials for reconnection
        private string storedUsername = "";
        /// <summary>
        /// Both values stay in memory so that ApplyCredentials can push them to the SDK before
        /// every connect, including the reconnects started by preference toggles.
        /// </summary>
        private string storedPassword = "";

        /// <summary>
        /// Only prepares local state. The SDK is not touched until Initialize runs.
        /// </summary>
        public VPNManager()
        {
            currentStatus = new VPNStatus();
            // The client gets a 30-second timeout here and is disposed in Dispose.
            httpClient = new HttpClient();
            
            // Configure HTTP client for API calls
            httpClient.Timeout = TimeSpan.FromSeconds(30);
        }
        
        /// <summary>
        /// Returns true once the SDK object exists, the handlers are subscribed and the country
        /// list is non-empty. It does not wait for readiness, which arrives later through
        /// AtomInitialized. Any exception pushes an "error" status, clears both gate flags and the
        /// manager reference, and returns false instead of propagating.
        /// </summary>
        public async Task<bool> Initialize(string secretKey, string serviceName, string directoryName, string vpnInterfaceName)
        {
            try
            {
                Console.WriteLine("[VPNManager] Starting initialization...");
                
                // Validate input parameters
                if (string.IsNullOrEmpty(secretKey))
                {
                    // Thrown into the local catch, so the caller sees false and an error status
                    // rather than an exception.
                    throw new ArgumentException("Secret key cannot be null or empty");
                }
                
                // The four arguments are passed to the SDK configuration unchanged. Only secretKey
                // is validated here.
                atomConfiguration = new AtomConfiguration(secretKey, serviceName, directoryName, vpnInterfaceName);
                
                // A null result is turned into an exception so that the catch below resets the
                // flags and the manager reference.
                atomManagerInstance = AtomManager.Initialize(atomConfiguration);
                
                if (atomManagerInstance == null)
                {
                    throw new InvalidOperationException("AtomManager.Initialize returned null");
                }
                
                // Register all event handlers
                RegisterEvents();
                
                // Set the flag to indicate we're waiting for AtomInitialized event
                waitingForAtomInitialized = true;
                // The waiting flag is set before the country query. If the query fails, the catch
                // clears it again, so a failed Initialize never leaves the gate half-open.
                Console.WriteLine($"[VPNManager] Set waitingForAtomInitialized flag to: {waitingForAtomInitialized}");
                
                // Verify SDK is properly initialized by checking if we can get countries
                var countries = atomManagerInstance.GetCountries();
                // The country list serves only as a sanity check. An empty list aborts into the
                // catch, which leaves the manager unusable until Initialize is called again.
                Console.WriteLine($"[VPNManager] Retrieved {countries.Count} countries from AtomManager");
                if (countries == null || countries.Count == 0)
                {
                    throw new InvalidOperationException("AtomManager initialized but no countries available");
                }
                
                // Check if AtomManager already has countries/protocols (hot reload scenario)
                if (IsAtomManagerReady())
                {
                    // Whichever branch runs, isInitialized stays false here. The readiness result
                    // is only logged, and the connect gate opens only in
                    // AtomManagerInstance_AtomInitialized.
                    Console.WriteLine("[VPNManager] AtomManager has countries/protocols available (likely hot reload)");
                    Console.WriteLine("[VPNManager] Will wait for AtomInitialized event before allowing connections");
                    // Don't set isInitialized = true yet - wait for AtomInitialized event
                }
                else
                {
                    Console.WriteLine("[VPNManager] AtomManager setup complete, waiting for AtomInitialized event...");
                    Console.WriteLine($"[VPNManager] Current state: waitingForAtomInitialized={waitingForAtomInitialized}, isInitialized={isInitialized}");
                    // Don't set isInitialized = true yet - wait for AtomInitialized event
                }
                
                // All the work above runs synchronously, so the returned task is already complete
                // when the method returns.
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"VPN Manager initialization failed: {ex.Message}");
                Console.WriteLine($"Exception type: {ex.GetType().Name}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                    Console.WriteLine($"Inner exception type: {ex.InnerException.GetType().Name}");
                    Console.WriteLine($"Inner stack trace: {ex.InnerException.StackTrace}");
                }
                
                // Sets State to "error" and puts the message into Error, then notifies. This
                // happens before the flags are cleared, so the snapshot sent still carries the
                // previous IsInitialized value.
                UpdateStatus("error", $"Failed to initialize VPN Manager: {ex.Message}");
                
                // Mark as not initialized on failure
                isInitialized = false;
                waitingForAtomInitialized = false;
                // Dropping the reference makes every later public call fail its null check until a
                // new Initialize succeeds.
                atomManagerInstance = null;
                
                return false;
            }
        }

        /// <summary>
        /// Subscribes twelve handlers to the current manager, and Dispose removes the same twelve.
        /// A null manager only logs and returns. A subscription exception is rethrown so that
        /// Initialize's catch handles it.
        /// </summary>
        private void RegisterEvents()
        {
            Console.WriteLine("[VPNManager] Registering event handlers");
            
            try
            {
                if (atomManagerInstance == null)
                {
                    Console.WriteLine("[VPNManager] AtomManager instance is null during event registration");
                    return;
                }

                atomManagerInstance.StateChanged += AtomManagerInstance_StateChanged;
                atomManagerInstance.Connected += AtomManagerInstance_Connected;
                atomManagerInstance.Disconnected += AtomManagerInstance_Disconnected;
                atomManagerInstance.DialError += AtomManagerInstance_DialError;
                atomManagerInstance.Redialing += AtomManagerInstance_Redialing;
                atomManagerInstance.OnUnableToAccessInternet += AtomManagerInstance_OnUnableToAccessInternet;
                atomManagerInstance.AtomInitialized += AtomManagerInstance_AtomInitialized;
                atomManagerInstance.AtomDependenciesMissing += AtomManagerInstance_AtomDependenciesMissing;
                atomManagerInstance.PacketsTransmitted += AtomManagerInstance_PacketsTransmitted;
                atomManagerInstance.OnVPNPaused += AtomManagerInstance_OnVPNPaused;
                
                // AtomShield event handlers (using correct event names)
                atomManagerInstance.AtomShieldStatusChanged += AtomManagerInstance_AtomShieldStatusChanged;
                atomManagerInstance.AtomShieldDataRecieved += AtomManagerInstance_AtomShieldDataRecieved;
                
                Console.WriteLine("[VPNManager] All event handlers registered successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] Error registering events: {ex.Message}");
                // Rethrown so that Initialize reports the failure and clears its state.
                throw;
            }
        }

        /// <summary>
        /// Lower-cases the SDK enum name to form State, so an enum value Connected becomes
        /// "connected", the string that the rest of the class compares against. lastStatusState
        /// briefly holds the original casing for logging, and NotifyStatusUpdate then overwrites it
        /// with the lower-cased state.
        /// </summary>
        private void AtomManagerInstance_StateChanged(object sender, StateChangedEventArgs e)
        {
            string oldState = string.IsNullOrEmpty(lastStatusState) ? "INITIAL" : lastStatusState;
            Console.WriteLine($"[VPNManager] StateChanged: {oldState} → {e?.State}");
            lastStatusState = e?.State.ToString() ?? "";
            // The text passed here goes into the Error field, because UpdateStatus stores every
            // message there.
            UpdateStatus(e.State.ToString().ToLower(), $"State changed to {e.State}");
        }

        /// <summary>
        /// Fills currentStatus from the connection details, clears the pause flag and starts the
        /// packet timer, then notifies. If filling the status throws, the state becomes "error"
        /// with a fixed message instead.
        /// </summary>
        private void AtomManagerInstance_Connected(object sender, ConnectedEventArgs e)
        {
            Console.WriteLine("[VPNManager] Connected event triggered");
            // Used only for the log. A null Country is labeled as a dedicated-IP connection,
            // because ConnectWithDedicatedIP builds its properties without a country.
            var countryInfo = e?.ConnectionDetails?.Country != null 
                ? e.ConnectionDetails?.Country.ToString() 
                : "DEDICATED IP";
            Console.WriteLine($"[VPNManager] Connected to: {countryInfo}");
            Console.WriteLine($"[VPNManager] Connection Details - Country: {e?.ConnectionDetails?.Country}, City: {e?.ConnectionDetails?.City?.Name}, Protocol: {e?.ConnectionDetails?.Protocol?.Name}, AllowLocalNetworkTraffic: {e?.ConnectionDetails?.AllowLocalNetworkTraffic}");
            
            try
            {
                currentStatus.State = "connected";
                // This string is reused as the country argument by EnableAdGuard, DisableAdGuard
                // and ReconnectWithCurrentSettings. ConnectWithParameters then matches it against
                // ISOCode or CountrySlug, and creates a new Country when nothing matches.
                currentStatus.Country = e?.ConnectionDetails?.Country?.ToString() ?? "Unknown";
                // The protocol's Name is stored, not its slug. A later reconnect passes it back as
                // Protocol, and ConnectWithParameters accepts a match on either slug or name.
                currentStatus.CurrentProtocol = e?.ConnectionDetails?.Protocol?.Name ?? "Unknown";
                currentStatus.ConnectedLocation = e?.ConnectionDetails?.City?.Name;
                currentStatus.ConnectedTime = DateTime.Now;
                currentStatus.IsPaused = false; // Ensure pause state is cleared on connection
                
                // Handle Local LAN Access from connection details
                currentStatus.IsAllowLocalNetworkTrafficRequested = e?.ConnectionDetails?.AllowLocalNetworkTraffic ?? false;
                currentStatus.AllowLocalNetworkTraffic = currentStatus.AllowLocalNetworkTraffic; // Keep current setting for UI
                
                Console.WriteLine($"[VPNManager] Status updated - State: {currentStatus.State}, Country: {currentStatus.Country}, Protocol: {currentStatus.CurrentProtocol}, Local LAN Access: {currentStatus.AllowLocalNetworkTraffic}");
                
                // Start packet monitoring when connection is established
                StartPacketMonitoring();
                
                // Notifies after the timer starts, so the first packet tick and this snapshot can
                // arrive in either order.
                NotifyStatusUpdate();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] Error in Connected event handler: {ex.Message}");
                // A failure while copying the details still tells listeners something went wrong
                // rather than leaving the state unchanged.
                currentStatus.State = "error";
                currentStatus.Error = "Error processing connection event";
                NotifyStatusUpdate();
            }
        }

        /// <summary>
        /// Clears the pause flag and connected time, stops the packet timer and notifies. Country,
        /// protocol, byte totals and the ad-blocking fields keep their last values.
        /// </summary>
        private void AtomManagerInstance_Disconnected(object sender, DisconnectedEventArgs e)
        {
            Console.WriteLine("[VPNManager] Disconnected event triggered");
            Console.WriteLine($"[VPNManager] Disconnection Details - Message: {e?.Message}");
            
            // Any state other than "connected" also stops EnableAdGuard, the LAN methods and the
            // enhanced-connectivity methods from triggering a reconnect.
            currentStatus.State = "disconnected";
            currentStatus.IsPaused = false; // Ensure pause state is cleared on disconnection
            currentStatus.ConnectedTime = null;
            
            Console.WriteLine($"[VPNManager] Status updated - State: {currentStatus.State}, IsPaused: {currentStatus.IsPaused}");
            
            // Stop packet monitoring
            StopPacketMonitoring();
            
            // Listeners learn of the disconnect only after the timer is gone, so no packet update
            // follows this notification from a new tick.
            NotifyStatusUpdate();
        }

        /// <summary>
        /// Logs everything the SDK supplied, then moves to State "error" with the SDK message, or a
        /// fixed text when the message is null.
        /// </summary>
        private void AtomManagerInstance_DialError(object sender, DialErrorEventArgs e)
        {
            Console.WriteLine("[VPNManager] DialError event triggered");
            Console.WriteLine($"[VPNManager] Dial Error Details - Message: '{e?.Message}', Exception Type: {e?.Exception?.GetType().Name}");
            
            if (e?.Exception?.InnerException != null)
            {
                Console.WriteLine($"[VPNManager] Inner Exception: {e.Exception.InnerException.Message}");
            }
            
            if (e?.Exception?.StackTrace != null)
            {
                Console.WriteLine($"[VPNManager] Error StackTrace: {e.Exception.StackTrace}");
            }
            
            try
            {
                currentStatus.State = "error";
                // A null message falls back to fixed text, so Error is never null after a dial
                // error.
                currentStatus.Error = e?.Message ?? "Unknown dial error occurred";
                
                Console.WriteLine($"[VPNManager] Status updated - State: {currentStatus.State}, Error: {currentStatus.Error}");
                
                NotifyStatusUpdate();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] Error in DialError event handler: {ex.Message}");
                currentStatus.State = "error";
                currentStatus.Error = "Connection failed due to an internal error";
                NotifyStatusUpdate();
            }
        }

        /// <summary>
        /// The state "redialing" makes ConnectWithParameters and ConnectWithDedicatedIP cancel this
        /// attempt and wait 500 ms before dialing again.
        /// </summary>
        private void AtomManagerInstance_Redialing(object sender, ErrorEventArgs e)
        {
            Console.WriteLine("[VPNManager] Redialing event triggered");
            Console.WriteLine($"[VPNManager] Redialing Details - Message: {e?.Message}");
            
            // Error is left as it was, so it may still hold an earlier message.
            currentStatus.State = "redialing";
            
            Console.WriteLine($"[VPNManager] Status updated - State: {currentStatus.State}");
            NotifyStatusUpdate();
        }

        /// <summary>
        /// Moves to "no_internet". Because the state is no longer "connected", UpdatePacketStats
        /// stops emitting, although the timer keeps ticking until a Disconnected event arrives.
        /// </summary>
        private void AtomManagerInstance_OnUnableToAccessInternet(object sender, Atom.SDK.Core.CustomEventArgs.UnableToAccessInternetEventArgs e)
        {
            Console.WriteLine("[VPNManager] OnUnableToAccessInternet event triggered");
            Console.WriteLine($"[VPNManager] Internet Access Details - Message: {e?.Message}");
            
            currentStatus.State = "no_internet";
            currentStatus.Error = "Unable to access internet";
            
            Console.WriteLine($"[VPNManager] Status updated - State: {currentStatus.State}, Error: {currentStatus.Error}");
            NotifyStatusUpdate();
        }

        /// <summary>
        /// This is the only place the connect gate opens. Success plus a passing readiness check
        /// flips both flags and IsInitialized, then notifies. Success without data changes nothing,
        /// so connects stay blocked until another successful event. Failure sets an error status
        /// but leaves waitingForAtomInitialized true.
        /// </summary>
        private void AtomManagerInstance_AtomInitialized(object sender, Atom.SDK.Core.CustomEventArgs.AtomInitializedEventArgs e)
        {
            Console.WriteLine("[VPNManager] AtomInitialized event triggered");
            Console.WriteLine($"[VPNManager] Initialization Details - Success: {e?.IsInitializedSuccessfully}, Message: {e}");
            
            if (e?.IsInitializedSuccessfully == true)
            {
                Console.WriteLine("[VPNManager] SDK initialization successful - verifying readiness...");
                
                // Now that SDK is initialized, we can safely mark as fully initialized
                // But first verify that AtomManager has the necessary data
                if (IsAtomManagerReady())
                {
                    // From here on, ConnectWithParameters's first gate passes. It still re-runs
                    // IsAtomManagerReady on every connect.
                    isInitialized = true;
                    waitingForAtomInitialized = false;
                    currentStatus.IsInitialized = true;
                    Console.WriteLine("[VPNManager] VPN Manager now fully initialized and ready for connections");
                    Console.WriteLine($"[VPNManager] Status updated - IsInitialized: {currentStatus.IsInitialized}");
                    Console.WriteLine($"[VPNManager] waitingForAtomInitialized flag reset to: {waitingForAtomInitialized}");
                    Console.WriteLine($"[VPNManager] isInitialized flag set to: {isInitialized}");
                    NotifyStatusUpdate();
                }
                else
                {
                    // No status is sent in this case, so listeners keep whatever state they saw
                    // last.
                    Console.WriteLine("[VPNManager] ERROR: AtomInitialized event received but SDK not ready (no countries/protocols)");
                    Console.WriteLine($"[VPNManager] Keeping waitingForAtomInitialized flag set to: {waitingForAtomInitialized}");
                    // Don't update status here - let IsAtomManagerReady() determine current status
                }
            }
            else
            {
                Console.WriteLine("[VPNManager] ERROR: AtomInitialized event indicates FAILURE");
                // Both gate flags keep their values here, so connect attempts keep failing with
                // the "still initializing" message.
                currentStatus.State = "error";
                currentStatus.Error = "SDK initialization failed";
                NotifyStatusUpdate();
            }
        }

        /// <summary>
        /// Records a fixed State and Error. The event arguments are only written to the log.
        /// </summary>
        private void AtomManagerInstance_AtomDependenciesMissing(object sender, Atom.SDK.Core.CustomEventArgs.AtomDependenciesMissingEventArgs e)
        {
            Console.WriteLine("[VPNManager] AtomDependenciesMissing event triggered");
            Console.WriteLine($"[VPNManager] Dependencies Missing Details - Missing Dependencies: {e}");
            
            currentStatus.State = "dependencies_missing";
            currentStatus.Error = "Required dependencies are missing";
            
            Console.WriteLine($"[VPNManager] Status updated - State: {currentStatus.State}, Error: {currentStatus.Error}");
            NotifyStatusUpdate();
        }

        /// <summary>
        /// Copies the SDK byte counts into currentStatus without notifying. UpdatePacketStats reads
        /// them as running totals on its next tick and subtracts the baselines to get the deltas it
        /// reports.
        /// </summary>
        private void AtomManagerInstance_PacketsTransmitted(object sender, Atom.SDK.Core.CustomEventArgs.PacketsTransmittedEventArgs e)
        {
            try
            {
                if (e != null)
                {
                    // Update packet statistics
                    currentStatus.BytesReceived = e.BytesReceived;
                    currentStatus.BytesSent = e.BytesSent;
                    // The timestamp changes the snapshot, so the next status notification carries
                    // the new values even if nothing else has changed.
                    currentStatus.LastPacketUpdate = DateTime.Now;
                    
                    // Don't call NotifyStatusUpdate here, avoid conflicts with packet monitoring timer
                    // Packet monitoring timer will handle notifications automatically
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] Error in PacketsTransmitted event handler: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets "paused" and IsPaused. Only the Connected and Disconnected handlers clear IsPaused
        /// again; Resume itself does not touch it.
        /// </summary>
        private void AtomManagerInstance_OnVPNPaused(object sender, Atom.SDK.Core.PausedEventArgs e)
        {
            Console.WriteLine("[VPNManager] OnVPNPaused event triggered");
            Console.WriteLine($"[VPNManager] Pause Details - Message: {e?.State}");
            
            currentStatus.State = "paused";
            currentStatus.IsPaused = true;
            
            Console.WriteLine($"[VPNManager] Status updated - State: {currentStatus.State}, IsPaused: {currentStatus.IsPaused}");
            NotifyStatusUpdate();
        }

        /// <summary>
        /// Maps the lower-cased name of the SDK shield status onto the ad-blocking status fields,
        /// then notifies. A null status is logged and ignored. Handler exceptions are logged but
        /// never surface as a status change.
        /// </summary>
        private void AtomManagerInstance_AtomShieldStatusChanged(object sender, Atom.SDK.Core.CustomEventArgs.AtomShield.AtomShieldStatusChangedEventArgs e)
        {
            try
            {
                Console.WriteLine("[VPNManager] AtomShieldStatusChanged event triggered");
                
                if (e?.Status != null)
                {
                    var atomShieldStatus = e.Status;
                    Console.WriteLine($"[VPNManager] AtomShield Status: {atomShieldStatus}");
                    
                    // Update AdGuard status based on the enum value
                    switch (atomShieldStatus.ToString().ToLower())
                    {
                        // The names "establishing" and "established" both count as enabled, so the
                        // UI shows the feature as on while it is still coming up.
                        case "establishing":
                            currentStatus.AdGuardStatus = "establishing";
                            currentStatus.AdGuardEnabled = true;
                            break;
                        case "established":
                            currentStatus.AdGuardStatus = "established";
                            currentStatus.AdGuardEnabled = true;
                            break;
                        case "disconnected":
                            currentStatus.AdGuardStatus = "disconnected";
                            currentStatus.AdGuardEnabled = false;
                            break;
                        case "error":
                            currentStatus.AdGuardStatus = "error";
                            currentStatus.AdGuardEnabled = false;
                            Console.WriteLine($"[VPNManager] AtomShield Error: {atomShieldStatus}");
                            break;
                        // An unrecognized status name updates only the text. AdGuardEnabled keeps
                        // whatever value it had before.
                        default:
                            currentStatus.AdGuardStatus = atomShieldStatus.ToString().ToLower();
                            break;
                    }
                    
                    Console.WriteLine($"[VPNManager] AdGuard status updated - Status: {currentStatus.AdGuardStatus}, Enabled: {currentStatus.AdGuardEnabled}");
                    NotifyStatusUpdate();
                }
                else
                {
                    Console.WriteLine("[VPNManager] AtomShieldStatusChanged event triggered but status is null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] Error in AtomShieldStatusChanged event handler: {ex.Message}");
            }
        }

        /// <summary>
        /// BlockerCount is read as a running total and replaces the stored count; the difference is
        /// computed only for logging. For example, a stored 12 followed by a reported 15 logs +3
        /// and stores 15. A reported value lower than the stored one simply overwrites it.
        /// </summary>
        private void AtomManagerInstance_AtomShieldDataRecieved(object sender, Atom.SDK.Core.CustomEventArgs.AtomShield.AtomShieldDataEventArgs e)
        {
            try
            {
                Console.WriteLine("[VPNManager] AtomShieldDataRecieved event triggered - Something was blocked!");
                
                if (e?.AtomShieldData != null)
                {
                    var atomShieldData = e.AtomShieldData;
                    // Store previous count to calculate difference
                    int previousBlocked = currentStatus.AdGuardBlockedAds;
                    
                    Console.WriteLine($"[VPNManager] AtomShield Data - BlockerCount: {atomShieldData.BlockerCount} (Previous: {previousBlocked})");
                    
                    // Update blocked counts with actual values from SDK
                    // BlockerCount represents total items blocked (ads + trackers)
                    currentStatus.AdGuardBlockedAds = atomShieldData.BlockerCount;
                    // The SDK data supplies one combined count, so all of it goes into
                    // AdGuardBlockedAds and the tracker count is pinned to zero.
                    currentStatus.AdGuardBlockedTrackers = 0; // Not separately provided in SDK
                    
                    // Calculate new blocks for logging
                    int newBlocks = atomShieldData.BlockerCount - previousBlocked;
                    // Only positive differences are logged. A reset or a decrease is not reported.
                    if (newBlocks > 0)
                    {
                        Console.WriteLine($"[VPNManager] NEW BLOCKS DETECTED: +{newBlocks} items blocked! Total: {atomShieldData.BlockerCount}");
                    }
                    
                    Console.WriteLine($"[VPNManager] AdGuard blocked count updated - Ads: {currentStatus.AdGuardBlockedAds}, Trackers: {currentStatus.AdGuardBlockedTrackers}");
                    // Notifies on every data event, so frequent blocking produces frequent
                    // snapshots; only identical snapshots within 100 ms are collapsed.
                    NotifyStatusUpdate();
                }
                else
                {
                    Console.WriteLine("[VPNManager] WARNING: AtomShieldDataRecieved event triggered but data is null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] ERROR: Error in AtomShieldDataRecieved event handler: {ex.Message}");
            }
        }

        /// <summary>
        /// Works before initialization, unlike SetCredentials. The values take effect only when
        /// ApplyCredentials runs at the next connect.
        /// </summary>
        public void StoreCredentials(string username, string password)
        {
            this.storedUsername = username;
            this.storedPassword = password;
            Console.WriteLine($"[VPNManager] Credentials stored - username: {username}");
        }

        /// <summary>
        /// Pushes the stored pair to the SDK only when the manager exists and both strings are
        /// non-empty. Otherwise it logs which piece is missing and leaves the SDK's existing
        /// credentials as they were.
        /// </summary>
        private void ApplyCredentials()
        {
            if (atomManagerInstance != null && !string.IsNullOrEmpty(storedUsername) && !string.IsNullOrEmpty(storedPassword))
            {
                Console.WriteLine($"[VPNManager] Applying credentials to AtomManager - username: {storedUsername}");
                atomManagerInstance.Credentials = new Credentials(storedUsername, storedPassword);
            }
            else
            {
                Console.WriteLine($"[VPNManager] WARNING: Cannot apply credentials - atomManager: {(atomManagerInstance != null ? "EXISTS" : "NULL")}, username: {(string.IsNullOrEmpty(storedUsername) ? "EMPTY" : "SET")}, password: {(string.IsNullOrEmpty(storedPassword) ? "EMPTY" : "SET")}");
            }
        }

        /// <summary>
        /// Needs isInitialized but does not check the waiting flag. It stores the pair for later
        /// reconnects and also sets it on the SDK at once. Any failure becomes an error status and
        /// a false result.
        /// </summary>
        public async Task<bool> SetCredentials(string username, string password)
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                this.storedUsername = username;
                this.storedPassword = password;
                atomManagerInstance.Credentials = new Credentials(username, password);
                
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                UpdateStatus("error", $"Failed to set credentials: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Hands the value to the SDK unchanged once initialized. A failure becomes an error status
        /// and a false result.
        /// </summary>
        public async Task<bool> SetUUID(string uuid)
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                atomManagerInstance.UUID = uuid;
                
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                UpdateStatus("error", $"Failed to set UUID: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Only country and protocol are set, so every other ConnectionParams option, such as
        /// optimization, smart dialing, LAN access and ad blocking, keeps its default. The stored
        /// ad-blocking preference still applies inside ConnectWithParameters.
        /// </summary>
        public async Task<bool> Connect(string country, string protocol)
        {
            return await ConnectWithParameters(new ConnectionParams { Country = country, Protocol = protocol });
        }

        /// <summary>
        /// Checks the gate and readiness, cancels any dial in progress, validates and normalizes
        /// the input, resolves SDK objects, builds VPNProperties from the parameters and stored
        /// preferences, applies credentials, then calls Connect. A true result means only that
        /// Connect did not throw; the outcome arrives later through the Connected or DialError
        /// events.
        /// </summary>
        public async Task<bool> ConnectWithParameters(ConnectionParams parameters)
        {
            try
            {
                // Check basic initialization flags
                if (!isInitialized || atomManagerInstance == null || waitingForAtomInitialized)
                {
                    // Refused without throwing, as a status "error" whose message asks the user to
                    // retry.
                    Console.WriteLine("[VPNManager] Connection attempt blocked - VPN Manager not fully initialized");
                    Console.WriteLine($"[VPNManager] State: isInitialized={isInitialized}, atomManagerInstance={(atomManagerInstance != null ? "EXISTS" : "NULL")}, waitingForAtomInitialized={waitingForAtomInitialized}");
                    UpdateStatus("error", "VPN Manager is still initializing. Please wait a moment and try again.");
                    return false;
                }
                
                Console.WriteLine("[VPNManager] Connection attempt allowed - VPN Manager fully initialized and ready");

                // Additional safety check - verify SDK is truly ready
                if (!IsAtomManagerReady())
                {
                    // This re-queries both SDK lists on every connect. Empty lists or an exception
                    // block the attempt.
                    Console.WriteLine("[VPNManager] Connection attempt blocked - AtomManager not ready");
                    UpdateStatus("error", "AtomManager is not in a ready state for connection. Please wait a moment and try again.");
                    return false;
                }

                // Cancel pending VPN attempt if connecting or in redialing state
                if (currentStatus.State == "connecting" || currentStatus.State == "redialing")
                {
                    // Cancels an attempt still dialing, then waits a fixed 500 ms. Cancel reports
                    // its own failures through status, and its result is not checked, so dialing
                    // continues either way.
                    Console.WriteLine($"[VPNManager] VPN is in '{currentStatus.State}' state, cancelling before new connection");
                    await Cancel();
                    await Task.Delay(500); // Allow time for cancellation
                }

                // This logging uses ?. and a "NULL" text, so a null parameters object reaches the
                // explicit null check below instead of failing here.
                Console.WriteLine($"[VPNManager] ============================================");
                Console.WriteLine($"[VPNManager] Received connection request:");
                Console.WriteLine($"[VPNManager]   Country: '{parameters?.Country ?? "NULL"}'");
                Console.WriteLine($"[VPNManager]   Protocol: '{parameters?.Protocol ?? "NULL"}'");
                Console.WriteLine($"[VPNManager]   SecondaryProtocol: '{parameters?.SecondaryProtocol ?? "NULL"}'");
                Console.WriteLine($"[VPNManager]   TertiaryProtocol: '{parameters?.TertiaryProtocol ?? "NULL"}'");
                Console.WriteLine($"[VPNManager]   UseOptimization: {parameters?.UseOptimization}");
                Console.WriteLine($"[VPNManager]   UseSmartDialing: {parameters?.UseSmartDialing}");
                Console.WriteLine($"[VPNManager]   EnableProtocolSwitch: {parameters?.EnableProtocolSwitch}");
                Console.WriteLine($"[VPNManager] ============================================");

                // Thrown into the outer catch, so a caller gets false together with a "Failed to
                // connect: ..." status.
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "Connection parameters cannot be null");
                }
                
                if (string.IsNullOrEmpty(parameters.Country))
                {
                    throw new ArgumentException("Country parameter cannot be null or empty", nameof(parameters.Country));
                }
                
                if (string.IsNullOrEmpty(parameters.Protocol))
                {
                    throw new ArgumentException("Protocol parameter cannot be null or empty", nameof(parameters.Protocol));
                }

                // Normalize protocol name: UI sends "IPSEC" but SDK expects "IKEV"
                string normalizedProtocol = parameters.Protocol;
                // The comparison ignores case, so "ipsec", "IPSec" and "IPSEC" all become "IKEV".
                // Any other value passes through unchanged.
                if (parameters.Protocol.Equals("IPSEC", StringComparison.OrdinalIgnoreCase) || 
                    parameters.Protocol.Equals("IPSec", StringComparison.OrdinalIgnoreCase))
                {
                    normalizedProtocol = "IKEV";
                    Console.WriteLine($"[VPNManager] Normalizing protocol: '{parameters.Protocol}' -> '{normalizedProtocol}'");
                }
                // Writes the normalized name back into the caller's ConnectionParams object.
                parameters.Protocol = normalizedProtocol;

                // Fetch actual Country and Protocol objects from SDK
                var countries = atomManagerInstance.GetCountries();
                // Both lists are fetched fresh for each connect, so country and protocol
                // resolution always reflects the SDK's current data.
                var protocols = atomManagerInstance.GetProtocols();
                
                // DEBUG: Log all available protocols from SDK
                if (protocols != null && protocols.Count > 0)
                {
                    Console.WriteLine($"[VPNManager] SDK has {protocols.Count} protocols available:");
                    foreach (var p in protocols)
                    {
                        Console.WriteLine($"[VPNManager]   - Protocol: Slug='{p?.ProtocolSlug ?? "NULL"}', Name='{p?.Name ?? "NULL"}'");
                    }
                }
                else
                {
                    Console.WriteLine($"[VPNManager] WARNING: SDK returned no protocols!");
                }
                
                // Find the exact Country object from SDK list
                Country foundCountry = null;
                if (countries != null && countries.Count > 0)
                {
                    // The first country whose ISOCode or CountrySlug equals the input, ignoring
                    // case, wins. For example, "us" matches a country with ISOCode "US".
                    foundCountry = countries.FirstOrDefault(c => 
                        c != null && 
                        ((c.ISOCode != null && c.ISOCode.Equals(parameters.Country, StringComparison.OrdinalIgnoreCase)) ||
                         (c.CountrySlug != null && c.CountrySlug.Equals(parameters.Country, StringComparison.OrdinalIgnoreCase))));
                }
                
                // If we didn't find the exact country, create one with the passed values
                // But ensure we have both ISOCode and CountrySlug set properly
                if (foundCountry == null)
                {
                    Console.WriteLine($"[VPNManager] WARNING: Country '{parameters.Country}' not found in SDK list, creating new Country object");
                    // When nothing matches, a bare Country carries the raw input in both ISOCode
                    // and CountrySlug, and the SDK decides whether it accepts it.
                    foundCountry = new Country();
                    foundCountry.ISOCode = parameters.Country;
                    foundCountry.CountrySlug = parameters.Country;
                }
                else
                {
                    Console.WriteLine($"[VPNManager] Found matching country - ISOCode: '{foundCountry.ISOCode}', Slug: '{foundCountry.CountrySlug}'");
                }
                
                // Find the exact Protocol object from SDK list
                Protocol foundProtocol = null;
                if (protocols != null && protocols.Count > 0)
                {
                    // First try exact slug match
                    foundProtocol = protocols.FirstOrDefault(p => 
                        p != null && 
                        ((p.ProtocolSlug != null && p.ProtocolSlug.Equals(parameters.Protocol, StringComparison.OrdinalIgnoreCase)) ||
                         (p.Name != null && p.Name.Equals(parameters.Protocol, StringComparison.OrdinalIgnoreCase))));
                    
                    // If exact match not found, try partial matching
                    if (foundProtocol == null && parameters.Protocol != null)
                    {
                        // Fuzzy fallback, used only when no exact slug or name matched. The input
                        // "IKEV" or "IKEv2" takes the first protocol whose slug or name contains
                        // "IKE", and "WireGuard" takes the first containing "Wire". Any other
                        // input gets no fuzzy search.
                        if (parameters.Protocol.Equals("IKEV", StringComparison.OrdinalIgnoreCase) ||
                            parameters.Protocol.Equals("IKEv2", StringComparison.OrdinalIgnoreCase))
                        {
                            foundProtocol = protocols.FirstOrDefault(p => 
                                p != null && (
                                    (p.ProtocolSlug != null && p.ProtocolSlug.IndexOf("IKE", StringComparison.OrdinalIgnoreCase) >= 0) ||
                                    (p.Name != null && p.Name.IndexOf("IKE", StringComparison.OrdinalIgnoreCase) >= 0)));
                        }
                        else if (parameters.Protocol.Equals("WireGuard", StringComparison.OrdinalIgnoreCase))
                        {
                            foundProtocol = protocols.FirstOrDefault(p => 
                                p != null && (
                                    (p.ProtocolSlug != null && p.ProtocolSlug.IndexOf("Wire", StringComparison.OrdinalIgnoreCase) >= 0) ||
                                    (p.Name != null && p.Name.IndexOf("Wire", StringComparison.OrdinalIgnoreCase) >= 0)));
                        }
                    }
                }
                
                // If we didn't find the exact protocol, create one with the slug
                // But ensure we use the exact match if one exists, otherwise create with proper slug
                if (foundProtocol == null)
                {
                    Console.WriteLine($"[VPNManager] WARNING: Protocol '{parameters.Protocol}' not found in SDK list, creating new Protocol object with slug");
                    // The fallback Protocol carries only the slug. Its Name stays unset, and the
                    // properties log shows that.
                    foundProtocol = new Protocol();
                    foundProtocol.ProtocolSlug = parameters.Protocol;
                }
                else
                {
                    Console.WriteLine($"[VPNManager] Found matching protocol - Slug: '{foundProtocol.ProtocolSlug}', Name: '{foundProtocol.Name}'");
                }

                // Create VPN properties with the found Country and Protocol objects
                VPNProperties vpnProperties = new VPNProperties(foundCountry, foundProtocol);
                
                // Set the boolean parameters
                vpnProperties.UseOptimization = parameters.UseOptimization;
                // These switches are copied straight from the parameters. AutomaticPort, set next,
                // comes from the stored currentStatus.EnhancedConnectivityEnabled and not from
                // parameters.EnhancedConnectivityEnabled.
                vpnProperties.UseSmartDialing = parameters.UseSmartDialing;
                vpnProperties.EnableProtocolSwitch = parameters.EnableProtocolSwitch;
                vpnProperties.UseFailover = parameters.UseFailover;
                vpnProperties.AllowLocalNetworkTraffic = parameters.AllowLocalNetworkTraffic;
                vpnProperties.UseTunnelAdapterForOpenVPNDialing = parameters.UseTunnelAdapterForOpenVPNDialing;
                
                // Enhanced Connectivity = AutomaticPort (SDK uses port 80 automatically)
                vpnProperties.AutomaticPort = currentStatus.EnhancedConnectivityEnabled;
                
                // Additional SDK features
                vpnProperties.DoCheckInternetConnectivity = true;
                // Connectivity checking, DNS and IPv6 leak protection and IKS are always switched
                // on for this path. ConnectWithDedicatedIP switches the last three off.
                vpnProperties.EnableDNSLeakProtection = true;
                vpnProperties.EnableIPv6LeakProtection = true;
                vpnProperties.EnableIKS = true;
                
                // Handle AdGuard (AtomShield) separately - only enable if user has enabled it
                if (parameters.AdGuardEnabled || currentStatus.AdGuardPreferenceEnabled)
                {
                    // Either the per-call flag or the stored preference enables the shield, so a
                    // preference set while disconnected applies to a plain Connect call too. The
                    // status fields are set in advance; AtomShieldStatusChanged overwrites them
                    // once the SDK reports.
                    Console.WriteLine($"[VPNManager] Enabling AdGuard (AtomShield) features");
                    vpnProperties.AtomShieldFeatures = new List<AtomShieldFeatureType> 
                    { 
                        AtomShieldFeatureType.AdBlocking, 
                        AtomShieldFeatureType.TrackerBlocking 
                    };
                    currentStatus.AdGuardEnabled = true;
                    currentStatus.AdGuardStatus = "establishing";
                }
                else
                {
                    // Disabling leaves AtomShieldFeatures unassigned rather than setting an empty
                    // list.
                    Console.WriteLine($"[VPNManager] AdGuard (AtomShield) features disabled - leaving as SDK default (null)");
                    // Don't set AtomShieldFeatures when disabled - let SDK use default
                    currentStatus.AdGuardEnabled = false;
                    currentStatus.AdGuardStatus = "disconnected";
                }
                
                // Ensure no secondary/tertiary protocols when using OpenVPN
                vpnProperties.SecondaryProtocol = null;
                // Any secondary or tertiary protocol in the parameters is dropped here, whatever
                // the protocol.
                vpnProperties.TertiaryProtocol = null;

                // Update status to connecting
                UpdateStatus("connecting", "Initiating VPN connection...");

                // DEBUG: Log exact values being sent to SDK
                Console.WriteLine($"[VPNManager] ===== VPNProperties Debug =====");
                // Dumps exactly what is handed to the SDK, so the log can be compared with the
                // parameters logged at the top of the method.
                Console.WriteLine($"[VPNManager] Country: {(vpnProperties.Country != null ? "ISOCode=" + vpnProperties.Country.ISOCode : "NULL")}");
                Console.WriteLine($"[VPNManager] Protocol: {(vpnProperties.Protocol != null ? "Slug=" + vpnProperties.Protocol.ProtocolSlug + ", Name=" + vpnProperties.Protocol.Name : "NULL")}");
                Console.WriteLine($"[VPNManager] SecondaryProtocol: {(vpnProperties.SecondaryProtocol != null ? "Slug=" + vpnProperties.SecondaryProtocol.ProtocolSlug : "NULL")}");
                Console.WriteLine($"[VPNManager] TertiaryProtocol: {(vpnProperties.TertiaryProtocol != null ? "Slug=" + vpnProperties.TertiaryProtocol.ProtocolSlug : "NULL")}");
                Console.WriteLine($"[VPNManager] UseOptimization: {vpnProperties.UseOptimization}");
                Console.WriteLine($"[VPNManager] UseSmartDialing: {vpnProperties.UseSmartDialing}");
                Console.WriteLine($"[VPNManager] EnableProtocolSwitch: {vpnProperties.EnableProtocolSwitch}");
                Console.WriteLine($"[VPNManager] UseFailover: {vpnProperties.UseFailover}");
                Console.WriteLine($"[VPNManager] AllowLocalNetworkTraffic: {vpnProperties.AllowLocalNetworkTraffic}");
                Console.WriteLine($"[VPNManager] AutomaticPort: {vpnProperties.AutomaticPort}");
                Console.WriteLine($"[VPNManager] DoCheckInternetConnectivity: {vpnProperties.DoCheckInternetConnectivity}");
                Console.WriteLine($"[VPNManager] EnableDNSLeakProtection: {vpnProperties.EnableDNSLeakProtection}");
                Console.WriteLine($"[VPNManager] EnableIPv6LeakProtection: {vpnProperties.EnableIPv6LeakProtection}");
                Console.WriteLine($"[VPNManager] EnableIKS: {vpnProperties.EnableIKS}");
                Console.WriteLine($"[VPNManager] AtomShieldFeatures: {(vpnProperties.AtomShieldFeatures != null ? $"Count={vpnProperties.AtomShieldFeatures.Count}" : "NULL")}");
                Console.WriteLine($"[VPNManager] ================================");

                // Applied right before Connect, so credentials stored with StoreCredentials after
                // initialization still reach the SDK for this attempt.
                ApplyCredentials(); // Ensure credentials are set right before connecting

                // Wrap SDK connect call in extra safety
                try 
                {
                    // A synchronous SDK call. Any exception from it reaches the outer catch,
                    // directly or wrapped.
                    atomManagerInstance.Connect(vpnProperties);
                }
                catch (NullReferenceException nrEx)
                {
                    // A NullReferenceException produces two notifications: first this restart
                    // message, then the outer catch's "Failed to connect: AtomSDK is in an invalid
                    // state..." text, which is the Error value that remains.
                    Console.WriteLine($"[VPNManager] ERROR: NullReferenceException during connection - {nrEx.Message}");
                    Console.WriteLine($"[VPNManager] Stack trace: {nrEx.StackTrace}");
                    
                    // Reset SDK initialization state
                    UpdateStatus("error", "Connection failed due to SDK initialization issue. Please restart the application.");
                    
                    throw new InvalidOperationException("AtomSDK is in an invalid state. Application restart required.", nrEx);
                }
                catch (Exception sdkEx)
                {
                    Console.WriteLine($"[VPNManager] Connection error: {sdkEx.Message}");
                    Console.WriteLine($"[VPNManager] Error type: {sdkEx.GetType().Name}");
                    // Rethrown unchanged, so the outer catch builds the status message from the
                    // SDK's own exception text.
                    throw; // Rethrow for outer catch
                }


                // The state is "connecting" at this point; the Connected or DialError handlers
                // move it on.
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                // Every failure above, including validation errors and SDK exceptions, ends here
                // as State "error" and a false result.
                UpdateStatus("error", $"Failed to connect: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Each host dictionary needs string values under "dns" and "protocol". Entries missing
        /// either key, or holding non-string values, are skipped silently. The same dedicatedIP is
        /// attached to every entry. Unlike ConnectWithParameters, this path does not call
        /// IsAtomManagerReady.
        /// </summary>
        public async Task<bool> ConnectWithDedicatedIP(List<Dictionary<string, object>> hosts, string dedicatedIP)
        {
            try
            {
                // This check throws, so the catch reports it, while the waiting-flag check below
                // returns false with its own message.
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }
                
                // Check if SDK is still initializing
                if (waitingForAtomInitialized)
                {
                    // Returns false without throwing. The status carries a wait-and-retry message.
                    UpdateStatus("error", "VPN Manager is still initializing. Please wait for initialization to complete.");
                    return false;
                }

                // Cancel pending VPN attempt if connecting or in redialing state
                if (currentStatus.State == "connecting" || currentStatus.State == "redialing")
                {
                    // The cancel happens before the hosts are validated, so an empty hosts list
                    // can still cancel a dial in progress.
                    Console.WriteLine($"[VPNManager] VPN is in '{currentStatus.State}' state, cancelling before new dedicated IP connection");
                    await Cancel();
                    await Task.Delay(500); // Allow time for cancellation
                }

                // Rejects a null or empty list with a status message, without throwing.
                if (hosts == null || hosts.Count == 0)
                {
                    UpdateStatus("error", "Hosts array cannot be empty");
                    return false;
                }

                Console.WriteLine($"[VPNManager] Connecting with dedicated IP hosts: {hosts.Count} hosts, Dedicated IP: {dedicatedIP}");

                // Get available protocols from SDK
                var protocols = atomManagerInstance.GetProtocols();
                // One DedicatedDNS entry is collected for each usable host dictionary.
                var dedicatedDnsList = new List<DedicatedDNS>();
                // Holds the protocol of the first usable host. It is the only protocol passed to
                // VPNProperties as the primary.
                Protocol defaultProtocol = null;

                // Convert hosts data to DedicatedDNS list and find protocol
                foreach (var host in hosts)
                {
                    // Both pattern matches must succeed for the entry to count, so a host with a
                    // non-string protocol is ignored entirely.
                    if (host.TryGetValue("dns", out var dnsObj) && dnsObj is string dns &&
                        host.TryGetValue("protocol", out var protocolObj) && protocolObj is string protocolSlug)
                    {
                        // Normalize protocol slug: UI sends "IPSEC" but SDK expects "IKEV"
                        string normalizedProtocolSlug = protocolSlug;
                        if (!string.IsNullOrEmpty(protocolSlug))
                        {
                            string upperProtocol = protocolSlug.ToUpperInvariant();
                            // Only an exact "IPSEC", after upper-casing, is rewritten. A value
                            // such as "IPSEC2" passes through unchanged.
                            if (upperProtocol == "IPSEC")
                            {
                                normalizedProtocolSlug = "IKEV";
                                Console.WriteLine($"[VPNManager] Normalized protocol from '{protocolSlug}' to '{normalizedProtocolSlug}' for Dedicated IP");
                            }
                        }

                        // Find matching Protocol from SDK with enhanced matching
                        Protocol protocol = null;
                        if (protocols != null && protocols.Count > 0)
                        {
                            // First try exact match on slug (case-insensitive)
                            protocol = protocols.FirstOrDefault(p => 
                                !string.IsNullOrEmpty(p.ProtocolSlug) && 
                                p.ProtocolSlug.Equals(normalizedProtocolSlug, StringComparison.OrdinalIgnoreCase));
                            
                            // If not found, try exact match on Name (case-insensitive)
                            if (protocol == null)
                            {
                                // A name match is tried only after no slug matched exactly, so a
                                // slug match takes priority even when a name also matches.
                                protocol = protocols.FirstOrDefault(p => 
                                    !string.IsNullOrEmpty(p.Name) && 
                                    p.Name.Equals(normalizedProtocolSlug, StringComparison.OrdinalIgnoreCase));
                            }
                            
                            // If still not found, try partial matching (for IKEV variants)
                            if (protocol == null)
                            {
                                string normalizedUpper = normalizedProtocolSlug.ToUpperInvariant();
                                // Any requested slug containing "IKEV" picks the first SDK
                                // protocol whose slug contains "IKEV". Names are not searched
                                // here, unlike ConnectWithParameters, which looks for "IKE" in
                                // both slug and name.
                                if (normalizedUpper.IndexOf("IKEV", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    normalizedUpper.IndexOf("IKEV2", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    protocol = protocols.FirstOrDefault(p => 
                                        !string.IsNullOrEmpty(p.ProtocolSlug) && 
                                        (p.ProtocolSlug.IndexOf("IKEV", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         p.ProtocolSlug.IndexOf("IKEV2", StringComparison.OrdinalIgnoreCase) >= 0));
                                }
                                else if (normalizedUpper.IndexOf("WIREGUARD", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // A requested slug containing "WIREGUARD" matches only on SDK
                                    // slugs, again ignoring names.
                                    protocol = protocols.FirstOrDefault(p => 
                                        !string.IsNullOrEmpty(p.ProtocolSlug) && 
                                        p.ProtocolSlug.IndexOf("WIREGUARD", StringComparison.OrdinalIgnoreCase) >= 0);
                                }
                            }
                        }

                        // If protocol not found in SDK, create one with normalized slug
                        if (protocol == null)
                        {
                            Console.WriteLine($"[VPNManager] Creating new Protocol for Dedicated IP with slug: {normalizedProtocolSlug}");
                            // An unmatched slug still yields a usable entry with only ProtocolSlug
                            // set.
                            protocol = new Protocol
                            {
                                ProtocolSlug = normalizedProtocolSlug
                            };
                        }
                        else
                        {
                            Console.WriteLine($"[VPNManager] Matched SDK protocol for Dedicated IP: {protocol.ProtocolSlug} ({protocol.Name})");
                        }

                        // Use first protocol as default
                        if (defaultProtocol == null)
                        {
                            // Later hosts keep their own protocol inside their DedicatedDNS
                            // entries, but the properties' primary protocol is always the first
                            // host's.
                            defaultProtocol = protocol;
                        }

                        // Create DedicatedDNS object
                        var dedicatedDns = new DedicatedDNS(dns, protocol, dedicatedIP);
                        // Every entry shares the same dedicatedIP value and differs only in DNS
                        // name and protocol.
                        dedicatedDnsList.Add(dedicatedDns);
                        Console.WriteLine($"[VPNManager] Added DedicatedDNS - DNS: {dns}, Protocol: {protocol.ProtocolSlug}, IP: {dedicatedIP}");
                    }
                }

                // Reached when every host lacked a string "dns" or "protocol" value.
                if (dedicatedDnsList.Count == 0)
                {
                    UpdateStatus("error", "No valid hosts found in the provided data");
                    return false;
                }

                if (defaultProtocol == null)
                {
                    UpdateStatus("error", "No valid protocol found in the provided data");
                    return false;
                }

                // Create VPN properties with Dedicated IP hosts
                VPNProperties vpnProperties = new VPNProperties(dedicatedDnsList, defaultProtocol);
                
                // Detect if protocol is OpenVPN to match SDK's conversion logic
                // SDK converts DedicatedDNS to Host with Slug = protocol.Name OR protocol.ProtocolSlug
                // SDK also checks: protocol.ProtocolSlug.Contains(TCP/UDP/OVPN) || protocol.Name.Contains(TCP/UDP/OVPN)
                bool isOpenVPNProtocol = false;
                // Checks the upper-cased slug and name for "TCP", "UDP" or "OVPN". For example,
                // slug "UDP" gives true, and slug "IKEV" with a null Name gives false, because
                // null is treated as an empty string.
                if (defaultProtocol != null)
                {
                    string protocolSlug = (defaultProtocol.ProtocolSlug ?? "").ToUpperInvariant();
                    string protocolName = (defaultProtocol.Name ?? "").ToUpperInvariant();
                    
                    // Match SDK's exact logic: Contains("TCP") || Contains("UDP") || Contains("OVPN")
                    isOpenVPNProtocol = protocolSlug.Contains("TCP") || 
                                       protocolSlug.Contains("UDP") || 
                                       protocolSlug.Contains("OVPN") ||
                                       protocolName.Contains("TCP") || 
                                       protocolName.Contains("UDP") || 
                                       protocolName.Contains("OVPN");
                    
                    Console.WriteLine($"[VPNManager] Dedicated IP protocol detection - Slug: '{defaultProtocol.ProtocolSlug}', Name: '{defaultProtocol.Name}', IsOpenVPN: {isOpenVPNProtocol}");
                }
                
                // Apply optimal settings for Dedicated IP connections: ALL NULL/FALSE except Protocol and DedicatedDNS
                vpnProperties.UseOptimization = false;
                vpnProperties.UseSmartDialing = false;
                vpnProperties.EnableProtocolSwitch = false;
                vpnProperties.UseFailover = false;
                vpnProperties.AllowLocalNetworkTraffic = false;
                
                // UseTunnelAdapterForOpenVPNDialing will be converted to Host.AutomaticPort by SDK
                // If OpenVPN: true, otherwise false
                vpnProperties.UseTunnelAdapterForOpenVPNDialing = isOpenVPNProtocol;
                
                // AutomaticPort is forced off here even when EnhancedConnectivityEnabled is set,
                // whereas ConnectWithParameters takes it from that preference.
                vpnProperties.AutomaticPort = false;
                vpnProperties.DoCheckInternetConnectivity = true; // Keep this true as required
                vpnProperties.EnableDNSLeakProtection = false;
                vpnProperties.EnableIPv6LeakProtection = false;
                vpnProperties.EnableIKS = false;
                // All other settings remain null (default)
                // Country remains null (empty list provided)

                Console.WriteLine($"[VPNManager] ===== Dedicated IP VPNProperties Debug =====");
                Console.WriteLine($"[VPNManager] Protocol: {(vpnProperties.Protocol != null ? "Slug=" + vpnProperties.Protocol.ProtocolSlug + ", Name=" + vpnProperties.Protocol.Name : "NULL")}");
                Console.WriteLine($"[VPNManager] DedicatedDNS Count: {dedicatedDnsList.Count}");
                Console.WriteLine($"[VPNManager] UseOptimization: {vpnProperties.UseOptimization}");
                Console.WriteLine($"[VPNManager] UseSmartDialing: {vpnProperties.UseSmartDialing}");
                Console.WriteLine($"[VPNManager] EnableProtocolSwitch: {vpnProperties.EnableProtocolSwitch}");
                Console.WriteLine($"[VPNManager] UseFailover: {vpnProperties.UseFailover}");
                Console.WriteLine($"[VPNManager] AllowLocalNetworkTraffic: {vpnProperties.AllowLocalNetworkTraffic}");
                Console.WriteLine($"[VPNManager] UseTunnelAdapterForOpenVPNDialing: {vpnProperties.UseTunnelAdapterForOpenVPNDialing} (IsOpenVPNProtocol: {isOpenVPNProtocol})");
                Console.WriteLine($"[VPNManager] AutomaticPort: {vpnProperties.AutomaticPort}");
                Console.WriteLine($"[VPNManager] DoCheckInternetConnectivity: {vpnProperties.DoCheckInternetConnectivity}");
                Console.WriteLine($"[VPNManager] EnableDNSLeakProtection: {vpnProperties.EnableDNSLeakProtection}");
                Console.WriteLine($"[VPNManager] EnableIPv6LeakProtection: {vpnProperties.EnableIPv6LeakProtection}");
                Console.WriteLine($"[VPNManager] EnableIKS: {vpnProperties.EnableIKS}");
                Console.WriteLine($"[VPNManager] =======================================");

                // Credentials are applied before the status changes to "connecting".
                // ConnectWithParameters applies them after that change.
                ApplyCredentials(); // Ensure credentials are set right before connecting

                // Update status to connecting
                UpdateStatus("connecting", "Initiating dedicated IP VPN connection...");

                // Connect using VPNProperties (which will be converted to Host array by SDK)
                atomManagerInstance.Connect(vpnProperties);

                // As with ConnectWithParameters, true means only that the Connect call returned
                // without throwing.
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                // Both validation failures and SDK exceptions end here as State "error" and a
                // false result.
                Console.WriteLine($"[VPNManager] Failed to connect with dedicated IP: {ex.Message}");
                UpdateStatus("error", $"Failed to connect with dedicated IP: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Only sends the request. The state, pause flag and packet timer are updated later by
        /// AtomManagerInstance_Disconnected. A failure becomes an error status and a false result.
        /// </summary>
        public async Task<bool> Disconnect()
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                atomManagerInstance.Disconnect();
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                UpdateStatus("error", $"Failed to disconnect: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The connect paths call this internally when a dial is in progress. Like Disconnect, it
        /// changes no status itself on success; a failure becomes an error status.
        /// </summary>
        public async Task<bool> Cancel()
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                Console.WriteLine("[VPNManager] Cancelling VPN connection...");
                atomManagerInstance.Cancel();
                Console.WriteLine("[VPNManager] Cancel command sent to Atom SDK");
                
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] Cancel failed with error: {ex.Message}");
                UpdateStatus("error", $"Failed to cancel: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The only SDK call here that is awaited. The duration is passed through unchanged, and
        /// the "paused" state arrives through OnVPNPaused.
        /// </summary>
        public async Task<bool> Pause(Atom.SDK.Core.Enumerations.PauseVPNTimer duration)
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                await atomManagerInstance.Pause(duration);
                return true;
            }
            catch (Exception ex)
            {
                UpdateStatus("error", $"Failed to pause VPN: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Resume leaves IsPaused and State as they are; only the Connected or Disconnected
        /// handlers reset them.
        /// </summary>
        public async Task<bool> Resume()
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                atomManagerInstance.Resume();
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                UpdateStatus("error", $"Failed to resume VPN: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Before AtomInitialized opens the gate, this returns an empty list and also switches the
        /// shared status to "error".
        /// </summary>
        public async Task<List<Country>> GetCountries()
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                return await Task.FromResult(atomManagerInstance.GetCountries());
            }
            catch (Exception ex)
            {
                UpdateStatus("error", $"Failed to get countries: {ex.Message}");
                return new List<Country>();
            }
        }

        /// <summary>
        /// Behaves like GetCountries, including the error status when called before initialization
        /// completes.
        /// </summary>
        public async Task<List<Country>> GetCountriesForSmartDialing()
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                return await Task.FromResult(atomManagerInstance.GetCountriesForSmartDialing());
            }
            catch (Exception ex)
            {
                UpdateStatus("error", $"Failed to get smart dialing countries: {ex.Message}");
                return new List<Country>();
            }
        }

        /// <summary>
        /// Returns the Country from the SDK's recommended location. Both a missing location and an
        /// exception return null and set an error status.
        /// </summary>
        public async Task<Country> GetRecommendedCountry()
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                var recommendedLocation = atomManagerInstance.GetRecommendedLocation();
                if (recommendedLocation == null)
                {
                    UpdateStatus("error", "No recommended country found");
                    return await Task.FromResult<Country>(null);
                }

                return await Task.FromResult(recommendedLocation.Country);
            }
            catch (Exception ex)
            {
                UpdateStatus("error", $"Failed to get recommended country: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns an empty list and sets an error status on any failure, including calls made
        /// before initialization.
        /// </summary>
        public async Task<List<Country>> GetOptimizedCountries()
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                return await Task.FromResult(atomManagerInstance.GetOptimizedCountries());
            }
            catch (Exception ex)
            {
                UpdateStatus("error", $"Failed to get optimized countries: {ex.Message}");
                return new List<Country>();
            }
        }

        /// <summary>
        /// Returns an empty list and sets an error status on any failure, including calls made
        /// before initialization.
        /// </summary>
        public async Task<List<Protocol>> GetProtocols()
        {
            try
            {
                if (!isInitialized || atomManagerInstance == null)
                {
                    throw new InvalidOperationException("VPN Manager not initialized");
                }

                return await Task.FromResult(atomManagerInstance.GetProtocols());
            }
            catch (Exception ex)
            {
                UpdateStatus("error", $"Failed to get protocols: {ex.Message}");
                return new List<Protocol>();
            }
        }

        /// <summary>
        /// A field-by-field copy, so callers and handlers cannot change the shared object. A
        /// VPNStatus property that is not listed here is missing from every notification and from
        /// the JSON the throttle compares.
        /// </summary>
        public VPNStatus GetCurrentStatus()
        {
            // Don't update status from atomManagerInstance - the event handlers keep it current
            // Just return a copy of the current status to avoid overwriting event-based updates
            return new VPNStatus
            {
                State = currentStatus.State,
                IsPaused = currentStatus.IsPaused,
                Country = currentStatus.Country,
                CurrentProtocol = currentStatus.CurrentProtocol,
                ConnectedLocation = currentStatus.ConnectedLocation,
                Error = currentStatus.Error,
                ConnectedTime = currentStatus.ConnectedTime,
                IsAllowLocalNetworkTrafficRequested = currentStatus.IsAllowLocalNetworkTrafficRequested,
                ExtensionsAvailable = currentStatus.ExtensionsAvailable,
                ExtensionStatus = currentStatus.ExtensionStatus,
                BytesReceived = currentStatus.BytesReceived,
                BytesSent = currentStatus.BytesSent,
                LastPacketUpdate = currentStatus.LastPacketUpdate,
                IsInitialized = currentStatus.IsInitialized,
                AllowLocalNetworkTraffic = currentStatus.AllowLocalNetworkTraffic,
                EnhancedConnectivityEnabled = currentStatus.EnhancedConnectivityEnabled,
                AdGuardEnabled = currentStatus.AdGuardEnabled,
                AdGuardStatus = currentStatus.AdGuardStatus,
                AdGuardBlockedAds = currentStatus.AdGuardBlockedAds,
                AdGuardBlockedTrackers = currentStatus.AdGuardBlockedTrackers,
                AdGuardPreferenceEnabled = currentStatus.AdGuardPreferenceEnabled
            };
        }

        /// <summary>
        /// Replaces any previous handler rather than adding another, so only one status listener
        /// exists at a time.
        /// </summary>
        public void SetStatusUpdateHandler(Action<VPNStatus> handler)
        {
            this.statusUpdateHandler = handler;
        }

        /// <summary>
        /// Replaces any previous packet handler. Setting null stops packet delivery on the next
        /// tick.
        /// </summary>
        public void SetPacketUpdateHandler(Action<PacketData> handler)
        {
            this.packetUpdateHandler = handler;
        }

        /// <summary>
        /// The message always lands in Error, even for progress text such as "Initiating VPN
        /// connection...". A null or empty message leaves the previous Error in place. The
        /// preference methods pass the current State back in, so only Error changes before
        /// notifying.
        /// </summary>
        private void UpdateStatus(string state, string message = null)
        {
            currentStatus.State = state;
            if (!string.IsNullOrEmpty(message))
            {
                currentStatus.Error = message; // Use Error field for messages since Message field doesn't exist
            }
            NotifyStatusUpdate();
        }

        /// <summary>
        /// Builds a snapshot, serializes it, and drops it only if it equals the last delivered JSON
        /// and less than 100 ms have passed. For example, two identical snapshots 50 ms apart
        /// deliver once, while any change in any field delivers immediately.
        /// </summary>
        private void NotifyStatusUpdate()
        {
            var now = DateTime.Now;
            var status = GetCurrentStatus();
            var statusJson = JsonConvert.SerializeObject(status);
            
            // Throttle status updates to avoid spam, but allow any change of state or details
            if (statusJson == lastStatusJson && (now - lastStatusUpdate) < statusUpdateThrottle)
            {
                return; // Skip duplicate rapid updates
            }
            
            // Overwrites the casing stored by the StateChanged handler with the lower-cased state,
            // which that handler later logs as the old state.
            lastStatusState = currentStatus.State;
            lastStatusJson = statusJson;
            lastStatusUpdate = now;
            
            // Runs synchronously on whichever thread triggered the change: an SDK event, the timer
            // callback or the public caller.
            statusUpdateHandler?.Invoke(status);
        }
        
        /// <summary>
        /// Returns true only when the manager exists and both the country and protocol lists are
        /// non-empty. An exception from either query counts as not ready rather than propagating.
        /// </summary>
        private bool IsAtomManagerReady()
        {
            try
            {
                if (atomManagerInstance == null)
                {
                    Console.WriteLine("[VPNManager] Readiness check: AtomManager instance is null");
                    return false;
                }
                
                // Check if SDK has basic data available
                var countries = atomManagerInstance.GetCountries();
                if (countries == null || countries.Count == 0)
                {
                    Console.WriteLine("[VPNManager] Readiness check: No countries available");
                    return false;
                }
                
                var protocols = atomManagerInstance.GetProtocols();
                if (protocols == null || protocols.Count == 0)
                {
                    Console.WriteLine("[VPNManager] Readiness check: No protocols available");
                    return false;
                }
                
                Console.WriteLine($"[VPNManager] Readiness check: PASSED ({countries.Count} countries, {protocols.Count} protocols)");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] Readiness check FAILED: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Stopping first means repeated Connected events never leave two timers running. A zero
        /// due time fires the first tick at once, then every second on the thread pool.
        /// </summary>
        private void StartPacketMonitoring()
        {
            Console.WriteLine("[VPNManager] Starting packet monitoring");
            StopPacketMonitoring();
            
            // Set up timer, update packet statistics every second
            packetUpdateTimer = new System.Threading.Timer(UpdatePacketStats, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            
            Console.WriteLine("[VPNManager] Packet monitoring started successfully");
        }

        /// <summary>
        /// Disposing the timer prevents further ticks, but a callback already running may still
        /// finish.
        /// </summary>
        private void StopPacketMonitoring()
        {
            Console.WriteLine("[VPNManager] Stopping packet monitoring");
            packetUpdateTimer?.Dispose();
            packetUpdateTimer = null;
            Console.WriteLine("[VPNManager] Packet monitoring stopped");
        }

        /// <summary>
        /// Turns running byte totals into per-tick deltas. For example, baselines of 1000 received
        /// and 500 sent, with totals of 4000 and 500, emit 3000 received and 0 sent, and the
        /// baselines move to 4000 and 500.
        /// </summary>
        private void UpdatePacketStats(object state)
        {
            // Ticks while the state is anything other than "connected", or while no handler is
            // set, do nothing and leave the baselines unchanged.
            if (currentStatus.State == "connected" && packetUpdateHandler != null)
            {
                var currentReceived = currentStatus.BytesReceived;
                var currentSent = currentStatus.BytesSent;
                
                // Calculate received and sent bytes according to Atom SDK data
                var receivedDiff = currentReceived - lastBytesReceived;
                var sentDiff = currentSent - lastBytesSent;
                
                // Nothing is emitted, and the baselines stay put, unless at least one difference
                // is positive.
                if (receivedDiff > 0 || sentDiff > 0)
                {
                    var packetData = new PacketData
                    {
                        BytesReceived = receivedDiff,
                        BytesSent = sentDiff,
                        Timestamp = DateTime.Now
                    };
                    
                    // Update last value record
                    lastBytesReceived = currentReceived;
                    // The baselines move only when an update is emitted, so bytes counted during
                    // skipped ticks are included in the next emitted delta.
                    lastBytesSent = currentSent;
                    
                    // Notify packet update
                    packetUpdateHandler.Invoke(packetData);
                }
            }
        }

        // AtomShield (Ad Blocking) Methods
        public async Task<bool> EnableAdGuard()
        {
            // Before initialization, or when not connected, only the preference is stored and it
            // applies at the next ConnectWithParameters. When connected, the method disconnects,
            // waits a fixed second, then redials the stored country and protocol with the shield
            // on. Its result is whatever ConnectWithParameters returns.
            try
            {
                Console.WriteLine("[VPNManager] EnableAdGuard called");
                
                // If not connected yet, just set preference for next connection
                if (!isInitialized)
                {
                    Console.WriteLine("[VPNManager] AdGuard preference enabled (not connected)");
                    currentStatus.AdGuardPreferenceEnabled = true;
                    // Keeps State as it is and writes the message into Error, then notifies.
                    UpdateStatus(currentStatus.State, "AdGuard preference enabled");
                    return true;
                }

                // If disconnected or connecting, just set preference
                if (currentStatus.State != "connected")
                {
                    Console.WriteLine("[VPNManager] AdGuard preference enabled (not connected)");
                    currentStatus.AdGuardPreferenceEnabled = true;
                    UpdateStatus(currentStatus.State, "AdGuard preference enabled");
                    return true;
                }

                // If connected, disconnect and reconnect with AdGuard enabled
                Console.WriteLine("[VPNManager] Reconnecting with AdGuard enabled");
                currentStatus.AdGuardPreferenceEnabled = true;
                
                // The Disconnect result is not checked. Any Disconnect failure shows up only
                // through status.
                await Disconnect();
                await Task.Delay(1000); // Wait for disconnect to complete

                // Reconnect with AdGuard enabled
                var adGuardParams = new ConnectionParams
                {
                    Country = currentStatus.Country,
                    Protocol = currentStatus.CurrentProtocol,
                    AllowLocalNetworkTraffic = currentStatus.AllowLocalNetworkTraffic, // Keep the Local LAN Access setting
                    AdGuardEnabled = true
                };

                // The reconnect sets only Country, Protocol, LAN access and the shield flag, so
                // optimization, smart dialing and failover take their defaults.
                // ReconnectWithCurrentSettings turns those options on instead.
                return await ConnectWithParameters(adGuardParams);
            }
            catch (Exception ex)
            {
                // An exception here only logs and returns false. The status is not changed.
                Console.WriteLine($"[VPNManager] EnableAdGuard failed: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> DisableAdGuard()
        {
            // The mirror image of EnableAdGuard: store the preference when not connected, or
            // disconnect, wait a second and redial with the shield off when connected.
            try
            {
                Console.WriteLine("[VPNManager] DisableAdGuard called");
                
                // If not connected yet, just set preference for next connection
                if (!isInitialized)
                {
                    Console.WriteLine("[VPNManager] AdGuard preference disabled (not connected)");
                    currentStatus.AdGuardPreferenceEnabled = false;
                    UpdateStatus(currentStatus.State, "AdGuard preference disabled");
                    return true;
                }

                // If disconnected or connecting, just set preference
                if (currentStatus.State != "connected")
                {
                    Console.WriteLine("[VPNManager] AdGuard preference disabled (not connected)");
                    currentStatus.AdGuardPreferenceEnabled = false;
                    UpdateStatus(currentStatus.State, "AdGuard preference disabled");
                    return true;
                }

                // If connected, disconnect and reconnect with AdGuard disabled
                Console.WriteLine("[VPNManager] Reconnecting with AdGuard disabled");
                // The preference is cleared before the disconnect, so a concurrent plain Connect
                // would already dial without the shield.
                currentStatus.AdGuardPreferenceEnabled = false;
                
                await Disconnect();
                await Task.Delay(1000); // Wait for disconnect to complete

                // Reconnect with AdGuard disabled
                var adGuardParams = new ConnectionParams
                {
                    Country = currentStatus.Country,
                    Protocol = currentStatus.CurrentProtocol,
                    AllowLocalNetworkTraffic = currentStatus.AllowLocalNetworkTraffic, // Keep the Local LAN Access setting
                    AdGuardEnabled = false
                };

                return await ConnectWithParameters(adGuardParams);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] DisableAdGuard failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Packs the ad-blocking status fields into an anonymous object for serialization. The key
        /// named isInitialized carries AdGuardPreferenceEnabled.
        /// </summary>
        public object GetAdGuardStatus()
        {
            try
            {
                Console.WriteLine("[VPNManager] GetAdGuardStatus called");
                
                // Create anonymous object for JSON serialization
                var adGuardStatus = new 
                {
                    enabled = currentStatus.AdGuardEnabled,
                    status = currentStatus.AdGuardStatus,
                    blockedAds = currentStatus.AdGuardBlockedAds,
                    blockedTrackers = currentStatus.AdGuardBlockedTrackers,
                    isInitialized = currentStatus.AdGuardPreferenceEnabled
                };

                Console.WriteLine($"[VPNManager] AdGuard status: {JsonConvert.SerializeObject(adGuardStatus)}");
                return adGuardStatus;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] GetAdGuardStatus failed: {ex.Message}");
                // The fallback object has the same keys plus an error key holding the exception
                // message.
                return new { enabled = false, status = "error", blockedAds = 0, blockedTrackers = 0, isInitialized = false, error = ex.Message };
            }
        }

        // Local LAN Access Methods
        public async Task<bool> EnableLocalLanAccess()
        {
            // Stores the preference and notifies first. Only when the state is "connected" does it
            // reconnect. It returns true even if that reconnect fails, because
            // ReconnectWithCurrentSettings and ConnectWithParameters report failures through
            // status.
            try
            {
                Console.WriteLine("[VPNManager] EnableLocalLanAccess called");
                
                currentStatus.AllowLocalNetworkTraffic = true;
                UpdateStatus(currentStatus.State, "Local LAN Access preference enabled");

                // If connected, reconnect with new setting
                if (currentStatus.State == "connected")
                {
                    Console.WriteLine("[VPNManager] VPN is connected, reconnecting with Local LAN Access enabled");
                    await ReconnectWithCurrentSettings();
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] EnableLocalLanAccess failed: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> DisableLocalLanAccess()
        {
            // The mirror image of EnableLocalLanAccess, with the same store, notify and
            // reconnect-when-connected order.
            try
            {
                Console.WriteLine("[VPNManager] DisableLocalLanAccess called");
                
                currentStatus.AllowLocalNetworkTraffic = false;
                UpdateStatus(currentStatus.State, "Local LAN Access preference disabled");

                // If connected, reconnect with new setting
                if (currentStatus.State == "connected")
                {
                    Console.WriteLine("[VPNManager] VPN is connected, reconnecting with Local LAN Access disabled");
                    await ReconnectWithCurrentSettings();
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] DisableLocalLanAccess failed: {ex.Message}");
                return false;
            }
        }

        // Get Local LAN Access Status
        public object GetLocalLanAccessStatus()
        {
            // The key isConnected holds the raw state string, such as "connected" or
            // "no_internet", not a boolean.
            try
            {
                Console.WriteLine("[VPNManager] GetLocalLanAccessStatus called");
                
                var localLanStatus = new 
                {
                    enabled = currentStatus.AllowLocalNetworkTraffic,
                    isConnected = currentStatus.State
                };

                Console.WriteLine($"[VPNManager] Local LAN Access status: {JsonConvert.SerializeObject(localLanStatus)}");
                return localLanStatus;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] GetLocalLanAccessStatus failed: {ex.Message}");
                return new { enabled = false, isConnected = "error", error = ex.Message };
            }
        }

        // Toggle Local LAN Access
        public async Task<bool> ToggleLocalLanAccess()
        {
            // Flips the stored LAN preference, notifies, and reconnects only when the state is
            // "connected". It returns true whether or not that reconnect succeeds.
            try
            {
                Console.WriteLine($"[VPNManager] ToggleLocalLanAccess called - Current state: {currentStatus.AllowLocalNetworkTraffic}");

                if (currentStatus.AllowLocalNetworkTraffic)
                {
                    Console.WriteLine("[VPNManager] Disabling Local LAN Access");
                    currentStatus.AllowLocalNetworkTraffic = false;
                    UpdateStatus(currentStatus.State, "Local LAN Access preference disabled");
                }
                else
                {
                    Console.WriteLine("[VPNManager] Enabling Local LAN Access");
                    currentStatus.AllowLocalNetworkTraffic = true;
                    UpdateStatus(currentStatus.State, "Local LAN Access preference enabled");
                }

                // If connected, reconnect with new setting
                if (currentStatus.State == "connected")
                {
                    // The log reads the preference after the flip, so it names the new setting.
                    var action = currentStatus.AllowLocalNetworkTraffic ? "enabled" : "disabled";
                    Console.WriteLine($"[VPNManager] VPN is connected, reconnecting with Local LAN Access {action}");
                    await ReconnectWithCurrentSettings();
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] ToggleLocalLanAccess failed: {ex.Message}");
                return false;
            }
        }

        // Helper method to reconnect with current settings
        private async Task ReconnectWithCurrentSettings()
        {
            // Falls back to "US" and "IKEV" when the stored country or protocol is empty. It
            // disconnects, waits a fixed 2 seconds, then redials with optimization, smart dialing,
            // protocol switching and failover on, plus the current LAN, shield and
            // enhanced-connectivity preferences.
            try
            {
                Console.WriteLine("[VPNManager] Starting reconnection with current settings");
                
                // Store current connection parameters
                var currentCountry = !string.IsNullOrEmpty(currentStatus.Country) ? currentStatus.Country : "US";
                // The stored value is the SDK protocol Name from the Connected handler.
                // ConnectWithParameters can match it by name, or by fuzzy "IKE"/"Wire" search.
                var currentProtocol = !string.IsNullOrEmpty(currentStatus.CurrentProtocol) ? currentStatus.CurrentProtocol : "IKEV";
                
                Console.WriteLine($"[VPNManager] Reconnection parameters - Country: '{currentCountry}', Protocol: '{currentProtocol}'");

                // Disconnect first - important to avoid IsRunning = false exception
                Console.WriteLine("[VPNManager] Disconnecting for reconnection");
                // The Disconnect result is not checked. Any failure there shows up only as an
                // error status.
                await Disconnect();
                await Task.Delay(2000);

                // Reconnect with current settings including Local LAN Access and Enhanced Connectivity
                Console.WriteLine($"[VPNManager] Reconnecting to {currentCountry} with {currentProtocol}, Local LAN Access: {currentStatus.AllowLocalNetworkTraffic}, Enhanced Connectivity: {currentStatus.EnhancedConnectivityEnabled}");
                
                // EnhancedConnectivityEnabled is copied here, but ConnectWithParameters reads
                // AutomaticPort from currentStatus, which holds the same value at this point.
                var reconnectParams = new ConnectionParams
                {
                    Country = currentCountry,
                    Protocol = currentProtocol,
                    UseOptimization = true,
                    UseSmartDialing = true,
                    EnableProtocolSwitch = true,
                    UseFailover = true,
                    AllowLocalNetworkTraffic = currentStatus.AllowLocalNetworkTraffic, // Use current Local LAN Access setting
                    AdGuardEnabled = currentStatus.AdGuardPreferenceEnabled, // Use current AdGuard setting
                    EnhancedConnectivityEnabled = currentStatus.EnhancedConnectivityEnabled, // Use current Enhanced Connectivity setting
                    // Keep default values for other settings
                };

                // The result is not checked. ConnectWithParameters reports its own failures as an
                // error status, so the catch below sees only exceptions from Disconnect or
                // Task.Delay.
                await ConnectWithParameters(reconnectParams);
            }
            catch (Exception ex)
            {
                // Replaces the state with "error" and a fixed message, then notifies directly
                // without going through UpdateStatus.
                Console.WriteLine($"[VPNManager] Reconnection failed: {ex.Message}");
                currentStatus.State = "error";
                currentStatus.Error = "Reconnection failed";
                NotifyStatusUpdate();
            }
        }

        // Enhanced Connectivity Methods (AutomaticPort)
        public async Task<bool> EnableEnhancedConnectivity()
        {
            // Stores the preference that ConnectWithParameters copies into AutomaticPort. It
            // reconnects only when the state is "connected", and returns true even if that
            // reconnect fails.
            try
            {
                Console.WriteLine("[VPNManager] EnableEnhancedConnectivity called");
                currentStatus.EnhancedConnectivityEnabled = true;
                UpdateStatus(currentStatus.State, "Enhanced Connectivity preference enabled");

                // If connected, reconnect with new setting (SDK uses port 80 automatically when AutomaticPort is true)
                if (currentStatus.State == "connected")
                {
                    Console.WriteLine("[VPNManager] VPN is connected, reconnecting with Enhanced Connectivity enabled");
                    await ReconnectWithCurrentSettings();
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] EnableEnhancedConnectivity failed: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> DisableEnhancedConnectivity()
        {
            // Clears the AutomaticPort preference, with the same reconnect-when-connected rule as
            // EnableEnhancedConnectivity.
            try
            {
                Console.WriteLine("[VPNManager] DisableEnhancedConnectivity called");
                currentStatus.EnhancedConnectivityEnabled = false;
                UpdateStatus(currentStatus.State, "Enhanced Connectivity preference disabled");

                // If connected, reconnect with new setting
                if (currentStatus.State == "connected")
                {
                    Console.WriteLine("[VPNManager] VPN is connected, reconnecting with Enhanced Connectivity disabled");
                    await ReconnectWithCurrentSettings();
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] DisableEnhancedConnectivity failed: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> ToggleEnhancedConnectivity()
        {
            // Flips the enhanced-connectivity preference and notifies, then reconnects only when
            // the state is "connected".
            try
            {
                Console.WriteLine($"[VPNManager] ToggleEnhancedConnectivity called - Current state: {currentStatus.EnhancedConnectivityEnabled}");

                if (currentStatus.EnhancedConnectivityEnabled)
                {
                    Console.WriteLine("[VPNManager] Disabling Enhanced Connectivity");
                    currentStatus.EnhancedConnectivityEnabled = false;
                    UpdateStatus(currentStatus.State, "Enhanced Connectivity preference disabled");
                }
                else
                {
                    Console.WriteLine("[VPNManager] Enabling Enhanced Connectivity");
                    currentStatus.EnhancedConnectivityEnabled = true;
                    UpdateStatus(currentStatus.State, "Enhanced Connectivity preference enabled");
                }

                // If connected, reconnect with new setting
                if (currentStatus.State == "connected")
                {
                    var action = currentStatus.EnhancedConnectivityEnabled ? "enabled" : "disabled";
                    Console.WriteLine($"[VPNManager] VPN is connected, reconnecting with Enhanced Connectivity {action}");
                    await ReconnectWithCurrentSettings();
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] ToggleEnhancedConnectivity failed: {ex.Message}");
                return false;
            }
        }

        public object GetEnhancedConnectivityStatus()
        {
            // Returns the stored preference in a success/enabled object. The catch builds an error
            // object instead.
            try
            {
                var status = new
                {
                    success = true,
                    enabled = currentStatus.EnhancedConnectivityEnabled
                };
                return status;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VPNManager] GetEnhancedConnectivityStatus failed: {ex.Message}");
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Stops the packet timer, disposes the HTTP client and removes the twelve SDK
        /// subscriptions made by RegisterEvents. It leaves the tunnel, the gate flags, the stored
        /// credentials and both handlers as they are.
        /// </summary>
        public void Dispose()
        {
            StopPacketMonitoring();
            
            // The client is disposed here, so the instance should not be used for HTTP afterwards.
            httpClient?.Dispose();
            
            if (atomManagerInstance != null)
            {
                // Removing the handlers stops further SDK events from reaching this instance, so
                // currentStatus stops changing after Dispose.
                atomManagerInstance.StateChanged -= AtomManagerInstance_StateChanged;
                atomManagerInstance.Connected -= AtomManagerInstance_Connected;
                atomManagerInstance.Disconnected -= AtomManagerInstance_Disconnected;
                atomManagerInstance.DialError -= AtomManagerInstance_DialError;
                atomManagerInstance.Redialing -= AtomManagerInstance_Redialing;
                atomManagerInstance.OnUnableToAccessInternet -= AtomManagerInstance_OnUnableToAccessInternet;
                atomManagerInstance.AtomInitialized -= AtomManagerInstance_AtomInitialized;
                atomManagerInstance.AtomDependenciesMissing -= AtomManagerInstance_AtomDependenciesMissing;
                atomManagerInstance.PacketsTransmitted -= AtomManagerInstance_PacketsTransmitted;
                atomManagerInstance.OnVPNPaused -= AtomManagerInstance_OnVPNPaused;
                
                // Unregister AtomShield events using correct names
                atomManagerInstance.AtomShieldStatusChanged -= AtomManagerInstance_AtomShieldStatusChanged;
                atomManagerInstance.AtomShieldDataRecieved -= AtomManagerInstance_AtomShieldDataRecieved;
            }
        }
    }
}
