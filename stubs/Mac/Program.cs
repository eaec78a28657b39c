// Stand-in for the Mac: runs it against the migration server as the program starts it (the
// profiler, Bonjour and AutoLoaderServer, with the Mac's certificate trusted as pairing leaves it),
// then finds the service, connects, asks for each action and prints the replies and what the archives
// held. Usage: Mac [folder to copy]
using System.Collections;
using System.Security.Cryptography;
using Mac;
using SystemMigration.Analytics;
using SystemMigration.Core;
using SystemMigration.Core.AutoLoader;
using SystemMigration.Core.AutoLoader.Security;
using SystemMigration.Services;
using SystemMigration.Services.Messaging;
using SystemMigration.Services.Messaging.Messages;
using Analytics = SystemMigration.Core.Analytics;

string folder = Path.GetFullPath(args.Length > 0 ? args[0] : Environment.CurrentDirectory);
var hub = new MessageHub();
hub.Subscribe<FatalErrorMessage>((_, m) => Console.WriteLine($"server: fatal error: {m.UserMessage} ({m.LogMessage})"));
Analytics.Client = new LoggingAnalyticsClient();
var host = new ConsoleHost();
((ISystemProfiler)new SystemProfiler(new FileSystem(), host, new ProfilingProgressService(), host, Analytics.Client)).Initialize();

var server = new AutoLoaderServer(hub);
server.BenchmarkingFinished += _ => Console.WriteLine("server: benchmarking finished");
server.ConnectionEstablishedEvent += _ => Console.WriteLine("server: connection established");
server.StatusUpdateEvent += (_, u) => Console.WriteLine($"server: status {u.State}, model {u.TargetHardwareModel}, {u.PercentComplete:P0}, {u.StatusKey}, {u.MinutesRemaining} min left");
server.StartBonjour();
var macCertificate = SecurityUtil.CreateSelfSignedCertificate("CN=Mac stand-in");
server.SetTrustedCertificate(macCertificate);
server.Start();

var (service, txt) = MacPeer.Browse().Single();
Console.WriteLine($"found {service.Name}.{service.RegType}.{service.Domain} port {service.Port}, TXT {Show(txt)}");
using var mac = new MacPeer(macCertificate, SecurityUtil.GetSessionCertificate());
mac.Connect(service.Port);
mac.SendPassword("15.0");
mac.StartPinging();
Console.WriteLine($"benchmark: 4 MB echoed: {mac.RunBenchmark(RandomNumberGenerator.GetBytes(4 << 20)).Length} bytes");
mac.OpenPayload();

Console.WriteLine($"wireless info (28): {Show(mac.Ask(28))}");
var profile = (Dictionary<string, object>)mac.Ask(100, new Dictionary<string, object> { ["schemaVersion"] = 1 }).Data!;
var components = ((object[])profile["users"]).Cast<Dictionary<string, object>>()
    .SelectMany(u => ((object[])u["components"]).Cast<Dictionary<string, object>>()).ToList();
Console.WriteLine($"system profile (100): {profile.Count} keys, components {Show(components.Select(c => $"{c["id"]} {c["type"]}/{c["name"]}"))}");
var component = components.FirstOrDefault(c => !c.ContainsKey("isContainer") && (long)c["size"] > 0) ?? components.First();
Console.WriteLine($"sizing (102) of {component["name"]}: {Show(mac.Ask(102, new Dictionary<string, object> { ["id"] = component["id"] }))}");
Copy($"copy component (101) {component["name"]}", 101, new Dictionary<string, object> { ["id"] = component["id"] });
Copy($"copy path (106) {folder}", 106, new Dictionary<string, object> { ["path"] = folder });
Console.WriteLine($"path info (105): {Show(mac.Ask(105, new Dictionary<string, object> { ["paths"] = new[] { folder, "%HOME%", "/no/such/path" } }))}");
Console.WriteLine($"log (104): {Show(MacPeer.ReadArchive(mac.Request(104, null)).Select(e => $"{e.Path} {e.Data!.Length} bytes"))}");
Console.WriteLine($"sizing cancel (102): {Show(mac.Ask(102, new Dictionary<string, object> { ["cancel"] = true }))}");
Console.WriteLine($"delegate (103): {Show(mac.SendStatus(new() { ["state"] = (long)MigrationState.NotStarted, ["hardwareModel"] = "Mac15,3" }))}");
Console.WriteLine($"delegate (103): {Show(mac.SendStatus(new() { ["state"] = (long)MigrationState.Migrating, ["percentComplete"] = 0.5, ["statusKey"] = "APPLICATION_NAME", ["minutesRemaining"] = 3.0 }))}");
Console.WriteLine($"unknown action (999): {Show(mac.Ask(999))}");
Thread.Sleep(500);
Console.WriteLine($"server: migrating {server.IsMigrating}, service published {MacPeer.Browse().Count > 0}");

void Copy(string title, long action, Dictionary<string, object> payload)
{
    MacStream request = mac.Request(action, payload);
    ActionResult accepted = MacPeer.ReadResult(request);
    List<ArchiveEntry> entries = accepted.Code == MacPeer.Accepted ? MacPeer.ReadArchive(mac.PairedStream(request)) : new();
    Console.WriteLine($"{title}: {Show(accepted)} then {Show(MacPeer.ReadResult(request))}, archive of {entries.Count} entries, {entries.Sum(e => e.Data?.Length ?? 0)} bytes");
    foreach (ArchiveEntry entry in entries.Take(5))
        Console.WriteLine($"    {entry.Path} {entry.Meta["mode"]} {entry.Meta.GetValueOrDefault("owner")} {entry.Data?.Length} bytes");
}

static string Show(object? value) => value switch
{
    null => "null",
    string s => string.Concat(s.Select(c => char.IsControl(c) ? $"\\x{(int)c:x2}" : c.ToString())),
    byte[] bytes => $"<{bytes.Length} bytes>",
    ActionResult r => $"R({r.Code}{(r.Data == null ? "" : ", " + Show(r.Data))})",
    IDictionary d => "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => $"{k}: {Show(d[k])}")) + "}",
    IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Show)) + "]",
    DateTime t => t.ToString("u"),
    _ => value.ToString()!,
};

/// <summary>Plays the wizard's alert and threading services for the profiler: no window here.</summary>
public class ConsoleHost : IAlertService, IThreading
{
    public void ShowInformation(string text, string caption) => Console.WriteLine($"{caption}: {text}");
    public void ShowError(string text, string caption) => Console.WriteLine($"{caption}: {text}");
    public bool ShowQuestion(string text, string caption) => true;
    public bool ShowWarning(string text, string caption) => true;
    public void InvokeOnMainThread(System.Action action) => action();
    public Task InvokeOnMainThreadAsync(System.Action action) { action(); return Task.CompletedTask; }
    public void InvokeOnBackgroundThread(System.Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    public void Sleep(TimeSpan timeout) => Thread.Sleep(timeout);
}
