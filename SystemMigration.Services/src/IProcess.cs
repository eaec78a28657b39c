/*
 * Describes a process by its id, name, handle and main window handle.
 */
using System;

namespace SystemMigration.Services
{
    public interface IProcess
    {
        int Id { get; }
        string ProcessName { get; }
        IntPtr Handle { get; }
        IntPtr MainWindowHandle { get; }
    }
}
