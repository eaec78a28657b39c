/*
 * Lists processes and fetches their icons, and finds main windows or kills processes by process
 * name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SystemMigration.Services;

public interface IProcessUtility
{
    IEnumerable<IProcess> GetProcesses();
    Bitmap GetProcessIcon(IProcess process);
    IntPtr TryGetMainWindowForProcess(string processName);
    void KillProcess(string processName);
}
