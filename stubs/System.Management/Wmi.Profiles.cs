// Stand-in for the WMI class Win32_UserProfile (root\cimv2): one profile per account of
// /etc/passwd, with its home folder as LocalPath; the account running this process has its
// session's home ($HOME), as Windows gives the logged-on user's profile.
namespace System.Management;

internal static partial class Wmi
{
    static Wmi()
    {
        MachineClasses[@"root\cimv2:Win32_UserProfile"] = UserProfiles;
    }

    private static IEnumerable<Dictionary<string, object?>> UserProfiles()
    {
        return ReadDatabase("/etc/passwd").Select(user => Instance(("SID", $"S-1-22-1-{user[2]}"),
            ("LocalPath", user[0] == Environment.UserName ? Environment.GetEnvironmentVariable("HOME") ?? user[5] : user[5])));
    }
}
