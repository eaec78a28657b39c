/*
 * Between Start and Stop, a System.Timers.Timer fires every 500 ms and calls OnTimerElapsed each
 * time on a thread-pool thread. The watchdog also holds a one-slot semaphore, a flag for
 * instructions already shown and the last dialog handle. It can show the Outlook permission
 * instructions through the alert service.
 */
using SystemMigration.Services;
using SystemMigration.SharedResources;
using Timer = System.Timers.Timer;

namespace SystemMigration.Data.Providers.Outlook
{
    internal partial class OutlookPermissionPromptWatchdog
    {
        private readonly IProcessUtility _processUtility;
        private readonly IAlertService _alertService;
        private readonly IThreading _threading;
        private readonly Semaphore _syncHandle = new(1, 1);

        private bool _hasShownPermissionInstructions = false;
        private IntPtr _lastDialogHandle;

        private readonly Timer _timer;

        public OutlookPermissionPromptWatchdog(IProcessUtility processUtility, IAlertService alertService, IThreading threading)
        {
            _processUtility = processUtility;
            _alertService = alertService;
            _threading = threading;

            _timer = new Timer
            {
                Interval = 500,
            };
            _timer.Elapsed += OnTimerElapsed;
        }

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();

        private void ShowPermissionInstructions()
        {
            _alertService.ShowInformation(Strings.OUTLOOK_PERMISSION_REQUEST, Strings.APPLICATION_NAME);
        }
    }
}
