/*
 * Declares a progress tracker with start, stop, current-component and increment calls, reporting
 * through ProgressChanged.
 */
using System;

namespace SystemMigration.Services;

public interface IProfilingProgressService
{
    void Start();
    void Stop();
    void SetCurrentComponent(string componentName);
    void IncrementProgress();
    event EventHandler<ProfilerProgressEventArgs> ProgressChanged;
}
