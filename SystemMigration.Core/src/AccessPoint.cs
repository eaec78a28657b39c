/*
 * Joins a hotspot whose SSID fits a fixed pattern by writing a WLAN profile and connecting through
 * wlanUtility, then can reconnect to the network that was joined before. A SemaphoreSlim
 * serializes the public operations that read or change the selected adapter, the target Ssid and
 * the remembered previous SSID. The semaphore is not re-entrant, so code running under it reads
 * the connected SSID through GetConnectedSsid rather than the public methods. The adapter is
 * chosen lazily as the first enabled one and chosen again on each connect retry. Once observing
 * starts, connection-status events from wlanUtility are deduplicated and reported to analytics.
 * Several public methods log failures, send them to analytics and return false, null or Failed
 * instead of throwing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SystemMigration.Analytics;
using SystemMigration.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.WiFi;
using Windows.Foundation;
using Windows.Networking.Connectivity;

namespace SystemMigration.Core
{
    [Service(ServiceLifetime.Singleton)]
    public class AccessPoint(IWlanUtility wlanUtility,
        IAnalyticsClient analyticsClient,
        ILogger<AccessPoint> logger) : IAccessPoint
    {
        /// <summary>
        /// Each polling loop checks the connected SSID at this interval, so the 20-second connect
        /// window allows about 40 checks and the 10-second restore window about 20.
        /// </summary>
        private const int PollIntervalMs = 500;
        private const int ProfileConnectPollTimeoutSeconds = 20;
        private const int RestorePollTimeoutSeconds = 10;
        private const int PostDisconnectDelayMs = 500;
        /// <summary>
        /// Delay before each connect attempt, by attempt index. The leading 0 is never used because
        /// attempt 0 skips the delay, so retries wait 3, 5, 5 and 5 seconds. The array's length
        /// also sets the attempt count to 5.
        /// </summary>
        private static readonly int[] BackoffSeconds = [0, 3, 5, 5, 5];
        private static int MaxProfileConnectAttempts => BackoffSeconds.Length;

        public string? Ssid { get; private set; }

        /// <summary>
        /// An initial count of 1 makes it a mutex for the adapter, Ssid and previous-SSID fields. A
        /// holder must not call another method that waits on it.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1);

        private WiFiAdapter? _selectedAdapter;

        private string? _previouslyConnectedSsid;

        private bool _isObservingConnectionEvents;
        /// <summary>
        /// Null until the first event, so the first reported status is always sent to analytics.
        /// </summary>
        private bool? _lastConnectedStatus;

        public async Task<bool> IsDot11AcOrBetterSupportedAsync()
        {
            try
            {
                await _lock.WaitAsync();

                _selectedAdapter ??= await SelectAdapterAsync();

                return wlanUtility.IsDot11AcOrBetterSupported(_selectedAdapter.NetworkAdapter.NetworkAdapterId);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to determine whether WiFi adapter supports 802.11ac or better");
                analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Info, e, e.Message));

                return false;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<bool> IsEnabledAsync()
        {
            try
            {
                var enabledAdapters = await GetEnabledAdaptersAsync();

                // True when at least one adapter passes the interface-enabled check. No lock is
                // taken because no shared field is read.
                return enabledAdapters.Any();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to determine whether WiFi adapter is enabled");
                analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Info, e, e.Message));

                return false;
            }
        }

        public bool HasFallbackConnections()
        {
            // True when any non-WLAN connection profile, such as Ethernet, has a connectivity
            // level other than None, even if it is local-only.
            return NetworkInformation.GetConnectionProfiles().Any(m => !m.IsWlanConnectionProfile && m.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.None);
        }

        public async Task<bool> IsConnectedAsync()
        {
            try
            {
                await _lock.WaitAsync();

                var connectedSsid = GetConnectedSsid();
                // Only a connection whose SSID matches the hotspot pattern counts; being connected
                // to any other network returns false.
                return connectedSsid is not null && IsAccessPointSsid(connectedSsid);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Failed to determine whether access point is connected");
                analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Info, e, e.Message));

                return false;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<string?> GetDhcpFailureClassificationAsync()
        {
            // Takes and releases the lock itself, so the interface lookup below runs outside it.
            var isConnected = await IsConnectedAsync();
            if (!isConnected)
            {
                return null;
            }

            // The non-null assertion holds because IsConnectedAsync returns true only when
            // GetConnectedSsid found a selected adapter. The adapter GUID is formatted in
            // lowercase with braces and compared with the lowercased interface Id.
            var wifiInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(iface => iface.Id.ToLower() == _selectedAdapter!.NetworkAdapter.NetworkAdapterId.ToString("B"));
            if (wifiInterface is null)
            {
                return null;
            }

            // Only IPv4 addresses are kept, each passed to the classifier as its four bytes.
            var ipv4Addresses = wifiInterface.GetIPProperties().UnicastAddresses
                .Select(addressInfo => addressInfo.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => address.GetAddressBytes())
                .ToList();

            return DhcpFailureClassifier.Classify(ipv4Addresses);
        }

        /// <summary>
        /// Connects to the access point with the specified credentials.
        /// 
        /// Uses WlanSetProfile + WlanConnect (ConnectByProfile) only - no intent-based or UI dialog APIs.
        /// </summary>
        /// <remarks>
        /// ConnectByProfile only: no RequestNetworkAccessAsync, no ConnectAsync.
        /// </remarks>
        public async Task<ConnectResult> ConnectAsync(AccessPointCredentials credentials, CancellationToken cancellationToken)
        {
            // Tracks acquisition so that a cancellation thrown while waiting for the semaphore
            // does not release a count that was never taken.
            var lockTaken = false;
            try
            {
                await _lock.WaitAsync(cancellationToken);
                lockTaken = true;

                return await _ConnectAsync(credentials, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation both while waiting for the lock and during the retry loop's
                // checks and delays.
                return ConnectResult.Cancelled;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to connect to access point");
                analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Info, e, e.Message));

                return ConnectResult.Failed;
            }
            finally
            {
                if (lockTaken)
                {
                    _lock.Release();
                }
            }
        }

        public async Task RestorePreviousConnectionAsync()
        {
            try
            {
                await _lock.WaitAsync();

                await _RestorePreviousConnectionAsync();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to restore previous WiFi connection");
                analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Info, e, e.Message));
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Removes the access point from Known Networks
        /// </summary>
        public void RemoveFromKnownNetworks()
        {
            try
            {
                _lock.Wait();

                // There is nothing to delete until a connect attempt has selected an adapter and
                // set Ssid.
                if (_selectedAdapter is null || Ssid is null)
                {
                    return;
                }

                wlanUtility.DeleteProfile(_selectedAdapter.NetworkAdapter.NetworkAdapterId, Ssid);
            }
            finally
            {
                _lock.Release();
            }
        }

        public void StartObservingConnectionEvents()
        {
            // The flag keeps the handler from being subscribed twice, which would report each
            // event twice.
            if (_isObservingConnectionEvents)
            {
                return;
            }

            wlanUtility.ConnectionStatusChanged += OnWlanConnectionStatusChanged;

            _isObservingConnectionEvents = true;
        }

        public void StopObservingConnectionEvents()
        {
            if (!_isObservingConnectionEvents)
            {
                return;
            }

            wlanUtility.ConnectionStatusChanged -= OnWlanConnectionStatusChanged;

            _isObservingConnectionEvents = false;
        }

        private async Task<IReadOnlyList<WiFiAdapter>> GetEnabledAdaptersAsync()
        {
            var requestStatus = await WiFiAdapter.RequestAccessAsync();
            if (requestStatus != WiFiAccessStatus.Allowed)
            {
                // Public callers catch this and turn it into a false or Failed result.
                throw new Exception($"WiFi access denied ({requestStatus})");
            }

            var adapters = await WiFiAdapter.FindAllAdaptersAsync();

            return adapters.Where(adapter => wlanUtility.IsInterfaceEnabled(adapter.NetworkAdapter.NetworkAdapterId)).ToList();
        }

        private async Task<ConnectResult> _ConnectAsync(AccessPointCredentials credentials, CancellationToken cancellationToken)
        {
            if (_selectedAdapter is null)
            {
                _selectedAdapter = await SelectAdapterAsync();
            }

            // ??= keeps the first SSID seen, and the network being joined is never recorded, so on a
            // second connect the hotspot is not recorded as the network to restore.
            var connectedSsid = GetConnectedSsid();
            // When no network is connected the SSID is null, so ??= leaves the field unchanged.
            if (connectedSsid != credentials.Ssid) _previouslyConnectedSsid ??= connectedSsid;

            return await ConnectByProfileAsync(credentials, cancellationToken);
        }

        private async Task<WiFiAdapter> SelectAdapterAsync()
        {
            var enabledAdapters = await GetEnabledAdaptersAsync();

            if (enabledAdapters.Count == 0)
            {
                throw new Exception("No enabled WiFi adapters found");
            }

            // With several enabled adapters, the first in enumeration order is used.
            return enabledAdapters[0];
        }

        private string? GetConnectedSsid()
        {
            if (_selectedAdapter is null)
            {
                // Returns null before any adapter is selected, and callers treat null as not
                // connected.
                return null;
            }

            return wlanUtility.GetConnectedSsidForInterface(_selectedAdapter.NetworkAdapter.NetworkAdapterId);
        }

        /// <summary>
        /// Connects using WlanSetProfile + WlanConnect (ConnectByProfile) only.
        /// 
        /// Does NOT use any intent-based or UI dialog APIs.
        /// If this fails, no fallback connection path is attempted.
        /// </summary>
        private async Task<ConnectResult> ConnectByProfileAsync(AccessPointCredentials credentials, CancellationToken cancellationToken)
        {
            logger.LogInformation("Attempting direct profile connection to {ssid}", credentials.Ssid);

            // Ensure adapter is selected
            _selectedAdapter ??= await SelectAdapterAsync();

            var interfaceId = _selectedAdapter.NetworkAdapter.NetworkAdapterId;
            var profileXml = WiFiProfile.ToXml(credentials.Ssid, credentials.Password);
            var pollTimeout = TimeSpan.FromSeconds(ProfileConnectPollTimeoutSeconds);

            // Set before any attempt, so RemoveFromKnownNetworks can delete the profile even if
            // every attempt fails.
            Ssid = credentials.Ssid;

            var totalStopwatch = Stopwatch.StartNew();
            // The final result is Connected on success and NotFound once any accepted attempt
            // times out, because later rejected calls do not reset it. It is Failed only if every
            // SetProfileAndConnect call is rejected.
            var result = ConnectResult.Failed;
            var completedAttempts = 0;
            var attempt = 0;
            while (attempt < MaxProfileConnectAttempts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                completedAttempts = attempt + 1;

                if (attempt > 0)
                {
                    // The adapter is selected again after the wait, so a retry uses whichever
                    // adapter is now first among the enabled ones.
                    await Task.Delay(TimeSpan.FromSeconds(BackoffSeconds[Math.Min(attempt, BackoffSeconds.Length - 1)]), cancellationToken);
                    _selectedAdapter = await SelectAdapterAsync();
                    interfaceId = _selectedAdapter.NetworkAdapter.NetworkAdapterId;
                }

                // In the worst case each attempt spends 0.5 s here plus 20 s polling. Five
                // attempts plus 18 s of backoff therefore take about 120 s.
                wlanUtility.DisconnectFromNetwork(interfaceId);
                await Task.Delay(PostDisconnectDelayMs, cancellationToken);

                var connectAccepted = wlanUtility.SetProfileAndConnect(interfaceId, profileXml, credentials.Ssid);
                if (!connectAccepted)
                {
                    logger.LogWarning("Profile connection call failed on attempt {n}", attempt + 1);
                }
                else
                {
                    var stopwatch = Stopwatch.StartNew();
                    while (stopwatch.Elapsed < pollTimeout)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var connectedSsid = GetConnectedSsid();
                        // Success is judged by the hotspot SSID pattern, not by equality with
                        // credentials.Ssid.
                        if (connectedSsid is not null && IsAccessPointSsid(connectedSsid))
                        {
                            logger.LogInformation("Connected to {ssid} via profile on attempt {n}", credentials.Ssid, attempt + 1);
                            result = ConnectResult.Connected;
                            break;
                        }

                        await Task.Delay(PollIntervalMs, cancellationToken);
                    }

                    // Leaves the retry loop; the inner break only ended polling.
                    if (result == ConnectResult.Connected)
                    {
                        break;
                    }

                    result = ConnectResult.NotFound;
                    var timeoutSsid = GetConnectedSsid();
                    logger.LogWarning("Profile connection attempt {n} of {max} timed out. Adapter connected to: {ssid}",
                        attempt + 1, MaxProfileConnectAttempts, timeoutSsid ?? "nothing");
                }

                attempt++;
            }

            totalStopwatch.Stop();

            if (result != ConnectResult.Connected)
            {
                var finalSsid = GetConnectedSsid();
                logger.LogWarning("All profile connection attempts failed for {ssid}. Adapter final state: {connected}",
                    credentials.Ssid, finalSsid ?? "not connected");
            }

            // Sent on success and failure but not on cancellation, because the
            // OperationCanceledException skips this call. The scan fields are always 0 here.
            // AttemptCount is the attempt in progress when the loop ended.
            analyticsClient.SendEvent(Event.ForAccessPointMetrics(new AccessPointMetrics
            {
                ScanCount = 0,
                ScanDurationSeconds = 0,
                ConnectDurationSeconds = (int)Math.Round(totalStopwatch.Elapsed.TotalSeconds),
                ConnectResult = result.ToString("G"),
                AttemptCount = completedAttempts
            }));

            return result;
        }

        private async Task _RestorePreviousConnectionAsync()
        {
            // There is nothing to restore if no connect recorded a previous SSID or no adapter was
            // ever selected.
            if (_selectedAdapter is null || _previouslyConnectedSsid is null)
            {
                return;
            }

            logger.LogInformation("Attempting to restore previous WiFi connection...");

            var interfaceId = _selectedAdapter.NetworkAdapter.NetworkAdapterId;

            wlanUtility.DisconnectFromNetwork(interfaceId);
            await Task.Delay(PostDisconnectDelayMs);

            // Only the stored profile for the previous SSID is used; no credentials are written.
            if (!wlanUtility.ConnectToExistingProfile(interfaceId, _previouslyConnectedSsid))
            {
                logger.LogWarning("Failed to restore previous WiFi connection via profile");
                return;
            }

            var restoreTimeout = TimeSpan.FromSeconds(RestorePollTimeoutSeconds);
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < restoreTimeout)
            {
                var connectedSsid = GetConnectedSsid();
                // Unlike the connect loop, this requires exact equality with the remembered SSID.
                if (connectedSsid == _previouslyConnectedSsid)
                {
                    logger.LogInformation("Restored previous WiFi connection");
                    // Cleared only on success. After a failed or timed-out restore the SSID stays
                    // recorded for a later restore, and the ??= in _ConnectAsync will not
                    // overwrite it.
                    _previouslyConnectedSsid = null;
                    return;
                }

                await Task.Delay(PollIntervalMs);
            }

            logger.LogWarning("Timed out restoring previous WiFi connection");
        }

        private static bool IsAccessPointSsid(string ssid)
        {
            // Accepts exactly "Migration_" followed by eight lowercase hexadecimal digits, such as
            // "Migration_0a1b2c3d". Uppercase hex or extra characters fail.
            return Regex.IsMatch(ssid, "^Migration_[0-9a-f]{8}$");
        }

        private void OnWlanConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs e)
        {
            // Run on a background thread since we don't want to block the main thread
            Task.Run(async () =>
            {
                try
                {
                    await _lock.WaitAsync();

                    // Ignore events from other interfaces
                    var interfaceId = _selectedAdapter?.NetworkAdapter.NetworkAdapterId;
                    // Before any adapter is selected, interfaceId is null, so every event is
                    // ignored.
                    if (e.InterfaceGuid != interfaceId)
                    {
                        logger.LogDebug($"Ignoring WiFi connection status event from unselected interface ({e.InterfaceGuid})");
                        return;
                    }
                }
                finally
                {
                    // The semaphore is released before IsConnectedAsync, which waits on it again
                    // and would otherwise deadlock.
                    _lock.Release();
                }

                var isConnected = await IsConnectedAsync();
                // A monitor on this instance, separate from the semaphore, makes the compare and
                // update atomic across concurrent handler tasks.
                lock (this)
                {
                    // WLAN documentation suggests that duplicate connection events can be fired, so let's just dedupe here.
                    // See: https://learn.microsoft.com/en-us/windows/win32/nativewifi/wlan-connection-tracing
                    if (isConnected != _lastConnectedStatus)
                    {
                        analyticsClient.SendEvent(Event.ForAccessPointConnected(isConnected));

                        _lastConnectedStatus = isConnected;
                    }
                }
            });
        }
    }
}
