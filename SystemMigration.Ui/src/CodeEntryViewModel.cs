/*
 * Collects a six-slot pairing code and enables forward only once every slot is non-empty, then
 * checks the hardware before handing the code to the searching panel. Entering forward starts
 * system profiler initialization on a background thread. Coming back clears the slots and raises
 * CodeReset so the view can reset its inputs. GoForward runs the Bluetooth LE and Wi-Fi checks on
 * the thread pool; each failure queues an error dialog on the main thread, logs the failure and
 * sends an analytics error event. Navigation is marshalled back to the main thread.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using DrasaZa;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static SystemMigration.SharedResources.Strings;
using Timer = System.Timers.Timer;
using SystemMigration.Analytics;
using SystemMigration.Core;
using SystemMigration.Services;
using IThreading = SystemMigration.Services.IThreading;

namespace SystemMigration.Ui
{
    public class CodeEntryViewModel : PanelViewModel
    {
        public ICommand ShowHelpCommand { get; }

        public event EventHandler CodeReset;
        /// <summary>
        /// Starts with six null entries, so forward stays disabled until each slot holds text.
        /// </summary>
        public ObservableCollection<string> CodeDigits { get; } = new ObservableCollection<string>(new string[6]);

        private readonly IAccessPoint _accessPoint;
        private readonly IAlertService _alertService;
        private readonly IAnalyticsClient _analyticsClient;
        private readonly ISystemProfiler _systemProfiler;
        private readonly ISystemUtility _systemUtility;
        private readonly IThreading _threading;

        public CodeEntryViewModel(
            INavigationService navigationService,
            IAccessPoint accessPoint,
            IAlertService alertService,
            IAnalyticsClient analyticsClient,
            ISystemProfiler systemProfiler,
            ISystemUtility systemUtility,
            IThreading threading)
            : base(navigationService)
        {
            _accessPoint = accessPoint;
            _alertService = alertService;
            _analyticsClient = analyticsClient;
            _systemProfiler = systemProfiler;
            _systemUtility = systemUtility;
            _threading = threading;

            // Stays false until OnCodeDigitsChanged sees all six slots filled.
            CanGoForward = false;
            ShowHelpCommand = new RelayCommand(ShowHelp);

            CodeDigits.CollectionChanged += OnCodeDigitsChanged;
        }

        public override void Activate(NavigationDirection direction)
        {
            if (direction == NavigationDirection.Forward)
            {
                // Fire-and-forget: nothing here waits for profiling to finish.
                _threading.InvokeOnBackgroundThread(() => _systemProfiler.Initialize());
            }
            else if (direction == NavigationDirection.Back)
            {
                ResetCodeDigits();
            }
        }

        private void OnCodeDigitsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Null and empty both count as missing. For example, "1","2","3","","5","6" keeps
            // forward disabled.
            var allDigitsSpecified = CodeDigits.All(m => !string.IsNullOrEmpty(m));
            CanGoForward = allDigitsSpecified;
        }

        protected override void GoForward()
        {
            // The checks await system calls, so they run on the thread pool. The task is not
            // awaited, so GoForward returns at once and any exception inside is not observed here.
            Task.Run(async () =>
            {
                var hardwareConfigurationValid = await ValidateHardwareConfigurationAsync();

                if (!hardwareConfigurationValid)
                {
                    return;
                }

                // Reading CodeDigits and navigating both happen on the main thread.
                _ = _threading.InvokeOnMainThreadAsync(() =>
                {
                    // Concatenates the slots in order. For example, "4","8","1","5","9","2"
                    // becomes "481592".
                    var code = string.Join(string.Empty, CodeDigits);
                    Logging.Log("Attempting to pair using the entered code");

                    NavigationService.GoForward<SearchingViewModel, SearchingParameter>(new SearchingParameter()
                    {
                        PairingCode = new PairingCode(code)
                    });
                });
            });
        }

        /// <summary>
        /// Returns false at the first failed check. Bluetooth LE is checked first, so when it is
        /// unsupported, a Wi-Fi problem is never reported.
        /// </summary>
        private async Task<bool> ValidateHardwareConfigurationAsync()
        {
            var bleSupported = await _systemUtility.IsBluetoothLowEnergySupportedAsync();
            if (!bleSupported)
            {
                _ = _threading.InvokeOnMainThreadAsync(() => _alertService.ShowError(BLUETOOTH_LE_NOT_SUPPORTED_MESSAGE, APPLICATION_NAME));

                Logging.Log("Bluetooth LE is not supported.");
                _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Error, "Bluetooth LE is not supported."));
                return false;
            }

            var wifiAvailable = await _accessPoint.IsEnabledAsync();
            var fallbackExists = _accessPoint.HasFallbackConnections();

            // Fails only when both are missing. Wi-Fi disabled with a fallback connection still
            // passes.
            if (!wifiAvailable && !fallbackExists)
            {
                _ = _threading.InvokeOnMainThreadAsync(() => _alertService.ShowError(WIFI_UNAVAILABLE_MESSAGE, APPLICATION_NAME));

                Logging.Log("WiFi unavailable and no fallback connections exist.");
                _analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Error, "WiFi unavailable and no fallback connections exist."));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each indexed write fires CollectionChanged, which sets CanGoForward to false; CodeReset
        /// is raised only after every slot is cleared.
        /// </summary>
        private void ResetCodeDigits()
        {
            for (int i = 0; i < CodeDigits.Count; ++i)
            {
                CodeDigits[i] = string.Empty;
            }

            CodeReset?.Invoke(this, EventArgs.Empty);
        }

        private void ShowHelp()
        {
            _alertService.ShowInformation(CODE_ENTRY_HELP_MESSAGE, APPLICATION_NAME);
        }
    }
}
