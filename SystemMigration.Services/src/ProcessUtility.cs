using System.Diagnostics;
using System.Drawing;
using Microsoft.Extensions.DependencyInjection;

namespace SystemMigration.Services;

/// <summary>
/// Running processes through System.Diagnostics.Process; processes are found by name.
/// </summary>
[Service(ServiceLifetime.Transient)]
public class ProcessUtility : IProcessUtility
{
    public IEnumerable<IProcess> GetProcesses()
    {
        return Process.GetProcesses().Select(m => new SystemProcess(m));
    }

    /// <summary>
    /// The icon of the process's executable.
    /// </summary>
    public Bitmap GetProcessIcon(IProcess process)
    {
        using var icon = Icon.ExtractAssociatedIcon(Process.GetProcessById(process.Id).MainModule.FileName);
        return icon.ToBitmap();
    }

    /// <summary>
    /// The first main window among the processes of that name, or IntPtr.Zero when none has one.
    /// </summary>
    public IntPtr TryGetMainWindowForProcess(string processName)
    {
        return Process.GetProcessesByName(processName).Select(m => m.MainWindowHandle).FirstOrDefault(m => m != IntPtr.Zero);
    }

    /// <summary>
    /// Ends every process of that name.
    /// </summary>
    public void KillProcess(string processName)
    {
        foreach (var process in Process.GetProcessesByName(processName))
        {
            process.Kill();
        }
    }

    private class SystemProcess : IProcess
    {
        private readonly Process _process;

        public SystemProcess(Process process)
        {
            _process = process;
        }

        public int Id => _process.Id;
        public string ProcessName => _process.ProcessName;
        public IntPtr Handle => _process.Handle;
        public IntPtr MainWindowHandle => _process.MainWindowHandle;
    }
}
