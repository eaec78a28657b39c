using System;
using System.Threading.Tasks;

namespace SystemMigration.Services
{
    public interface IThreading
    {
        void InvokeOnMainThread(Action action);
        /// <summary>
        /// Posts the action to the main thread; the task completes when it has run there.
        /// </summary>
        Task InvokeOnMainThreadAsync(Action action);
        void InvokeOnBackgroundThread(Action action);
        void Sleep(TimeSpan timeout);
    }
}
