/*
 * Declares running-state and Bitmap icon lookups for a given IProcess.
 */
using System.Drawing;

namespace SystemMigration.Services
{
    public interface IAppxUtility
    {
        bool IsAppRunning(IProcess process);
        Bitmap GetAppIcon(IProcess process);
    }
}
