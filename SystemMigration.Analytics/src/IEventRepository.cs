/*
 * Disposable store of events, identified by a file name, which can be enumerated or destroyed.
 */
namespace SystemMigration.Analytics;

using System;
using System.Collections.Generic;

public interface IEventRepository : IDisposable
{
    string FileName { get; }
    
    void AddEvent(Event @event);
    IEnumerable<Event> EnumerateEvents();
    void Destroy();
}
