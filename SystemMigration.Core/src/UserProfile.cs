using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using DrasaZa;
using Microsoft.Win32;
using SystemMigration.Core.Components;

namespace SystemMigration.Core;

/// <summary>
/// A local account found in a group, with the components populated for it.
/// </summary>
public class UserProfile
{
    public string SID { get; private init; }

    /// <summary>
    /// The full name, or the account name when the account has none.
    /// </summary>
    public string Name { get; private init; }

    /// <summary>
    /// The account name, which names the user in archive URLs.
    /// </summary>
    public string Shortname { get; private init; }

    public string? HomeDirectory { get; private init; }

    public bool IsAdmin { get; private init; }

    public bool CanTransfer { get; set; }

    public List<IComponent> Components { get; } = new();

    /// <summary>
    /// Makes a profile from a WMI account object (a Win32_GroupUser member); null for a member that
    /// is no user account, such as a group, which has no FullName.
    /// </summary>
    public static UserProfile? ProfileWithObject(ManagementObject account, bool isAdmin)
    {
        string shortname, fullName, sid;
        try
        {
            shortname = (string)account["Name"];
            fullName = (string)account["FullName"];
            sid = (string)account["SID"];
        }
        catch (ManagementException e)
        {
            Logging.Log($"Skipping group member that is not a user account: {e.Message}");
            return null;
        }

        return new UserProfile
        {
            SID = sid,
            Name = string.IsNullOrEmpty(fullName) ? shortname : fullName,
            Shortname = shortname,
            HomeDirectory = HomeDirectoryForSid(sid),
            IsAdmin = isAdmin,
        };
    }

    /// <summary>
    /// True when the Winlogon user list names this account with 1, which shows it on the logon
    /// screen even where it would be hidden.
    /// </summary>
    public bool IsForcedVisible()
    {
        var userList = Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList");
        return userList?.GetValue(Shortname) is int visible && visible == 1;
    }

    /// <summary>
    /// The profile folder Windows keeps for the account (Win32_UserProfile.LocalPath); null when the
    /// account never logged on.
    /// </summary>
    private static string? HomeDirectoryForSid(string sid)
    {
        var searcher = new ManagementObjectSearcher(new SelectQuery("Win32_UserProfile", $"SID = '{sid}'"));
        return searcher.Get().Select(profile => (string)profile["LocalPath"]).FirstOrDefault();
    }
}
