// Stand-in for the sleep calls of the native SMNativeUtils helper library: on Windows they keep the
// machine awake while the migration server runs; here the request is in-memory state a caller can read.
namespace SMNativeUtils;

public static partial class SMNativeUtilities
{
    /// <summary>The reason given for keeping the machine awake, or null while it may sleep.</summary>
    public static string? SleepDisabledReason { get; private set; }

    public static void DisableSleep(string reason)
    {
        SleepDisabledReason = reason;
    }

    public static void EnableSleep()
    {
        SleepDisabledReason = null;
    }
}
