/*
 * Creates the Outlook wrapper on a background worker thread and waits at most five seconds for it.
 * It returns a NullOutlookApplication when Outlook is not registered, can't be created, has a
 * major version below the minimum, fails in any other way or takes too long. Each of these
 * outcomes except a missing registration is logged and sent to analytics.
 */
using System.Runtime.InteropServices;
using SystemMigration.Analytics;
using SystemMigration.Services;
using DrasaZa;

namespace SystemMigration.Data.Providers.Outlook
{
    public static class OutlookApplicationFactory
    {
        public static IOutlookApplication GetApplication(IAlertService alertService, IThreading threading, IAnalyticsClient analyticsClient)
        {
            IOutlookApplication? outlookApplication = null;

            var thread = new Thread(() =>
            {
                try
                {
                    // On Windows a failed ProgID lookup skips creation entirely; on other
                    // platforms creation is always attempted.
                    if ((!OperatingSystem.IsWindows() || Type.GetTypeFromProgID("Outlook.Application") != null)
                        && TryGetApplication(alertService, threading, analyticsClient, out var application))
                    {
                        var version = application.ApplicationVersion;
                        analyticsClient.SendEvent(Event.ForOutlookVersion(version));
                        // The major version is the text before the first dot: "16.0.0.1234" gives
                        // 16, which is accepted, and "12.0.0.6423" gives 12, which is rejected as
                        // below 14; a null or non-numeric version throws and lands in the catch
                        // below.
                        var major = int.Parse(version!.Split('.').First());
                        if (major < MinimumSupportedVersion)
                        {
                            analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, "Unsupported Outlook version: " + version));
                            Logging.Log("Unsupported Outlook version: " + version);
                            return;
                        }
                        Logging.Log("Outlook version is " + version);
                        outlookApplication = application;
                    }
                }
                catch (Exception e)
                {
                    analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, e));
                    Logging.Log($"Failed to initialize Outlook: {e}");
                }
            })
            {
                IsBackground = true
            };

            thread.Start();

            // On timeout the worker keeps running as a background thread, and an application it
            // assigns afterwards is not returned by this call.
            if (!thread.Join(InitializationTimeout))
            {
                analyticsClient.SendEvent(Event.ForError(ErrorSeverity.Warning, "Outlook initialization timed out"));
                Logging.Log("Outlook initialization timed out");
            }

            return outlookApplication ?? new NullOutlookApplication();
        }

        private static bool TryGetApplication(IAlertService alertService, IThreading threading, IAnalyticsClient analyticsClient, out OutlookApplication outlookApplication)
        {
            const int RPC_E_SERVERCALL_RETRYLATER = -2147417846;

            // Retries only the retry-later COM error, for up to five attempts with a yield between
            // them; any other exception stops at once and reports failure.
            var tries = 0;
            while (tries < 5)
            {
                try
                {
                    outlookApplication = new OutlookApplication(new ProcessUtility(), alertService, threading, analyticsClient);
                    return true;
                }
                catch (COMException e) when (e.ErrorCode == RPC_E_SERVERCALL_RETRYLATER)
                {
                    tries++;
                    Thread.Yield();
                }
                catch (Exception)
                {
                    break;
                }
            }

            outlookApplication = null;
            return false;
        }

        private static readonly TimeSpan InitializationTimeout = TimeSpan.FromSeconds(5);
        private const int MinimumSupportedVersion = 14;
    }
}
