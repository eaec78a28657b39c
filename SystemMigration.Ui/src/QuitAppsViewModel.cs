/*
 * Lists running apps that conflict with the migration and either waits for the user to quit them
 * or kills them on request. Activate fetches the conflicts once on a background thread and enables
 * a one-second timer that fetches them again. Each fetch sorts by display name and assigns the new
 * list on the main thread. When a fetch finds no conflicts while the timer is still enabled, it
 * stops the timer and navigates to the code entry panel. Deactivate disables the timer, which also
 * stops any update that is already queued from navigating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using SystemMigration.Services;
using Logging = DrasaZa.Logging;
using Strings = SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    public class QuitAppsViewModel : PanelViewModel
    {
        private List<AppConflict> _appConflicts;
        private readonly ITimer _updateTimer;
        private readonly IAppConflictProvider _appConflictProvider;
        private readonly IThreading _threading;
        private readonly IAlertService _alertService;
        private readonly IProcessUtility _processUtility;

        public QuitAppsViewModel(INavigationService navigationService, IAppConflictProvider appConflictProvider, ITimerFactory timerFactory, IThreading threading, IAlertService alertService, IProcessUtility processUtility) : base(navigationService)
        {
            _appConflictProvider = appConflictProvider;
            _threading = threading;
            _alertService = alertService;
            _processUtility = processUtility;
            AppConflicts = new List<AppConflict>();
            // The timer is created once and its Elapsed handler stays attached for the object's
            // lifetime. Activate and Deactivate only toggle Enabled.
            _updateTimer = timerFactory.CreateTimerWithInterval(TimeSpan.FromSeconds(1));
            _updateTimer.Elapsed += OnUpdateTimerElapsed;
        }

        public override bool AddToBackStack => false;

        /// <summary>
        /// Each update assigns a new list instance rather than editing the old one. Because the
        /// default comparer for List compares references, SetProperty raises PropertyChanged on
        /// every refresh.
        /// </summary>
        public List<AppConflict> AppConflicts
        {
            get => _appConflicts;
            set => SetProperty(ref _appConflicts, value);
        }

        public override void Activate(NavigationDirection direction)
        {
            // This first fetch runs at once instead of waiting a full second for the first timer
            // tick.
            _threading.InvokeOnBackgroundThread(UpdateConflictingApps);
            _updateTimer.Enabled = true;
        }

        public override void Deactivate(NavigationDirection direction)
        {
            DisableTimer();
        }

        void DisableTimer()
        {
            _updateTimer.Enabled = false;
        }

        protected override void GoForward()
        {
            // With no conflicts the forward button does nothing, since advancing in that case is
            // handled by the timer update.
            if (AppConflicts.Any())
            {
                // If the user declines the warning, no process is killed and the panel stays as it
                // is.
                if (!_alertService.ShowWarning(Strings.QUIT_APPS_CONFIRMATION_MESSAGE, Strings.QUIT_APPS_CONFIRMATION_TITLE))
                {
                    return;
                }

                foreach (var appConflict in AppConflicts)
                {
                    // Each kill is attempted separately, so one failure is logged and the
                    // remaining processes are still killed.
                    try
                    {
                        Logging.Log($"Killing process '{appConflict.ProcessName}'");
                        _processUtility.KillProcess(appConflict.ProcessName);
                    }
                    catch (Exception ex)
                    {
                        Logging.Log($"Failed to kill process '{appConflict.ProcessName}': {ex}");
                    }
                }

                // Forward stays disabled for five seconds after the kills and is then re-enabled
                // on the main thread. Repeated clicks during that window cannot send the kills
                // again.
                CanGoForward = false;

                _threading.InvokeOnBackgroundThread(() =>
                {
                    _threading.Sleep(TimeSpan.FromSeconds(5));

                    _threading.InvokeOnMainThread(() =>
                    {
                        CanGoForward = true;
                    });
                });
            }
        }
        
        /// <summary>
        /// The timer callback fetches directly, and UpdateConflictingApps posts only the list
        /// assignment to the main thread.
        /// </summary>
        void OnUpdateTimerElapsed(object sender, ElapsedEventArgs e)
        {
            UpdateConflictingApps();
        }

        private void UpdateConflictingApps()
        {
            // Sorting by DisplayName keeps the order the same from one refresh to the next, so the
            // list does not reshuffle every second.
            var conflicts = _appConflictProvider.GetConflicts().OrderBy(m => m.DisplayName).ToList();

            _threading.InvokeOnMainThreadAsync(() =>
            {
                AppConflicts = conflicts;

                // A stopped timer means the panel has already moved on (or was left), so an update
                // queued before that does not navigate forward a second time.
                if (AppConflicts.Count == 0 && _updateTimer.Enabled)
                {
                    DisableTimer();
                    NavigationService.GoForward<CodeEntryViewModel>();
                }
            });
        }
    }
}
