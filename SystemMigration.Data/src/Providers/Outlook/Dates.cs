using System;

namespace SystemMigration.Data.Providers.Outlook;

internal static class Dates
{
    /// <summary>
    ///  Date used by Outlook to represent a "None" or "Not Set" date.
    /// </summary>
    public static readonly DateTime NotSet = new DateTime(4501, 1, 1);
}
