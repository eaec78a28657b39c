/*
 * Coordinates the migration app's main window. It picks the first panel, follows status updates
 * from the auto-loader server to move between panels, and sends analytics for session start,
 * system metrics, panel views, cancellations, errors and the migration's final state. Server
 * events and message-hub messages are dispatched through IThreading before they touch navigation.
 * Status updates fill _lastStatusUpdate, _migrationStarted and _targetHardwareModel, which the
 * telemetry methods read later. Final-state telemetry is sent at most once per instance, and the
 * finished, fatal-error and cancelled paths each queue a Wi-Fi restore that OnClosed waits on for
 * up to 30 seconds.
 */
using Microsoft.Extensions.Logging;
using DrasaZa;
using SystemMigration.Analytics;
using SystemMigration.Core;
using SystemMigration.Core.AutoLoader;
using SystemMigration.Core.Components;
using SystemMigration.Core.Metrics;
using SystemMigration.Services;
using SystemMigration.SharedResources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using IComponent = SystemMigration.Core.Components.IComponent;

namespace SystemMigration.Ui;

/// <summary>
/// Exposes the panel now shown through CurrentPanelViewModel, which raises change notifications
/// through ObservableObject.SetProperty; the value is replaced on every navigation event.
/// </summary>
public class MainWindowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public PanelViewModel CurrentPanelViewModel { get => _currentPanelViewModel;
        set => SetProperty(ref _currentPanelViewModel, value); }
    /// <summary>
    /// Starts unset and is set only by the background Wi-Fi restore. OnClosed blocks on it, so
    /// closing waits for the restore to finish. If no restore ever ran, the wait lasts the full 30
    /// seconds.
    /// </summary>
    private readonly ManualResetEventSlim _wifiRestoredEvent = new ManualResetEventSlim();
    private readonly INavigationService _navigationService;
    private readonly IThreading _threading;
    private readonly IAnalyticsClient _analyticsClient;
    private readonly ISystemProfiler _systemProfiler;
    private readonly IAutoLoaderServer _autoLoaderServer;
    private readonly IAlertService _alertService;
    private readonly IDateProvider _dateProvider;
    private readonly ISystemUtility _systemUtility;
    private readonly IAccessPoint _accessPoint;
    private readonly ILogger<MainWindowViewModel> _logger;

    private PanelViewModel _currentPanelViewModel;

    /// <summary>
    /// Only MigratingApps updates are stored here. Their arrival time goes in
    /// _lastStatusUpdateReceivedAt, and both stay null until the first such update.
    /// </summary>
    private MigrationStatusUpdate _lastStatusUpdate;
    private DateTime? _lastStatusUpdateReceivedAt;
    /// <summary>
    /// Set when a Migrating update arrives. Cancellation telemetry uses it to tell a cancel after
    /// migration began from one before.
    /// </summary>
    private bool _migrationStarted;
    /// <summary>
    /// Makes SendFinalStateTelemetry one-shot: once this is set, every later call is dropped,
    /// whatever final state it carries.
    /// </summary>
    private bool _sentFinalStateTelemetry;

    /// <summary>
    /// Taken from the NotStarted update and passed on to the Done panel. It stays null if no
    /// NotStarted update came first.
    /// </summary>
    private string _targetHardwareModel;

    public MainWindowViewModel(INavigationService navigationService,
        Services.Messaging.IMessageHub messageHub,
        IThreading threading,
        IAnalyticsClient analyticsClient, ISystemProfiler systemProfiler,
        IAutoLoaderServer autoLoaderServer,
        IAlertService alertService,
        IDateProvider dateProvider,
        ISystemUtility systemUtility,
        IAccessPoint accessPoint,
        ILogger<MainWindowViewModel> logger)
    {
        _navigationService = navigationService;
        _threading = threading;
        _analyticsClient = analyticsClient;
        _systemProfiler = systemProfiler;
        _autoLoaderServer = autoLoaderServer;
        _alertService = alertService;
        _dateProvider = dateProvider;
        _systemUtility = systemUtility;
        _accessPoint = accessPoint;
        _logger = logger;

        LogStartupInfo();

        navigationService.NavigatedToPanel += OnNavigatedToPanel;

        // The handlers do not assume they run on the UI thread; each dispatches through _threading
        // before it navigates.
        _autoLoaderServer.StatusUpdateEvent += OnServerStatusUpdate;
        _autoLoaderServer.ConnectionInterruptedEvent += OnServerConnectionInterrupted;

        messageHub.Subscribe<Services.Messaging.Messages.FatalErrorMessage>(OnFatalError);
        messageHub.Subscribe<Services.Messaging.Messages.MigrationCancelledMessage>(OnMigrationCancelledMessage);

        // The session-start event is sent inline. Metrics collection and the Bonjour start run on
        // background threads, so the constructor does not wait for them.
        _analyticsClient.SendEvent(SystemMigration.Analytics.Event.ForSessionStarted());
        _threading.InvokeOnBackgroundThread(SendSystemMetrics);
        _threading.InvokeOnBackgroundThread(() =>
        {
            _autoLoaderServer.StartBonjour();
        });
    }

    private void LogStartupInfo()
    {
        Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;
        string osVersion = Others.OSVersionString();
        _logger.LogInformation("==============================");
        _logger.LogInformation("Starting up...");
        _logger.LogInformation("==============================");
        _logger.LogInformation($"App version: {appVersion}");
        _logger.LogInformation($"OS version: {osVersion}");
        _logger.LogInformation("==============================");
    }

    /// <summary>
    /// Call this after construction. The navigation it raises is handled by OnNavigatedToPanel,
    /// which the constructor subscribes.
    /// </summary>
    public void NavigateToInitialPanel()
    {
        // Windows 10 build 15063 is the lowest supported build; any older OS goes straight to the
        // error panel with that version in the message. Off Windows, this machine stands in for a
        // current Windows.
        if (!OperatingSystem.IsWindows() || OperatingSystem.IsWindowsVersionAtLeast(MinimumOsVersion.Major, MinimumOsVersion.Minor, MinimumOsVersion.Build))
        {
            _navigationService.GoForward<WelcomeViewModel>();
            return;
        }

        // The required version is built as Major.Minor.Build and placed into the localized error
        // text.
        _navigationService.GoForward<ErrorViewModel, ErrorViewParameter>(
            new ErrorViewParameter
            {
                Error =
                    string.Format(
                        Strings.ERROR_UNSUPPORTED_WINDOWS_VERSION,
                        $"{MinimumOsVersion.Major}.{MinimumOsVersion.Minor}.{MinimumOsVersion.Build}")
            });
    }

    private void
        OnServerStatusUpdate(object sender, MigrationStatusUpdate args)
    {
        // Updates in any state not listed below pass through the switch with no effect.
        _threading.InvokeOnMainThreadAsync(() =>
        {
            switch (args.State)
            {
                case MigrationState.NotStarted:
                {
                    _targetHardwareModel = args.TargetHardwareModel;
                    _logger.LogInformation(
                        "Target hardware model: {TargetHardwareModel}",
                        args.TargetHardwareModel);
                    break;
                }
                case MigrationState.Migrating:
                {
                    _navigationService.GoForward<MigratingViewModel>();
                    _migrationStarted = true;
                    break;
                }
                case MigrationState.MigratingApps:
                {
                    // Only app-migration progress is kept, so cancellation and final-state
                    // telemetry report the last MigratingApps percentage and estimate.
                    _lastStatusUpdate = args;
                    _lastStatusUpdateReceivedAt = _dateProvider.Now;
                    break;
                }
                case MigrationState.Finished:
                case MigrationState.FinishedWithErrors:
                case MigrationState.FinishedWithWarnings:
                {
                    // The Wi-Fi restore is queued first. One component snapshot then feeds both
                    // the final-state event and the component metrics, so both describe the same
                    // list.
                    RestoreWiFiConnection();
                    List<IComponent> componentsSnapshot = GetNonContainerComponentsSnapshot();
                    NavigateToDonePanel(args.State, componentsSnapshot);
                    ProcessComponentMetrics(componentsSnapshot);
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Only the three finished states map to a telemetry state; anything else gives null and sends
    /// no final-state event. Telemetry is sent before navigating, so it records the state even if
    /// the Done panel reacts.
    /// </summary>
    private void NavigateToDonePanel(MigrationState finalState, List<IComponent> components)
    {
        FinalState? telemetryFinalState = finalState switch
        {
            MigrationState.Finished => FinalState.Finished,
            MigrationState.FinishedWithErrors => FinalState.FinishedWithErrors,
            MigrationState.FinishedWithWarnings => FinalState.FinishedWithWarnings,
            _ => null
        };

        if (telemetryFinalState.HasValue)
        {
            SendFinalStateTelemetry(telemetryFinalState.Value, components);
        }

        _navigationService.GoForward<DoneViewModel, DoneParameter>(
            new DoneParameter
            {
                FinalState = finalState, TargetHardwareModel = _targetHardwareModel
            });
    }

    /// <summary>
    /// A dropped connection opens the reconnecting modal over the current panel rather than
    /// replacing the panel.
    /// </summary>
    private void OnServerConnectionInterrupted(object sender)
    {
        _threading.InvokeOnMainThreadAsync(() =>
        {
            _navigationService.OpenModal<ReconnectingViewModel>();
        });
    }

    /// <summary>
    /// Every navigation updates the shown panel, logs it and sends a pane-seen event under the
    /// panel's Name.
    /// </summary>
    private void OnNavigatedToPanel(object sender, PanelNavigationEventArgs e)
    {
        CurrentPanelViewModel = e.ViewModel;
        _logger.LogInformation($"Navigated to {CurrentPanelViewModel.Name}");
        _analyticsClient.SendEvent(
            SystemMigration.Analytics.Event.ForPaneSeen(CurrentPanelViewModel.Name));
    }

    /// <summary>
    /// While a migration runs, the user must confirm quitting, and a refusal cancels the close.
    /// Closing from the Done or FinishSetupOnMac panel is a normal exit. Closing from any other
    /// panel is handled as a cancellation and sends its telemetry.
    /// </summary>
    public void OnClosing(CancelEventArgs e)
    {
        if (_autoLoaderServer.IsMigrating)
        {
            if (!_alertService.ShowQuestion(Strings.QUIT_CONFIRMATION_MESSAGE, Strings.QUIT_CONFIRMATION_TITLE))
            {
                e.Cancel = true;
                return;
            }
        }

        switch (_currentPanelViewModel)
        {
            case DoneViewModel _:
            case FinishSetupOnMacViewModel _:
                return;
            default:
                OnMigrationCancelled();
                break;
        }
    }

    public void OnClosed()
    {
        // Profiling is cancelled before the profiler is disposed. The server and Bonjour are then
        // stopped, the Wi-Fi restore gets its wait, and analytics collection is triggered last.
        _systemProfiler.CancelProfiling();
        _systemProfiler.Dispose();
        _autoLoaderServer.Stop();
        _autoLoaderServer.StopBonjour();
        // Returns as soon as the restore worker sets the event. The result of a timeout is not
        // checked, so closing goes on either way.
        _wifiRestoredEvent.Wait(TimeSpan.FromSeconds(30));
        _analyticsClient.TriggerCollection();
    }

    /// <summary>
    /// When an exception is present, its source, message and stack trace are sent and logged.
    /// Otherwise only the log message is used. With neither, nothing is logged, but the cleanup
    /// below still runs.
    /// </summary>
    private void OnFatalError(object sender, Services.Messaging.Messages.FatalErrorMessage message)
    {
        if (message.Exception != null)
        {
            _analyticsClient.SendEvent(
                SystemMigration.Analytics.Event.ForError(
                    ErrorSeverity.Fatal,
                    message.Exception,
                    message.LogMessage));
            _logger.LogError("--------------------------------");
            _logger.LogError("A fatal error occurred");
            _logger.LogError("--------------------------------");
            _logger.LogError("Source:");
            _logger.LogError("--------------------------------");
            _logger.LogError(message.Exception.Source);
            _logger.LogError("--------------------------------");
            _logger.LogError("Message:");
            _logger.LogError("--------------------------------");
            _logger.LogError(message.Exception.Message);
            _logger.LogError("--------------------------------");
            _logger.LogError("Stack Trace:");
            _logger.LogError("--------------------------------");
            _logger.LogError(message.Exception.StackTrace);
            _logger.LogError("--------------------------------");
        }
        else if (message.LogMessage != null)
        {
            _analyticsClient.SendEvent(
                Event.ForError(ErrorSeverity.Fatal, message.LogMessage));
            _logger.LogError("Fatal error: " + message.LogMessage);
        }

        // Failed is sent as the final state unless an earlier final state was already sent, in
        // which case the guard drops it.
        RestoreWiFiConnection();
        SendFinalStateTelemetry(FinalState.Failed, GetNonContainerComponentsSnapshot());

        // The error panel is shown only when a user-facing message is given; otherwise the current
        // panel stays.
        if (message.UserMessage != null)
        {
            _threading.InvokeOnMainThreadAsync(() =>
            {
                _navigationService.GoForward<ErrorViewModel, ErrorViewParameter>(
                    new ErrorViewParameter { Error = message.UserMessage });
            });
        }
    }

    private void OnMigrationCancelledMessage(
        object sender,
        Services.Messaging.Messages.MigrationCancelledMessage message)
    {
        OnMigrationCancelled();
    }

    /// <summary>
    /// Shared by window closing on a non-final panel and by the cancellation message from the hub.
    /// </summary>
    private void OnMigrationCancelled()
    {
        RestoreWiFiConnection();
        List<IComponent> components = GetNonContainerComponentsSnapshot();
        ProcessComponentMetrics(components);
        SendCancellationTelemetry(components);
    }

    /// <summary>
    /// Runs on a background thread started by the constructor. Any exception during collection
    /// sends a warning event instead, so metrics are sent either whole or not at all.
    /// </summary>
    private void SendSystemMetrics()
    {
        try
        {
            var systemMetrics = new SystemMetrics();

            SystemInfo systemInfo = new(new ManagementClient(), new NetworkInterfaceProvider());
            ProcessorInfo processorInfo = systemInfo.GetProcessorInfo();
            (string manufacturer, string model) = systemInfo.GetDeviceModel();
            systemMetrics.SetCpuCount(processorInfo.Count);
            // Average speed in MHz is divided by 1000, so 2000 MHz is reported as 2.0.
            systemMetrics.SetCpuSpeedInGhz(processorInfo.AvgSpeedInMhz / 1000.0);
            // The byte count is divided by 1024 twice, so 8,589,934,592 bytes is reported as 8192
            // MB.
            systemMetrics.SetTotalRamInMb(
                (int)(systemInfo.GetTotalMemoryInBytes() / 1024 / 1024));
            systemMetrics.SetDriveCount(systemInfo.GetLocalDriveCount());
            systemMetrics.SetNetworkInterfaceCount(systemInfo.GetNetworkInterfaceCount());
            systemMetrics.SetOsBuild(systemInfo.GetOsBuild());
            systemMetrics.SetAntivirusEnabled(systemInfo.IsAntivirusEnabled());
            systemMetrics.SetFirewallEnabled(_systemUtility.IsFirewallEnabled());
            systemMetrics.SetLocale(CultureInfo.CurrentCulture.Name);
            systemMetrics.SetDeviceManufacturer(manufacturer);
            systemMetrics.SetDeviceModel(model);
            // Disk space is optional. When it cannot be determined, the metric is left unset
            // instead of being sent as zero.
            int? totalDiskSpaceGb = systemInfo.GetTotalDiskSpaceGb();
            if (totalDiskSpaceGb.HasValue)
            {
                systemMetrics.SetTotalDiskSpaceGb(totalDiskSpaceGb.Value);
            }

            systemMetrics.SetWindowsEdition(systemInfo.GetWindowsEdition());

            _analyticsClient.SendEvent(
                SystemMigration.Analytics.Event.ForSystemMetrics(systemMetrics));
        }
        catch (Exception e)
        {
            _logger.LogWarning($"Failed to send system metrics. {e}");
            _analyticsClient.SendEvent(
                SystemMigration.Analytics.Event.ForError(
                    ErrorSeverity.Warning,
                    e,
                    "Failed to send system metrics. " + e.Message));
        }
    }

    /// <summary>
    /// Runs on a background thread. A null snapshot, meaning no completed profile, sends nothing.
    /// Each component gives one metrics event, and the same list is written out as a CSV table. A
    /// failure in either step is logged and sent as a warning.
    /// </summary>
    private void ProcessComponentMetrics(List<IComponent> components)
    {
        _threading.InvokeOnBackgroundThread(() =>
        {
            try
            {
                if (components is null)
                {
                    return;
                }

                IEnumerable<ComponentMetrics> componentMetrics = components.Select(component => component.GetMetrics());
                _analyticsClient.SendEvents(
                    componentMetrics.Select(SystemMigration.Analytics.Event.ForComponentMetrics));
                var componentMetricsTable = new ComponentMetricsTable(components);
                componentMetricsTable.WriteToCsv();
            }
            catch (Exception e)
            {
                _logger.LogWarning($"Failed to process component metrics. {e}");
                _analyticsClient.SendEvent(
                    Event.ForError(ErrorSeverity.Warning, e, "Failed to process component metrics. " + e.Message));
            }
        });
    }

    /// <summary>
    /// Runs on the main thread, where status updates and navigation also change the fields it
    /// reads.
    /// </summary>
    private void SendCancellationTelemetry(List<IComponent> components)
    {
        _threading.InvokeOnMainThread(() =>
        {
            string panelName = CurrentPanelViewModel?.Name;
            bool isReconnecting = _autoLoaderServer.IsReconnecting;
            int? secondsSinceLastStatusUpdate = null;
            int? lastKnownPercentComplete = null;
            long? estimatedSecondsRemaining = null;

            if (_lastStatusUpdate != null && _lastStatusUpdateReceivedAt.HasValue)
            {
                TimeSpan timeSinceStatusUpdate = _dateProvider.Now.Subtract(_lastStatusUpdateReceivedAt.Value);
                // Counts seconds since the last stored MigratingApps update, not since the
                // migration began.
                secondsSinceLastStatusUpdate = (int)timeSinceStatusUpdate.TotalSeconds;

                if (_lastStatusUpdate.PercentComplete.HasValue)
                {
                    // PercentComplete is treated as a fraction, so 0.456 becomes 45.6 and is
                    // truncated to 45.
                    lastKnownPercentComplete = (int)(_lastStatusUpdate.PercentComplete.Value * 100);
                }

                if (_lastStatusUpdate.MinutesRemaining.HasValue)
                {
                    // Minutes are converted to seconds, so 2.5 minutes becomes 150.
                    estimatedSecondsRemaining = (int)(_lastStatusUpdate.MinutesRemaining.Value * 60);
                }
            }

            _analyticsClient.SendEvent(
                SystemMigration.Analytics.Event.ForCancellation(
                    panelName,
                    isReconnecting,
                    secondsSinceLastStatusUpdate,
                    lastKnownPercentComplete,
                    estimatedSecondsRemaining));

            // The stages are checked in order: the server never started, then a client never
            // connected, which also logs the firewall report, then a client connected but
            // migration had not begun.
            if (!_autoLoaderServer.DidStart)
            {
                SendFinalStateTelemetry(FinalState.Cancelled, components);
                return;
            }
            else if (!_autoLoaderServer.DidConnect)
            {
                SendFinalStateTelemetry(FinalState.NeverConnected, components);
                SendFirewallReport();
                return;
            }
            else if (!_migrationStarted)
            {
                SendFinalStateTelemetry(FinalState.BeforeMigrationStarted, components);
                return;
            }

            // All stages passed: the migration had started and was cancelled. A migration that
            // finished has already sent its final state, and this one is then ignored.
            SendFinalStateTelemetry(FinalState.Cancelled, components);
        });
    }

    /// <summary>
    /// The first caller's final state wins; later calls return without sending.
    /// </summary>
    private void SendFinalStateTelemetry(FinalState finalState, List<IComponent> components)
    {
        if (_sentFinalStateTelemetry)
        {
            return;
        }

        MigrationStatusUpdate update = _lastStatusUpdate;

        int? lastKnownPercentComplete = null;
        if (update != null)
        {
            if (update.PercentComplete.HasValue)
            {
                lastKnownPercentComplete = (int)(update.PercentComplete.Value * 100);
            }
        }

        // The reconnection count is reported only when a client connected; otherwise it is null.
        int? reconnectionCount = _autoLoaderServer?.DidConnect ?? false
            ? _autoLoaderServer.ReconnectionCount
            : null;
        long? totalBytesTransferred = CalculateTotalBytesTransferred(components);

        _analyticsClient.SendEvent(SystemMigration.Analytics.Event.ForFinalState(
            finalState,
            lastKnownPercentComplete,
            reconnectionCount,
            totalBytesTransferred));
        
        _sentFinalStateTelemetry = true;
    }

    /// <summary>
    /// Sums the sizes of components whose transfer completed, passing each size through
    /// Privacy.Round(size, 2) before adding. A null list, a zero total or any exception gives null,
    /// so the event carries no byte count instead of zero.
    /// </summary>
    private long? CalculateTotalBytesTransferred(List<IComponent> components)
    {
        if (components is null)
        {
            return null;
        }

        try
        {
            long totalBytes = components.Where(c => c.DidCompleteTransfer)
                .Sum(c => (long)Privacy.Round(c.GetSize(), 2));
            return totalBytes > 0 ? totalBytes : null;
        }
        catch (Exception e)
        {
            _logger.LogWarning($"Failed to calculate total bytes transferred: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns null when there is no profiler or no completed profile, or when enumeration throws.
    /// Container components are left out. Callers pass a null result on, and the helpers treat it
    /// as nothing to report.
    /// </summary>
    private List<IComponent> GetNonContainerComponentsSnapshot()
    {
        SystemProfile profile = _systemProfiler?.TryGetCompletedProfile();

        if (profile is null)
        {
            return null;
        }

        try
        {
            return profile.AllComponents()
                .Where(c => !c.IsContainer)
                .ToList();
        }
        catch (Exception e)
        {
            _logger.LogWarning($"Failed to snapshot components: {e.Message}");
            return null;
        }
    }

    private void RestoreWiFiConnection()
    {
        // It stops observing connection events before restoring the previous connection, then
        // removes the network from known networks, then signals OnClosed. Each call repeats the
        // sequence. If a step throws, the event stays unset and OnClosed waits the full 30
        // seconds.
        _threading.InvokeOnBackgroundThread(() =>
        {
            _accessPoint.StopObservingConnectionEvents();
            _accessPoint.RestorePreviousConnectionAsync().GetAwaiter().GetResult();
            _accessPoint.RemoveFromKnownNetworks();
            _wifiRestoredEvent.Set();
        });
    }

    /// <summary>
    /// The report is serialized twice with camelCase names: indented for the log and compact for
    /// the analytics event. A failure is logged and sent as a warning with a null message.
    /// </summary>
    private void SendFirewallReport()
    {
        try
        {
            var report = _systemUtility.GetFirewallReport();
            var prettyPrintedJson = JsonSerializer.Serialize(report, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            _logger.LogWarning($"Client never connected. Firewall report: {prettyPrintedJson}");

            var serializedReport = JsonSerializer.Serialize(report,
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            _analyticsClient.SendEvent(Analytics.Event.ForError(ErrorSeverity.Warning,
                $"Client never connected. Firewall report: {serializedReport}"));
        }
        catch (Exception e)
        {
            _logger.LogError($"Failed to send firewall report: {e}");
            _analyticsClient.SendEvent(Analytics.Event.ForError(ErrorSeverity.Warning, e, null));
        }
    }
}
