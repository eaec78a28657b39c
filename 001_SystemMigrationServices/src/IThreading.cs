using System;

namespace SystemMigration.Services
{
    public interface IThreading
    {
        void InvokeOnMainThread(Action action);
        /// <summary>
        /// It returns void, so callers cannot await or observe when the action finishes.
        /// </summary>
        void InvokeOnMainThreadAsync(Action action);
        void InvokeOnBackgroundThread(Action action);
        void Sleep(TimeSpan timeout);
    }
}
