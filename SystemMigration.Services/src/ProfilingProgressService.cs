/*
 * Keeps the progress counters under one lock and raises ProgressChanged with a copy of them after
 * each change. Start resets every counter and turns reporting on. Before Start and after Stop,
 * SetCurrentComponent and IncrementProgress change nothing and raise nothing.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SystemMigration.Services;

/// <summary>
/// Counts the items the profiler gathers and reports each change, with the component being
/// gathered, while profiling runs (between Start and Stop).
/// </summary>
[Service(ServiceLifetime.Singleton)]
public class ProfilingProgressService : IProfilingProgressService
{
    private readonly object _lock = new();
    private bool _running;
    private string _currentComponentName;
    private int _completedItems;
    private int _totalItems;

    public event EventHandler<ProfilerProgressEventArgs> ProgressChanged;

    public void Start()
    {
        lock (_lock)
        {
            // Calling Start again resets the counters for a new run.
            _running = true;
            _currentComponentName = null;
            _completedItems = 0;
            _totalItems = 0;
        }
    }

    public void Stop()
    {
        lock (_lock) _running = false;
    }

    public void SetCurrentComponent(string componentName)
    {
        Report(() =>
        {
            _currentComponentName = componentName;
            // Changing component restarts CompletedItems but keeps TotalItems: 3 items in one
            // component and then 2 in the next report 2 completed of 5 total.
            _completedItems = 0;
        });
    }

    public void IncrementProgress()
    {
        Report(() =>
        {
            _completedItems++;
            _totalItems++;
        });
    }

    /// <summary>
    /// Applies the change and copies the counters inside the lock, then raises the event outside
    /// it, so each handler sees a consistent snapshot and runs without the lock held.
    /// </summary>
    private void Report(Action change)
    {
        ProfilerProgressEventArgs args;
        lock (_lock)
        {
            if (!_running) return;
            change();
            args = new ProfilerProgressEventArgs
            {
                CurrentComponentName = _currentComponentName,
                CompletedItems = _completedItems,
                TotalItems = _totalItems,
            };
        }

        ProgressChanged?.Invoke(this, args);
    }
}
