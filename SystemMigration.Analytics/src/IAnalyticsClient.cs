/*
 * Contract for sending single or batched events, reading and setting opt status, and triggering
 * collection.
 */
namespace SystemMigration.Analytics;

using System.Collections.Generic;

public interface IAnalyticsClient
{
    void SetOptStatus(OptStatus optStatus);
    OptStatus GetOptStatus();
    void SendEvent(Event @event);
    void SendEvents(IEnumerable<Event> events);
    void TriggerCollection();
}
