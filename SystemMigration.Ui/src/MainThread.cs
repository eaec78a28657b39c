using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SystemMigration.Services;

namespace SystemMigration.Ui
{
    /// <summary>
    /// The window's main thread: the thread that runs the loop (until then, the one that created
    /// this) carries out the actions posted to it, one at a time and in order, until Exit.
    /// </summary>
    [Service(ServiceLifetime.Singleton)]
    public class MainThread : IThreading
    {
        private readonly BlockingCollection<Action> _actions = new();
        private readonly ILogger<MainThread> _logger;
        private Thread _thread = Thread.CurrentThread;

        public MainThread(ILogger<MainThread> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Runs the posted actions on the calling thread until Exit; an action that throws is logged
        /// and the loop goes on.
        /// </summary>
        public void Run()
        {
            _thread = Thread.CurrentThread;
            foreach (Action action in _actions.GetConsumingEnumerable())
            {
                action();
            }
        }

        /// <summary>
        /// Ends the loop once the actions already posted have run.
        /// </summary>
        public void Exit() => _actions.CompleteAdding();

        /// <summary>
        /// Runs the action at once on the main thread; from another thread it waits until the main
        /// thread has run it.
        /// </summary>
        public void InvokeOnMainThread(Action action)
        {
            if (Thread.CurrentThread == _thread)
            {
                action();
            }
            else
            {
                InvokeOnMainThreadAsync(action).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Always posts, even from the main thread, so the action runs after the caller returns.
        /// After Exit nothing runs any more, and the action is dropped.
        /// </summary>
        public Task InvokeOnMainThreadAsync(Action action)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                _actions.Add(() =>
                {
                    try
                    {
                        action();
                        done.SetResult();
                    }
                    catch (Exception e)
                    {
                        _logger.LogError($"Main thread action failed: {e}");
                        done.SetException(e);
                    }
                });
            }
            catch (InvalidOperationException)
            {
                return Task.CompletedTask;
            }

            return done.Task;
        }

        public void InvokeOnBackgroundThread(Action action) => Task.Run(action);

        public void Sleep(TimeSpan timeout) => Thread.Sleep(timeout);
    }
}
