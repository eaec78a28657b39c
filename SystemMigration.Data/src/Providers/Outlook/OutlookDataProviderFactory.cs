/*
 * Picks the Outlook provider to use. If the Outlook.Application ProgID resolves to a type, it
 * builds a real provider and reads its application version. That provider is returned only when
 * the major version is 14 or higher. When the ProgID is missing or the version is lower, the empty
 * provider is returned instead.
 */
using System;
using System.Linq;
using DrasaZa;
using SystemMigration.Services;

namespace SystemMigration.Data.Providers.Outlook
{
    public static class OutlookDataProviderFactory
    {
        public static IOutlookDataProvider GetProvider(IProfilingProgressService progressService, Action permissionPromptShownCallback)
        {
            var outlookType = Type.GetTypeFromProgID("Outlook.Application");
            if (outlookType != null)
            {
                var provider = new OutlookDataProvider(new ProcessUtility(), progressService, permissionPromptShownCallback);
                var version = provider.ApplicationVersion;
                // Only the text before the first dot is parsed: "16.0.1234" gives 16 and is
                // accepted, while "12.0" gives 12 and is rejected; a non-numeric first part makes
                // int.Parse throw.
                if (int.Parse(version.Split('.').First()) < 14)
                {
                    Logging.Log($"Unsupported Outlook version: {version}");
                }
                else
                {
                    Logging.Log($"Outlook version is {version}");
                    return provider;
                }
            }

            return new NullOutlookDataProvider();
        }
    }
}
