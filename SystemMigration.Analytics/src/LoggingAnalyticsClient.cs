/*
 * Implements IAnalyticsClient by logging each event's own fields as indented JSON instead of
 * queueing or storing them. The opt status is kept and returned but never checked before logging,
 * and TriggerCollection does nothing.
 */
using System.Text.Json;
using DrasaZa;

namespace SystemMigration.Analytics {
    public class LoggingAnalyticsClient : IAnalyticsClient {
        private OptStatus _optStatus;

        public void SetOptStatus(OptStatus optStatus) {
            _optStatus = optStatus;
        }

        public OptStatus GetOptStatus() {
            return _optStatus;
        }

        public void SendEvent(Event @event) {
            string json = JsonSerializer.Serialize(@event.GetFields(), new JsonSerializerOptions { WriteIndented = true });
            Logging.Log($"Analytics: Sending event\n{json}");
        }

        public void SendEvents(IEnumerable<Event> events) {
            foreach (Event @event in events) {
                SendEvent(@event);
            }
        }

        public void TriggerCollection() {
            // no-op
        }
    }
}
