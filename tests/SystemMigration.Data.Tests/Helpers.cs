using System.Drawing;
using DrasaZa;
using SystemMigration.Analytics;
using SystemMigration.Data.Serialization;
using SystemMigration.Services;

namespace SystemMigration.Data.Tests;

/// <summary>Records what the code sends and shows, runs main-thread work at once.</summary>
internal class Recorder : IAnalyticsClient, IAlertService, IThreading
{
    public readonly List<IReadOnlyDictionary<string, object>> Events = new();
    public readonly List<string> Alerts = new();

    public IEnumerable<string> Errors => Events.Where(e => e.ContainsKey("error_description")).Select(e => e["error_severity"] + ": " + e["error_description"]);

    public void SendEvent(Event @event) { lock (Events) Events.Add(@event.GetFields()); }
    public void SendEvents(IEnumerable<Event> events) { foreach (var e in events) SendEvent(e); }
    public void SetOptStatus(OptStatus optStatus) { }
    public OptStatus GetOptStatus() => default;
    public void TriggerCollection() { }
    public void ShowInformation(string text, string caption) { lock (Alerts) Alerts.Add(text); }
    public void ShowError(string text, string caption) => ShowInformation(text, caption);
    public bool ShowQuestion(string text, string caption) => true;
    public bool ShowWarning(string text, string caption) => true;
    public void InvokeOnMainThread(Action action) => action();
    public void InvokeOnMainThreadAsync(Action action) => action();
    public void InvokeOnBackgroundThread(Action action) => action();
    public void Sleep(TimeSpan timeout) { }
}

internal static class Plist
{
    /// <summary>The model as the components ship it: a plist of its dictionary, read back.</summary>
    public static Dictionary<string, object> RoundTrip(object model)
        => (Dictionary<string, object>)PListDeserialization.DeserializeXML(PListSerialization.SerializeToString(DictionaryConverter.FromObject(model), false));

    public static object At(this object node, params object[] path)
        => path.Aggregate(node, (n, key) => key is int i ? ((object[])n)[i] : ((Dictionary<string, object>)n)[(string)key]);
}
