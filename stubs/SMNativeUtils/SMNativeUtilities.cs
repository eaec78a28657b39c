// Stand-in for SMNativeUtilities of the native SMNativeUtils helper library: the power status is
// read from this machine's power supplies (/sys/class/power_supply), and the Windows Update
// setting is in-memory state a caller sets.
namespace SMNativeUtils;

public static partial class SMNativeUtilities
{
    /// <summary>Folder of the power supplies (one folder each, holding "type" and "status").</summary>
    public static string PowerSupplyPath { get; set; } = "/sys/class/power_supply";

    /// <summary>The Automatic Updates setting: true when Windows Update installs updates by itself.</summary>
    public static bool UpdatesInstallAutomatically { get; set; } = true;

    /// <summary>True when a battery is discharging, that is, the machine runs off its battery.</summary>
    public static bool IsOnBatteryPower()
    {
        if (!Directory.Exists(PowerSupplyPath)) return false;

        return Directory.EnumerateFileSystemEntries(PowerSupplyPath).Any(supply =>
            ReadValue(supply, "type") == "Battery" && ReadValue(supply, "status") == "Discharging");
    }

    public static bool WindowsUpdatesWillInstallAutomatically()
    {
        return UpdatesInstallAutomatically;
    }

    private static string? ReadValue(string supply, string name)
    {
        var path = Path.Combine(supply, name);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }
}
