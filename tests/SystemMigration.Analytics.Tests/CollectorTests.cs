/*
 * These tests run the collector executable and an AnalyticsClient against a local TelemetryServer
 * whose address reaches both through the TELEMETRY_URL variable, then judge the result by the
 * batches the server received and by whether the event database file still exists. xUnit builds a
 * new instance of the class for each test, so each test gets its own server on a fresh port and an
 * empty Batches list. The "telemetry" collection keeps these tests from running in parallel with
 * others in that collection, which matters because they share a process-wide environment variable.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SystemMigration.Analytics;
using Telemetry;

namespace SystemMigration.Analytics.Tests;

// The collector and the analytics client run against the telemetry stand-in through TELEMETRY_URL.
[Collection("telemetry")]
public class CollectorTests : IDisposable
{
    /// <summary>
    /// Each test gets its own server, so Batches holds only what that test caused to be sent.
    /// </summary>
    private readonly TelemetryServer _server = new(FreePort());

    /// <summary>
    /// Set before each test, so that both the client and the child collector process, which
    /// inherits this environment, post to this test's server.
    /// </summary>
    public CollectorTests() => Environment.SetEnvironmentVariable("TELEMETRY_URL", _server.Url);

    public void Dispose() => _server.Dispose();

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port, and the listener is stopped so that the
        // server can bind to that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void RunCollector(params string[] args)
    {
        // The collector executable is looked for next to the test assembly; the test fails if it
        // is still running after 60 seconds.
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SystemMigration.Analytics.Collector"));
        foreach (string arg in args) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)!;
        Assert.True(process.WaitForExit(60_000));
    }

    /// <summary>
    /// Each batch the server received is a JSON object whose "events" array holds the sent events.
    /// </summary>
    private static List<JsonElement> Events(string batch) =>
        JsonDocument.Parse(batch).RootElement.GetProperty("events").EnumerateArray().ToList();

    [Fact]
    public void CollectorSendsStoredEventsInBatchesOfHundredThenDeletesTheDatabase()
    {
        var repository = new EventRepository();
        // 250 events should leave the collector as batches of 100, 100 and 50, in the order they
        // were stored.
        for (int i = 0; i < 250; i++) repository.AddEvent(Event.ForPaneSeen($"pane{i}"));
        // The path is read before Dispose so that the collector can open the file once the
        // repository has let go of it.
        string path = repository.FileName!;
        repository.Dispose();

        RunCollector(path);

        var batches = _server.Batches.Select(Events).ToList();
        Assert.Equal(new[] { 100, 100, 50 }, batches.Select(b => b.Count));
        JsonElement first = batches[0][0];
        Assert.Equal("pane0", first.GetProperty("paneSeen").GetString());
        Assert.False(string.IsNullOrEmpty(first.GetProperty("sessionId").GetString()));
        Assert.True(first.TryGetProperty("staticId", out _));
        // Once everything is sent, the collector deletes the database.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void CollectorSendsNothingForAMissingFileOrWrongArguments()
    {
        // A missing file, no arguments and two arguments each make the collector exit without
        // sending anything.
        RunCollector(Path.Combine(Path.GetTempPath(), $"missing-{Guid.NewGuid()}.db"));
        RunCollector();
        RunCollector("a.db", "b.db");

        Assert.Empty(_server.Batches);
    }

    [Fact]
    public void OptingInLaunchesTheCollectorAtTriggerCollection()
    {
        var repository = new EventRepository();
        string path = repository.FileName!;
        var client = new AnalyticsClient(repository);
        client.SendEvents(new[] { Event.ForSessionStarted(), Event.ForPaneSeen("welcome") });
        client.SetOptStatus(OptStatus.OptIn);

        client.TriggerCollection();
        // This event arrives after collection was triggered, so it must not appear in the single
        // batch, which holds only the two earlier events.
        client.SendEvent(Event.ForPaneSeen("late"));

        var deadline = DateTime.UtcNow.AddSeconds(60);
        while ((File.Exists(path) || _server.Batches.Count == 0) && DateTime.UtcNow < deadline) Thread.Sleep(100);
        Assert.Equal(new[] { "sessionStarted", "paneSeen" },
            Events(Assert.Single(_server.Batches)).Select(e => e.GetProperty("eventType").GetString()));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void OptingOutDeletesTheQueueAndDropsLaterEvents()
    {
        var repository = new EventRepository();
        string path = repository.FileName!;
        var client = new AnalyticsClient(repository);
        client.SendEvent(Event.ForSessionStarted());

        // Opting out deletes the queued database at once; the event after it is dropped, and
        // TriggerCollection sends nothing.
        client.SetOptStatus(OptStatus.NotGranted);
        client.SendEvent(Event.ForPaneSeen("done"));
        client.TriggerCollection();

        // Allows half a second for any collector that might have been started to post, so that the
        // empty check is meaningful.
        Thread.Sleep(500);
        Assert.False(File.Exists(path));
        Assert.Empty(_server.Batches);
    }
}
