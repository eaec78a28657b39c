/*
 * Releases a COM object, discarding any exception the release throws, such as for a non-COM
 * object.
 */
using System.Runtime.InteropServices;

namespace SystemMigration.Data.Providers.Outlook
{
    internal static class Util
    {
        public static void ReleaseComObject(object? obj)
        {
            try
            {
                Marshal.ReleaseComObject(obj);
            }
            catch
            {
            }
        }
    }
}
