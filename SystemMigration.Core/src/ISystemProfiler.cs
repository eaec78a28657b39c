/*
 * Runs system profiling: Initialize starts it, ProfilingComplete publishes the result, and
 * CancelProfiling stops it.
 */
using SystemMigration.Services;

namespace SystemMigration.Core
{
    public interface ISystemProfiler
    {
        RecordObservable<ProfilingCompleteEvent> ProfilingComplete { get; }

        void Initialize();

        void CancelProfiling();

        SystemProfile GetCurrentProfile();

        /// <summary>
        /// Unlike GetCurrentProfile, this is meant to yield a profile only once profiling has
        /// completed.
        /// </summary>
        SystemProfile TryGetCompletedProfile();

        bool HasCurrentProfile { get; }

        string GetComponentName(int componentId);

        void Dispose();
    }
}
