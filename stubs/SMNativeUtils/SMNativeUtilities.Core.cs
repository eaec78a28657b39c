// Stand-in for the SMNativeUtilities calls of the native SMNativeUtils helper library that the
// system profiler and the user settings make: the localized names of the built-in groups are
// this machine's groups (/etc/group) that hold those roles, locale ids convert through .NET's
// cultures, and the high-contrast setting is in-memory state a caller sets.
using System.Globalization;

namespace SMNativeUtils;

public static partial class SMNativeUtilities
{
    /// <summary>
    /// The group id on this machine of each built-in Windows group: the superuser group holds the
    /// administrators and group 100 the users.
    /// </summary>
    public static Dictionary<string, int> BuiltinGroupIds { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Administrators"] = 0,
        ["Users"] = 100,
    };

    public static string GroupDatabasePath { get; set; } = "/etc/group";

    /// <summary>The system's high-contrast setting.</summary>
    public static bool HighContrast { get; set; }

    /// <summary>
    /// The name this machine gives the built-in group, or the name itself when it has none.
    /// </summary>
    public static string LocalizedNameForGroup(string groupName)
    {
        if (!BuiltinGroupIds.TryGetValue(groupName, out var id)) return groupName;

        return File.ReadLines(GroupDatabasePath).Select(line => line.Split(':'))
            .FirstOrDefault(group => group.Length > 2 && group[2] == id.ToString(CultureInfo.InvariantCulture))?[0] ?? groupName;
    }

    /// <summary>The BCP 47 tag of a Windows locale id, such as "en-US" for 0x409; null when unknown.</summary>
    public static string? ConvertWindowsLocaleToBCP47(int lcid)
    {
        try
        {
            return new CultureInfo(lcid).Name;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    public static bool IsHighContrastEnabled()
    {
        return HighContrast;
    }
}
