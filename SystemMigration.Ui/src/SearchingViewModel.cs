/*
 * Runs the pairing flow with a nearby peer. A Bluetooth scan picks the first advertising peer, and
 * an SRP handshake over Bluetooth, keyed by the pairing code, yields the peer's certificate and
 * access point credentials. This machine then joins that Wi-Fi network and starts the auto-loader
 * server to wait for the client. Activate hooks server and scanner events and, only when arriving
 * forward, resets attempts and metrics and starts scanning. Deactivate unhooks them and, when
 * leaving backward, stops everything and restores the previous Wi-Fi connection in the background.
 * Handlers run on scanner, server, timer and thread-pool threads, so peer state is locked, the
 * metrics flag uses Interlocked, and navigation is marshalled to the main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DrasaZa;
using SystemMigration.Analytics;
using SystemMigration.Core;
using SystemMigration.Core.AutoLoader;
using SystemMigration.Core.AutoLoader.Security;
using SystemMigration.Core.AutoLoader.Security.Srp;
using SystemMigration.Services;
using Strings=SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    public class SearchingViewModel : PanelViewModel, IParameterReceiver<SearchingParameter>
    {
        /// <summary>
        /// Counts retries after a pairing error, not total runs. The counter is decremented after
        /// each restart, so 3 allows four runs: 3→2→1→0, and the fourth error fails. An incorrect
        /// pairing code never consumes an attempt.
        /// </summary>
        private const int MaxAttempts = 3;
        

        // Pairing progress
        private bool _isProgressIndeterminate;
        private double _progress;
        private string _status;
        /// <summary>
        /// Starts with an instance so StopScanning can cancel it even before any scan has run.
        /// StartScanning replaces it for each new run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new();

        /// <summary>
        /// Created once in the constructor and reused across runs; only its Enabled flag changes
        /// afterwards.
        /// </summary>
        private readonly ITimer _pairingTimeoutTimer;
        /// <summary>
        /// Set by the first advertisement of a run so that only one PairWithPeer starts from the
        /// scanner. Reads and writes happen under lock(this).
        /// </summary>
        private bool _hasStartedPairing;

        private int _remainingAttempts;
        /// <summary>
        /// Holds peers that advertised after pairing began. They are tried in arrival order only
        /// when the current peer rejects the pairing code. Guarded by lock(this) and cleared on
        /// every StartScanning.
        /// </summary>
        private readonly Queue<ulong> _otherAvailablePeerAddresses = new();

        // Analytics metrics
        private System.Diagnostics.Stopwatch _pairingStopwatch;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked.Exchange, so only the first outcome of a
        /// forward activation is reported.
        /// </summary>
        private int _pairingMetricsSent;
        /// <summary>
        /// Written by the pairing task and read by timer and server handlers on other threads,
        /// hence volatile.
        /// </summary>
        private volatile PairingStage _currentPairingStage;

        /// <summary>
        /// The stage name appears in stage error events through its ToString text. For example, a
        /// timeout during the Wi-Fi step reports "WifiConnecting".
        /// </summary>
        private enum PairingStage
        {
            None,
            BtScanning,
            BtConnecting,
            BtHandshake,
            WifiConnecting,
            WaitingForClient
        }

        private readonly IBluetoothScanner _bluetoothScanner;
        private readonly IAccessPoint _accessPoint;
        private readonly IAutoLoaderServer _server;
        private readonly IAlertService _alertService;
        private readonly IThreading _threading;
        private readonly IAnalyticsClient _analyticsClient;

        /// <summary>
        /// PairWithPeer reads Parameter.PairingCode.Digits for the SRP client. If it is null, the
        /// handshake step throws inside PairWithPeer's try block and takes the generic
        /// pairing-error path.
        /// </summary>
        public SearchingParameter Parameter { get; set; }

        public bool IsProgressIndeterminate
        {
            get => _isProgressIndeterminate;
            set => SetProperty(ref _isProgressIndeterminate, value);
        }

        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// Only stores services and prepares the timeout timer. No scanning or subscriptions happen
        /// until Activate.
        /// </summary>
        public SearchingViewModel(
            INavigationService navigationService,
            IBluetoothScanner bluetoothScanner,
            IAccessPoint accessPoint,
            IAutoLoaderServer server,
            IAlertService alertService,
            ITimerFactory timerFactory,
            IThreading threading,
            IAnalyticsClient analyticsClient
           ) :
            base(navigationService)
        {
            _bluetoothScanner = bluetoothScanner;
            _accessPoint = accessPoint;
            _server = server;
            _alertService = alertService;
            _threading = threading;
            _analyticsClient = analyticsClient;

            // One-shot 150-second timeout. With AutoReset off, it fires once per enable, and
            // ResetPairingTimeout restarts it between pairing steps.
            _pairingTimeoutTimer = timerFactory.CreateTimerWithInterval(TimeSpan.FromSeconds(150));
            _pairingTimeoutTimer.AutoReset = false;
            _pairingTimeoutTimer.Elapsed += OnPairingTimeOut;

            // The forward button stays disabled because the panel advances itself from
            // OnConnectionEstablished.
            CanGoForward = false;
            IsProgressIndeterminate = true;
        }

        /// <summary>
        /// Subscribes on every activation, in either direction. Deactivate removes exactly the same
        /// handlers, so the two lists must stay matched or handlers would fire twice on the next
        /// visit.
        /// </summary>
        public override void Activate(NavigationDirection direction)
        {
            Status = string.Empty;

            _server.ClientAuthenticatingEvent += OnClientAuthenticating;
            _server.BenchmarkingStarted += OnBenchmarkingStarted;
            _server.BenchmarkingProgressChanged += OnBenchmarkingProgressChanged;
            _server.BenchmarkingFinished += OnBenchmarkingFinished;
            _server.ConnectionEstablishedEvent += OnConnectionEstablished;
            _server.ConnectionFailedEvent += OnConnectionFailed;

            _bluetoothScanner.AdvertisementFound += OnBluetoothAdvertisementFound;
            _bluetoothScanner.Failed += OnBluetoothScannerFailed;

            // Only a forward arrival starts a new pairing run. Returning from a later panel
            // re-hooks events without scanning again.
            if (direction == NavigationDirection.Forward)
            {
                _remainingAttempts = MaxAttempts;

                // Start pairing metrics timer
                _pairingStopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Clears the once-only metrics flag so this run can report exactly one result.
                System.Threading.Interlocked.Exchange(ref _pairingMetricsSent, 0);
                _currentPairingStage = PairingStage.None;

                StartScanning();
            }
        }

        public override void Deactivate(NavigationDirection direction)
        {
            // If the user hits back, no pairing completed event will fire,
            // so send an aborted metric instead.
            if (direction == NavigationDirection.Back)
            {
                // When a failure handler already sent its metric before navigating back, the
                // once-only flag makes this Aborted call a no-op.
                SendPairingMetrics(PairingResult.Aborted);
            }

            _server.ClientAuthenticatingEvent -= OnClientAuthenticating;
            _server.BenchmarkingStarted -= OnBenchmarkingStarted;
            _server.BenchmarkingProgressChanged -= OnBenchmarkingProgressChanged;
            _server.BenchmarkingFinished -= OnBenchmarkingFinished;
            _server.ConnectionEstablishedEvent -= OnConnectionEstablished;
            _server.ConnectionFailedEvent -= OnConnectionFailed;

            _bluetoothScanner.AdvertisementFound -= OnBluetoothAdvertisementFound;
            _bluetoothScanner.Failed -= OnBluetoothScannerFailed;

            // Leaving backward tears the run down: StopScanning cancels pending work and stops the
            // scanner and server. The Wi-Fi cleanup then runs on a background task so navigation
            // is not held up.
            if (direction == NavigationDirection.Back)
            {
                StopScanning();

                Task.Run(async () =>
                {
                    try
                    {
                        // Classification runs before the connection is restored. Its exceptions
                        // are caught, logged and reported, so the three restore steps below still
                        // run.
                        string classification = await _accessPoint.GetDhcpFailureClassificationAsync();
                        // Only a non-null classification is treated as a detected DHCP failure.
                        if (classification != null)
                        {
                            Logging.Log($"DHCP failure detected: {classification}");
                            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, $"DHCP failure detected: {classification}"));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Log($"Unable to detect DHCP failure: {ex}");
                        _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, ex, "DHCP classification failed"));
                    }

                    _accessPoint.StopObservingConnectionEvents();
                    await _accessPoint.RestorePreviousConnectionAsync();
                    _accessPoint.RemoveFromKnownNetworks();
                });
            }
        }

        /// <summary>
        /// Arms the timeout, resets per-run peer state, creates a fresh cancellation source and
        /// starts the scanner. It is called from Activate and, after StopScanning, from the retry
        /// path in OnPairingError.
        /// </summary>
        private void StartScanning()
        {
            _pairingTimeoutTimer.Enabled = true;

            lock (this)
            {
                _hasStartedPairing = false;
                _otherAvailablePeerAddresses.Clear();
            }

            // A fresh source is needed because StopScanning cancels the previous one, and a
            // cancelled source stays cancelled.
            _cancellationTokenSource = new CancellationTokenSource();

            // Start BT scanner and wait for the Bluetooth advertisement for the peer
            _currentPairingStage = PairingStage.BtScanning;
            _bluetoothScanner.Start();

            Status = Strings.PAIRING_STATUS_SEARCHING;
        }

        /// <summary>
        /// Disables the timeout and cancels the token seen by the handshake and the Wi-Fi connect.
        /// It also stops both the scanner and the server.
        /// </summary>
        private void StopScanning()
        {
            _pairingTimeoutTimer.Enabled = false;
            _cancellationTokenSource.Cancel();
            _bluetoothScanner.Stop();
            _server.Stop();
        }

        /// <summary>
        /// The first advertisement in a run starts pairing on the thread pool, and later ones are
        /// queued. For example, advertisements from A, B and C pair with A and leave B and C
        /// queued.
        /// </summary>
        private void OnBluetoothAdvertisementFound(object sender, BluetoothAdvertisementFoundEventArgs e)
        {
            // The format specifier X logs the 64-bit Bluetooth address in hexadecimal.
            Logging.Log($"Found Bluetooth advertisement for peer {e.BluetoothAddress:X}");

            lock (this)
            {
                if (!_hasStartedPairing)
                {
                    _hasStartedPairing = true;

                    Task.Run(async () => await PairWithPeer(e.BluetoothAddress));
                }
                else
                {
                    _otherAvailablePeerAddresses.Enqueue(e.BluetoothAddress);
                }
            }
        }

        /// <summary>
        /// Runs the whole pairing with one peer: Bluetooth connect, SRP handshake, Wi-Fi join and
        /// server start. A wrong code goes to OnIncorrectPairingCodeEntered and cancellation is
        /// ignored. Every other exception goes to OnPairingError, which may restart the run.
        /// </summary>
        private async Task PairWithPeer(ulong bluetoothAddress)
        {
            // A run already cancelled by StopScanning, such as a queued peer started after the
            // user went back, exits before touching Bluetooth.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            //
            // Look up the BT server, open a connection, and perform the handshake for pairing.
            //
            // If the handshake succeeds, then a pre-shared key will have been negotiated (using knowledge of the pairing
            // code that is only known to the host), along with the preferred access point credentials for the host
            // provided that a valid session certificate has been provided that the host uses as a trust anchor.
            //
            Logging.Log($"Attempting to perform handshake with peer {bluetoothAddress:X}");

            // Declared outside the try so the finally block can close or dispose whichever of them
            // was opened before a failure.
            BluetoothServer peerServer = null;
            BluetoothConnection connection = null;

            try
            {
                try
                {
                    //
                    // Step 1: Bluetooth handshake
                    //

                    _currentPairingStage = PairingStage.BtConnecting;
                    Status = Strings.PAIRING_STATUS_SETTING_UP_NETWORK;

                    // Each pairing step gets a full 150 seconds, measured from the reset rather
                    // than from the start of the search.
                    ResetPairingTimeout();

                    peerServer = await BluetoothServer.FromBluetoothAddressAsync(bluetoothAddress);
                    connection = await peerServer.OpenConnectionAsync();

                    // The connection is now open, so stop the search
                    _bluetoothScanner.Stop();

                    _currentPairingStage = PairingStage.BtHandshake;
                    // The SRP client is built from the pairing-code digits, and the local session
                    // certificate is sent in the handshake. A wrong code surfaces as a
                    // PairingHandshakeException with IncorrectPin.
                    PairingHandshakeResult handshakeResult = await new PairingHandshakeController(
                        connection,
                        new SrpClient(Parameter.PairingCode.Digits)).PerformHandshakeAsync(
                        SecurityUtil.GetSessionCertificate(),
                        _cancellationTokenSource.Token);
                    
                    // The server receives the peer's certificate from the handshake before
                    // _server.Start runs further down.
                    _server.SetTrustedCertificate(handshakeResult.RemoteCertificate);

                    //
                    // Step 2: Configure Wi-Fi connection (and start access point if required)
                    //
                    Logging.Log("Handshake completed. Attempting to connect to access point");

                    ResetPairingTimeout();

                    _currentPairingStage = PairingStage.WifiConnecting;
                    // The Bluetooth server is passed along so the peer can be asked for a 2.4 GHz
                    // option while the link is still open.
                    ConnectResult connectResult = await ConnectToAccessPointAsync(
                        handshakeResult.AccessPointCredentials,
                        peerServer);

                    Logging.Log($"WiFi connection result: {connectResult}");

                    if (connectResult == ConnectResult.Success)
                    {
                        // Observe connection events to detect if the source disconnects
                        // from the target AP or IP address changes after connecting.
                        _accessPoint.StartObservingConnectionEvents();
                    }

                    // This call may already have shown an alert and navigated back. It only
                    // reports whether the server should still start.
                    HandleAccessPointConnectResult(connectResult, out bool shouldStartServer);

                    if (shouldStartServer)
                    {
                        // Start the server and wait for the client
                        _currentPairingStage = PairingStage.WaitingForClient;
                        _server.Start();
                    }

                    Status = Strings.PAIRING_STATUS_CONNECTING;
                }
                catch (PairingHandshakeException ex) when (ex.Error == PairingHandshakeError.IncorrectPin)
                {
                    // Tries the next queued peer, or reports the wrong code when none remain.
                    OnIncorrectPairingCodeEntered(bluetoothAddress);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any other failure, including a null Parameter or a lost Bluetooth link, goes
                    // to OnPairingError.
                    OnPairingError(ex);
                }
            }
            finally
            {
                // The Bluetooth link is closed and the peer server disposed after every outcome,
                // including cancellation. Nothing after the Wi-Fi step uses Bluetooth.
                if (connection != null)
                {
                    await connection.CloseAsync();
                }

                peerServer?.Dispose();
            }
        }

        /// <summary>
        /// Falling through to another peer does not reset _hasStartedPairing and does not use up an
        /// attempt. For example, if A rejects the code with B queued, B is tried. If B also rejects
        /// it with an empty queue, the user-error metric and the invalid-code alert follow.
        /// </summary>
        private void OnIncorrectPairingCodeEntered(ulong bluetoothAddress)
        {
            Logging.Log($"Incorrect pairing code for peer {bluetoothAddress:X}");

            lock (this)
            {
                // Try another peer if one is available for pairing with the same code
                if (_otherAvailablePeerAddresses.Count > 0)
                {
                    // The dequeue happens under the lock, so concurrent advertisement handlers
                    // cannot change the queue in between.
                    ulong otherPeerAddress = _otherAvailablePeerAddresses.Dequeue();
                    Task.Run(async () => await PairWithPeer(otherPeerAddress));
                    return;
                }
            }

            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, "User entered incorrect pairing code"));
            SendPairingMetrics(PairingResult.UserError);
            OnPairingFailed(Strings.PAIRING_FAILED_INVALID_CODE);
        }

        /// <summary>
        /// Reports the error with its stage, then either restarts the whole search or fails for
        /// good when no attempts remain.
        /// </summary>
        internal void OnPairingError(Exception ex)
        {
            Logging.Log($"Pairing error: {ex}");
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, ex, "Pairing error"));
            
            SendStageError("pairing error", ex);

            if (_remainingAttempts > 0)
            {
                // StopScanning runs first so the old token is cancelled and the server stopped
                // before StartScanning creates new state.
                StopScanning();
                StartScanning();
                _remainingAttempts -= 1;
                return;
            }

            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, ex, "Pairing failed"));
            SendPairingMetrics(PairingResult.Failure);
            OnPairingFailed(Strings.PAIRING_FAILED_GENERIC_ERROR);
        }

        /// <summary>
        /// Stops the server before going back so it does not keep waiting for a client.
        /// </summary>
        private void OnPairingFailed(string reason)
        {
            _server.Stop();
            ShowErrorAlertAndGoBack(reason);
        }

        /// <summary>
        /// A scanner failure is never retried; it reports its metric and goes straight back.
        /// </summary>
        private void OnBluetoothScannerFailed(object sender, EventArgs e)
        {
            SendStageError("BT scanner failed");
            SendPairingMetrics(PairingResult.BtSearchFailed);
            ShowErrorAlertAndGoBack(Strings.BLUETOOTH_SCANNER_FAILURE_MESSAGE);
        }

        /// <summary>
        /// For a timer with System.Timers semantics, switching Enabled off and on restarts the
        /// countdown from zero.
        /// </summary>
        private void ResetPairingTimeout()
        {
            _pairingTimeoutTimer.Enabled = false;
            _pairingTimeoutTimer.Enabled = true;
            Logging.Log("Reset pairing timeout");
        }

        /// <summary>
        /// Checks run in a fixed order. Wi-Fi being off returns UnsupportedRadioState without
        /// connecting, and an existing connection counts as Success without reconnecting. Without
        /// 802.11ac support, the peer is asked over Bluetooth for the 2.4 GHz option before the
        /// connect, which honours the run's cancellation token.
        /// </summary>
        private async Task<ConnectResult> ConnectToAccessPointAsync(AccessPointCredentials credentials, BluetoothServer peerServer)
        {
            if (!await _accessPoint.IsEnabledAsync())
            {
                Logging.Log("WiFi is not enabled");
                return ConnectResult.UnsupportedRadioState;
            }

            if (await _accessPoint.IsConnectedAsync())
            {
                Logging.Log("Already connected to AP");
                return ConnectResult.Success;
            }

            if (!await _accessPoint.IsDot11AcOrBetterSupportedAsync())
            {
                Logging.Log("802.11ac not supported, requesting 2.4GHz channel");
                _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, "802.11ac not supported, requesting 2.4GHz channel"));

                // Try to set the option on the other device 
                if (await peerServer.SetUse2GHzOptionAsync(true))
                {
                    // Make sure the change has been applied before we connect
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }

            return await _accessPoint.ConnectAsync(credentials, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Maps the connect result to an action. Success starts the server. Aborted stops silently
        /// with no alert. ApNotFound fails with an alert. Any other result starts the server only
        /// if fallback connections exist, otherwise it fails with an alert.
        /// </summary>
        private void HandleAccessPointConnectResult(ConnectResult result, out bool shouldStartServer)
        {
            if (result == ConnectResult.Success)
            {
                shouldStartServer = true;
                return;
            }

            // Set before every early return, since an out parameter must be assigned on all paths.
            shouldStartServer = false;

            if (result == ConnectResult.Aborted)
            {
                // Abort silently here without going back
                return;
            }

            if (result == ConnectResult.ApNotFound)
            {
                Logging.Log($"AP connection failed: not found after multiple scans");
                _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, $"Pairing failed | AP not found after multiple scans"));
                SendPairingMetrics(PairingResult.Failure);
                ShowErrorAlertAndGoBack(Strings.PAIRING_FAILED_GENERIC_ERROR);
                return;
            }

            // Any result not handled above, such as UnsupportedRadioState, reaches this check.
            if (!_accessPoint.HasFallbackConnections())
            {
                Logging.Log($"AP connection failed and no other connections are available");
                _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, $"Pairing failed | AP connection failed and no other connections are available"));
                SendPairingMetrics(PairingResult.Failure);
                ShowErrorAlertAndGoBack(Strings.PAIRING_FAILED_GENERIC_ERROR);
                return;
            }

            Logging.Log($"AP connection failed, but other connections are available");
            shouldStartServer = true;
        }

        /// <summary>
        /// Raised on a timer thread. The alert and navigation are marshalled to the main thread by
        /// ShowErrorAlertAndGoBack.
        /// </summary>
        private void OnPairingTimeOut(object sender, System.Timers.ElapsedEventArgs e)
        {
            Logging.Log("Pairing timed out");
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, "Pairing timed out"));
            
            SendStageError("timed out");
            SendPairingMetrics(PairingResult.Timeout);

            ShowErrorAlertAndGoBack(Strings.PAIRING_TIMED_OUT);
        }

        /// <summary>
        /// The timer stays off until StartScanning or ResetPairingTimeout enables it again.
        /// </summary>
        private void OnClientAuthenticating(object sender)
        {
            // Don't time out if the paired device has started authenticating
            _pairingTimeoutTimer.Enabled = false;
        }

        /// <summary>
        /// The progress bar switches from indeterminate to percentage while benchmarking runs.
        /// </summary>
        private void OnBenchmarkingStarted(object sender)
        {
            Status = Strings.CONNECTING_STATUS_BENCHMARKING;
            IsProgressIndeterminate = false;
        }

        private void OnBenchmarkingProgressChanged(object sender, double percentComplete)
        {
            // The server's value is shown as given, with no scaling or clamping.
            Progress = percentComplete;
        }

        /// <summary>
        /// Restores the indeterminate bar and clears the status once benchmarking ends.
        /// </summary>
        private void OnBenchmarkingFinished(object sender)
        {
            Status = string.Empty;
            IsProgressIndeterminate = true;
        }

        /// <summary>
        /// Reports Success first, so an Aborted call on a later backward exit is ignored.
        /// Navigation goes to the main thread because this event is raised by the server.
        /// </summary>
        private void OnConnectionEstablished(object sender)
        {
            SendPairingMetrics(PairingResult.Success);

            _threading.InvokeOnMainThreadAsync(() => NavigationService.GoForward<ProfilingViewModel>());
        }

        private void OnConnectionFailed(object sender)
        {
            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, "Connection failed"));
            
            SendStageError("connection failed");
            SendPairingMetrics(PairingResult.Failure);

            ShowErrorAlertAndGoBack(Strings.CONNECTION_FAILED_MESSAGE);
        }

        /// <summary>
        /// GoBack and the alert run on the main thread because callers include timer, server and
        /// thread-pool handlers. Every caller sends its pairing metric first, so if going back
        /// leads to Deactivate with Back, that Aborted metric is dropped.
        /// </summary>
        private void ShowErrorAlertAndGoBack(string error)
        {
            _threading.InvokeOnMainThreadAsync(() =>
            {
                NavigationService.GoBack();
                _alertService.ShowError(error, Strings.CONNECTION_FAILED_TITLE);
            });
        }

        /// <summary>
        /// Builds one message from the current stage, the cause and, optionally, the exception. For
        /// example, a TimeoutException during the Wi-Fi step gives "Pairing failed at stage
        /// WifiConnecting: pairing error: TimeoutException". Only a PrivacyFriendlyException
        /// contributes its Message text; any other exception contributes just its type name.
        /// </summary>
        private void SendStageError(string cause, Exception error = null)
        {
            // Fire an analytics event with details of the pairing stage where failure occurred, informed by the latest error
            string body = $"Pairing failed at stage {_currentPairingStage}: {cause}";
            if (error != null)
            {
                body += $": {(error is PrivacyFriendlyException ? error.Message : error.GetType().Name)}";
            }

            _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Low, body));
        }

        /// <summary>
        /// The first caller wins, even across threads. For example, Timeout followed by Aborted
        /// sends only Timeout.
        /// </summary>
        private void SendPairingMetrics(PairingResult pairingResult)
        {
            // Ensure metrics are only sent once
            if (System.Threading.Interlocked.Exchange(ref _pairingMetricsSent, 1) == 1)
            {
                return;
            }

            // The stopwatch is null until the first forward Activate, and then the duration falls
            // back to 0.
            _pairingStopwatch?.Stop();

            _analyticsClient.SendEvent(
                Event.ForPairingMetrics(
                    new PairingMetrics
                    {
                        DurationSeconds = (int)(_pairingStopwatch?.Elapsed.TotalSeconds ?? 0),
                        BtDiscoveryTimeMs = _bluetoothScanner.BtDiscoveryTimeMs,
                        Result = pairingResult
                    }));
        }

        /// <summary>
        /// Kept empty because forward navigation happens only from OnConnectionEstablished.
        /// </summary>
        protected override void GoForward()
        {
        }
    }
}
