/*
 * Each activation sets two warning flags for the view from system queries, and going forward
 * chooses the next panel. A query that throws is logged as a warning and counts as false, so a
 * failed check hides its warning instead of stopping the panel. The firewall help link opens in a
 * WebView2 window when that runtime is installed, and otherwise in the default browser. Forward
 * leads to the quit-apps panel only when the profiler has no current profile and at least one
 * conflicting app is reported, and to code entry in every other case.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using DrasaZa;
using SystemMigration.Core;
using SystemMigration.Services;
using static SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    /// <summary>
    /// Warns about battery power and an enabled firewall before pairing starts.
    /// </summary>
    public class BeforeYouBeginViewModel : PanelViewModel
    {
        private bool _powerWarning;
        public bool PowerWarning
        {
            get => _powerWarning;
            set => SetProperty(ref _powerWarning, value);
        }

        private bool _firewallWarning;
        public bool FirewallWarning
        {
            get => _firewallWarning;
            set => SetProperty(ref _firewallWarning, value);
        }

        public ICommand DisableFirewallLinkCommand { get; }

        private readonly IAppConflictProvider _appConflictProvider;
        private readonly ISystemProfiler _systemProfiler;
        private readonly ISystemUtility _systemUtility;
        private readonly ILogger<BeforeYouBeginViewModel> _logger;

        /// <summary>
        /// The constructor only stores its dependencies, so no system query runs until Activate.
        /// </summary>
        public BeforeYouBeginViewModel(
            INavigationService navigationService,
            IAppConflictProvider appConflictProvider,
            ISystemProfiler systemProfiler,
            ISystemUtility systemUtility,
            ILogger<BeforeYouBeginViewModel> logger)
            : base(navigationService)
        {
            _appConflictProvider = appConflictProvider;
            _systemProfiler = systemProfiler;
            _systemUtility = systemUtility;
            _logger = logger;

            // Created once and bound by the view to the firewall help link.
            DisableFirewallLinkCommand = new RelayCommand(OpenDisableFirewallLink);
        }

        /// <summary>
        /// Both checks rerun on every activation, so the warnings reflect the current state after
        /// returning to the panel.
        /// </summary>
        public override void Activate(NavigationDirection direction)
        {
            PowerWarning = IsOnBatteryPower();
            FirewallWarning = IsFirewallActive();
        }

        private bool IsOnBatteryPower()
        {
            try
            {
                return _systemUtility.IsOnBatteryPower();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to determine whether system is on battery power");
                // An unknown power state therefore shows no battery warning. The exception is
                // passed to the logger so its stack trace is kept.
                return false;
            }
        }

        private bool IsFirewallActive()
        {
            try
            {
                return _systemUtility.IsFirewallEnabled();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, $"Failed to determine whether firewall is enabled");
                // As with the power check, a failed query leaves the firewall warning off rather
                // than showing it.
                return false;
            }
        }

        private void OpenDisableFirewallLink()
        {
            var uri = $"https://{DISABLE_FIREWALL_URL}";

#pragma warning disable CA1416 // Validate platform compatibility
            if (Others.IsWebView2RuntimeInstalled())
            {
                NavigationService.OpenWindow<WebContentViewModel, Uri>(new Uri(uri));
            }
            else
            {
                try
                {
                    // UseShellExecute lets the operating system choose the handler for an https
                    // address. Without it, Process.Start would try to run the address as a
                    // program.
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // A launch failure is only logged. No alert is shown, and the panel stays as
                    // it is.
                    _logger.LogError($"Failed to launch default web browser: {ex}");
                }
            }
#pragma warning restore CA1416 // Validate platform compatibility
        }

        protected override void GoForward()
        {
            // When a profile already exists, the app-conflict check is skipped.
            if (_systemProfiler.HasCurrentProfile)
            {
                NavigationService.GoForward<CodeEntryViewModel>();
            }
            else if (_appConflictProvider.GetConflicts().Any())
            {
                // GetConflicts runs only when there is no profile. A single reported conflict is
                // enough to route through the quit-apps panel.
                NavigationService.GoForward<QuitAppsViewModel>();
            }
            else
            {
                // With no profile and an empty conflict list, code entry follows directly.
                NavigationService.GoForward<CodeEntryViewModel>();
            }
        }
    }
}
