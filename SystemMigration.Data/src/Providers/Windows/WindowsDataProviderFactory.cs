/*
 * Chooses the provider by OS major version: 10 or higher gets the Windows provider wired to the
 * given progress service, and anything lower gets the empty provider.
 */
using System;
using SystemMigration.Services;

namespace SystemMigration.Data.Providers.Windows
{
    public static class WindowsDataProviderFactory
    {
        public static IWindowsDataProvider GetProvider(IProfilingProgressService progressService)
        {
            if (Environment.OSVersion.Version.Major >= 10)
            {
                return new WindowsDataProvider(progressService);
            }

            return new NullWindowsDataProvider();
        }

    }
}
