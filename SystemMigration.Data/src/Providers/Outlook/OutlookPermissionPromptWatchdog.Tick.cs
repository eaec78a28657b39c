using System.Timers;

namespace SystemMigration.Data.Providers.Outlook
{
    internal partial class OutlookPermissionPromptWatchdog
    {
        /// <summary>
        /// Outlook started for automation shows no window of its own, so a window of the Outlook
        /// process appearing is its security prompt. The instructions are shown for the first one.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // A tick arriving while another still runs is skipped.
            if (!_syncHandle.WaitOne(0)) return;
            try
            {
                var dialogHandle = _processUtility.TryGetMainWindowForProcess("OUTLOOK");
                if (dialogHandle == IntPtr.Zero || dialogHandle == _lastDialogHandle) return;

                _lastDialogHandle = dialogHandle;
                if (_hasShownPermissionInstructions) return;

                _hasShownPermissionInstructions = true;
                _threading.InvokeOnMainThread(ShowPermissionInstructions);
            }
            finally
            {
                _syncHandle.Release();
            }
        }
    }
}
