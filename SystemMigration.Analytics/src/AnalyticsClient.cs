using System.Collections.Concurrent;
using System.Diagnostics;
using DrasaZa;
using Thread = System.Threading.Thread;

namespace SystemMigration.Analytics {
    /// <summary>
    /// Buffers events on a queue and writes them to the repository on one background thread, so
    /// callers never block on the database.
    /// </summary>
    public class AnalyticsClient : IAnalyticsClient {
        private OptStatus _optStatus;
        private readonly BlockingCollection<Event> _eventQueue = new(new ConcurrentQueue<Event>());
        private readonly IEventRepository _eventRepository;
        // Keeps the consumer's write and the opt-out's Destroy apart: closing the database under a
        // running write crashes the process.
        private readonly object _repositoryLock = new();

        public AnalyticsClient(IEventRepository eventRepository) {
            _eventRepository = eventRepository;
            _optStatus = OptStatus.Unknown;
            Event.StartTimer();

            // The consumer thread stays alive until the queue is completed by opting out or by
            // TriggerCollection.
            new Thread(ConsumeEvents).Start();
        }

        public void SetOptStatus(OptStatus optStatus) {
            // Lock to ensure there is no race condition where we check the opt status after setting to opted out,
            // and we start collection.
            lock (this) {
                _optStatus = optStatus;
                if (_optStatus == OptStatus.OptedOut) {
                    // Completing the queue stops the consumer, which then sees OptedOut and skips
                    // launching the collector.
                    _eventQueue.CompleteAdding();
                    lock (_repositoryLock) _eventRepository.Destroy();
                }
            }
        }

        public OptStatus GetOptStatus() {
            lock (this) {
                return _optStatus;
            }
        }

        public void SendEvent(Event @event) {
            // Once opted out or collection is triggered the queue is completed, and Add would
            // throw, so this check, under the lock that completes the queue, keeps callers from failing.
            lock (this) {
                if (GetOptStatus() == OptStatus.OptedOut || _eventQueue.IsAddingCompleted)
                    return;

                _eventQueue.Add(@event);
            }
        }

        public void SendEvents(IEnumerable<Event> events) {
            lock (this) {
                if (GetOptStatus() == OptStatus.OptedOut || _eventQueue.IsAddingCompleted)
                    return;

                foreach (Event @event in events) {
                    _eventQueue.Add(@event);
                }
            }
        }

        /// <summary>
        /// Ends intake; the consumer drains the remaining events and then launches the collector
        /// only if opted in.
        /// </summary>
        public void TriggerCollection() {
            lock (this) _eventQueue.CompleteAdding();
        }

        private void ConsumeEvents() {
            // Take throws InvalidOperationException when the queue completes while waiting, so the
            // loop also exits through the catch below.
            while (!_eventQueue.IsCompleted) {
                try {
                    Event @event = _eventQueue.Take();
                    lock (_repositoryLock) _eventRepository.AddEvent(@event);
                }
                catch (InvalidOperationException) {
                    // Queue was completed while we were waiting to take an event
                    break;
                }
                catch (Exception exception) {
                    // A failed write drops only that event; the loop keeps consuming.
                    Logging.Log($"Failed to add analytics event to repository: {exception}");
                }
            }

            // Status is read after draining, so a late opt-out still prevents collection.
            if (GetOptStatus() == OptStatus.OptedIn) {
                LaunchCollector();
            }
            else {
                Logging.Log("Not collecting analytics; user did not opt in");
            }
        }

        private void LaunchCollector() {
            // Analytics is meant to be non-blocking and non-intrusive. Do not let analytics failures affect what the
            // user sees.
            try {
                // The collector is given only the database path and runs as a separate process, so
                // it can outlive this one.
                ProcessStartInfo startInfo = new() {
                    FileName = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "SystemMigration.Analytics.Collector.exe" : "SystemMigration.Analytics.Collector"),
                    ArgumentList = { _eventRepository.FileName },
                    CreateNoWindow = true,
                    ErrorDialog = false // This isn't supposed to have any effect according to the docs, but just in case
                };
                Process.Start(startInfo);
                Logging.Log("Launched analytics collector");
            }
            catch (Exception exception) {
                Logging.Log($"Failed to launch analytics collector: {exception}");
                // If the collector cannot start, nothing will ever read the file, so it is deleted
                // rather than left in the temp folder.
                _eventRepository.Destroy();
            }
        }
    }
}
