/*
 * Runs AutoLoaderServer end to end against a MacPeer client. The tests cover Bonjour publication,
 * certificate trust, the password, pings, the benchmark and the payload channel. They then cover
 * the numbered actions: 100 for the profile, 101 and 106 for archive copies by id and by path, 102
 * for sizing, 104 for the log, 105 for path info and 28 for wireless info. ProfiledPc is an xUnit
 * class fixture, built once for all tests in MigrationServerTests. It points HOME at a temp
 * folder, writes files there and runs the system profiler before any server starts. Each test
 * creates a Session, which starts a server and records its events. A migration needs Connect,
 * SendPassword, StartPinging and OpenPayload in that order.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DrasaZa;
using Mac;
using SMNativeUtils;
using SystemMigration.Analytics;
using SystemMigration.Core;
using SystemMigration.Core.AutoLoader;
using SystemMigration.Core.AutoLoader.Security;
using SystemMigration.Services;
using SystemMigration.Services.Messaging;
using SystemMigration.Services.Messaging.Messages;
using SystemMigration.SharedResources;
using CoreAnalytics = SystemMigration.Core.Analytics;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace SystemMigration.Server.Tests;

/// <summary>
/// This PC, profiled as the program does before the server starts: a home folder with documents
/// (one file larger than an archive chunk) and a project folder.
/// </summary>
public class ProfiledPc
{
    public readonly string Home = Directory.CreateTempSubdirectory("home").FullName;
    /// <summary>
    /// The Documents component of the profile; tests use its "id" to ask for sizing and copies, and
    /// its "size" to compare with the server's answer.
    /// </summary>
    public readonly Dict Documents;

    public ProfiledPc()
    {
        // HOME is set for the whole process before profiling. A later test expects
        // "%HOME%/Documents" to resolve to this folder's Documents, 700_005 bytes in size.
        Environment.SetEnvironmentVariable("HOME", Home);
        Directory.CreateDirectory(Path.Combine(Home, "Documents/sub"));
        Directory.CreateDirectory(Path.Combine(Home, "Projects"));
        File.WriteAllText(Path.Combine(Home, "Documents/a.txt"), "hello");
        // 700,000 bytes here plus the 5 bytes of "hello" give the 700_005 expected for the
        // Documents size.
        File.WriteAllBytes(Path.Combine(Home, "Documents/sub/big.bin"), RandomNumberGenerator.GetBytes(700_000));
        File.WriteAllText(Path.Combine(Home, "Projects/p.txt"), "project");

        CoreAnalytics.Client = new LoggingAnalyticsClient();
        ((ISystemProfiler)new SystemProfiler(new FileSystem(), new ConsoleHost(), new ProfilingProgressService(), new ConsoleHost(), CoreAnalytics.Client)).Initialize();
        // Goes from users to components and takes the one typed "Documents". Single throws if no
        // user, or more than one, has such a component.
        Documents = ((object[])SystemProfiler.GetCurrentProfileRepresentation(1)["users"]).Cast<Dict>()
            .SelectMany(u => ((object[])u["components"]).Cast<Dict>()).Single(c => (string)c["type"] == "Documents");
    }
}

/// <summary>
/// The server as the program creates and starts it (Bonjour, the Mac's certificate trusted as pairing
/// leaves it), its events recorded, and the Mac stand-in that connects to it.
/// </summary>
public sealed class Session : IDisposable
{
    /// <summary>
    /// A single certificate shared by every session; the server trusts it, so a peer presenting any
    /// other one is refused.
    /// </summary>
    public static readonly X509Certificate2 MacCertificate = SecurityUtil.CreateSelfSignedCertificate("CN=Mac");

    public readonly AutoLoaderServer Server;
    public readonly List<string> Events = new();
    public readonly List<double> Progress = new();
    public readonly List<MigrationStatusUpdate> Updates = new();
    public readonly List<FatalErrorMessage> Errors = new();
    /// <summary>
    /// Stays null until Connect; Dispose uses a null check because a session may end without
    /// connecting.
    /// </summary>
    public MacPeer Mac = null!;

    public Session()
    {
        var hub = new MessageHub();
        // Fatal errors arrive through the message hub, not as server events, so they are collected
        // separately.
        hub.Subscribe<FatalErrorMessage>((_, message) => Errors.Add(message));
        Server = new AutoLoaderServer(hub);
        // Record and Has take the same lock on Events, so WaitFor's polling never reads the list
        // while a handler adds to it.
        Server.ClientAuthenticatingEvent += _ => Record("authenticating");
        Server.BenchmarkingStarted += _ => Record("benchmarking");
        Server.BenchmarkingProgressChanged += (_, percent) => Progress.Add(percent);
        Server.BenchmarkingFinished += _ => Record("benchmarked");
        Server.ConnectionEstablishedEvent += _ => Record("established");
        Server.ConnectionFailedEvent += _ => Record("failed");
        Server.ConnectionInterruptedEvent += _ => Record("interrupted");
        Server.ConnectionRestoredEvent += _ => Record("restored");
        Server.StatusUpdateEvent += (_, update) => Updates.Add(update);
        // Bonjour first, then the trusted certificate, then Start: the order the program uses.
        Server.StartBonjour();
        Server.SetTrustedCertificate(MacCertificate);
        Server.Start();
    }

    private void Record(string name)
    {
        lock (Events) Events.Add(name);
    }

    /// <summary>
    /// Single makes the check fail if the service is not published or is published more than once.
    /// </summary>
    public static (SMBonjour.DnsSdService Service, Dictionary<string, string> Txt) Published() => MacPeer.Browse().Single();

    public void Connect(X509Certificate2? certificate = null)
    {
        // The certificate defaults to the trusted MacCertificate; a test passes another one to be
        // refused.
        Mac = new MacPeer(certificate ?? MacCertificate, SecurityUtil.GetSessionCertificate());
        Mac.Connect(Published().Service.Port);
    }

    /// <summary>Connects, gives the password, pings and opens the payload channel.</summary>
    public Session Migrate(string awaited = "established")
    {
        // Connect, password, pinging and payload channel, in the order the server requires. It
        // returns this so a test can write new Session().Migrate().
        Connect();
        Mac.SendPassword("15.0");
        Mac.StartPinging();
        Mac.OpenPayload();
        WaitFor(() => Has(awaited));
        return this;
    }

    public bool Has(string name)
    {
        lock (Events) return Events.Contains(name);
    }

    public static void WaitFor(Func<bool> condition)
    {
        // Polls every 20 ms and fails with "timed out" once 15 seconds pass without the condition
        // holding.
        var deadline = DateTime.Now.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.Now < deadline, "timed out");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        Mac?.Dispose();
        // The peer is disposed before the server stops.
        Server.Stop();
    }
}

/// <summary>
/// The primary constructor receives the shared ProfiledPc fixture.
/// </summary>
public class MigrationServerTests(ProfiledPc pc) : IClassFixture<ProfiledPc>
{
    /// <summary>
    /// Builds a plist-style dictionary from pairs; ToDictionary throws if a key appears twice.
    /// </summary>
    private static Dict D(params (string Key, object Value)[] entries) => entries.ToDictionary(e => e.Key, e => e.Value);

    [Fact]
    public void PublishesTheServiceThenSecuresPingsBenchmarksAndOpensThePayloadChannel()
    {
        using var session = new Session();
        var (service, txt) = Session.Published();
        // The name is "AL-" followed by eight digits. The TXT record below lists every key the
        // service is expected to publish before any connection.
        Assert.Matches(@"^AL-\d{8}$", service.Name);
        Assert.Equal("_almigration._tcp", service.RegType);
        Assert.Equal(new Dictionary<string, string>
        {
            ["version"] = "4", ["pc"] = "1", ["os-version"] = $"{Environment.OSVersion.Version.Major}", ["client-version"] = "1.0.0.0",
            ["model"] = "public.generic-pc", ["name"] = Environment.MachineName, ["capabilities"] = "\0",
        }, txt);

        session.Connect();
        session.Mac.SendPassword("15.0");
        session.Mac.StartPinging();
        // 3 << 20 is 3,145,728 bytes. The benchmark must echo exactly these bytes back.
        byte[] sample = RandomNumberGenerator.GetBytes(3 << 20);
        Assert.Equal(sample, session.Mac.RunBenchmark(sample));
        Session.WaitFor(() => session.Mac.ControlPackets.Any(p => p.Command == MacPeer.Handshake));
        // The handshake packet's plist holds an empty interface map and an interface type of 1.
        var handshake = PListDeserialization.Deserialize(session.Mac.ControlPackets.Single(p => p.Command == MacPeer.Handshake).Payload);
        Assert.Equal(D(("InterfaceMap", new Dict()), ("RemoteInterfaceType", 1L)), handshake);
        // Up to this point only authentication and the benchmark have been reported; "established"
        // waits for the payload channel.
        Assert.Equal(new[] { "authenticating", "benchmarking", "benchmarked" }, session.Events);
        Assert.True(session.Progress.Count > 10);
        // Progress must never go down and must end at exactly 100.
        Assert.Equal(session.Progress.Order(), session.Progress);
        Assert.Equal(100, session.Progress[^1]);

        // The validation arrives in two segments.
        Assert.True(Task.Run(() => session.Mac.OpenPayload(split: true)).Wait(15_000));
        Session.WaitFor(() => session.Has("established"));
        Assert.True(session.Server.DidConnect && session.Server.IsMigrating);
        // While migrating, the server blocks sleep with the application name as the reason, and
        // its TXT record gains reconnect=1.
        Assert.Equal(Strings.APPLICATION_NAME, SMNativeUtilities.SleepDisabledReason);
        Assert.Equal("1", Session.Published().Txt["reconnect"]);
        Assert.InRange(session.Mac.PingsReceived, 1, 10);
    }

    [Fact]
    public void RefusesAnUntrustedCertificateAndACommandBeforeThePassword()
    {
        using (var session = new Session())
        {
            // The refused certificate may make Connect throw; the test only needs the server to
            // report "failed" and send no control packet.
            try { session.Connect(SecurityUtil.CreateSelfSignedCertificate("CN=Someone else")); } catch (Exception) { }
            Session.WaitFor(() => session.Has("failed"));
            Assert.Empty(session.Mac.ControlPackets);
        }

        using (var session = new Session())
        {
            session.Connect();
            // Opening the payload channel before giving the password fails the connection. The
            // server closes the control stream without sending the RSVP.
            session.Mac.Send(MacPeer.OpenPayloadChannel);
            Session.WaitFor(() => session.Has("failed"));
            Assert.True(session.Mac.ControlClosed.Wait(10_000));
            Assert.DoesNotContain(session.Mac.ControlPackets, p => p.Command == MacPeer.RsvpPayloadChannel);
        }
    }

    [Fact]
    public void StoppingTheServerBeforeThePayloadChannelIsNoFailure()
    {
        using var session = new Session();
        session.Connect();
        session.Mac.SendPassword("15.0");
        session.Mac.Receive(MacPeer.Handshake);
        session.Server.Stop();
        Assert.True(session.Mac.ControlClosed.Wait(10_000));
        // Gives any late event a second to arrive: stopping before the payload channel must not be
        // reported as a failure.
        Thread.Sleep(1000);
        Assert.False(session.Has("failed"));
    }

    [Fact]
    public void AnswersTheSystemProfileAndSizingUntilSizingIsCancelled()
    {
        using var session = new Session().Migrate();
        ActionResult profile = session.Mac.Ask(100, D(("schemaVersion", 1L)));
        Assert.Equal(MacPeer.Success, profile.Code);
        // Takes the only user who can be transferred; that user's Documents size must match what
        // profiling found.
        var user = ((object[])((Dict)profile.Data!)["users"]).Cast<Dict>().Single(u => (bool)u["canTransfer"]);
        Assert.Equal(pc.Documents["size"], ((object[])user["components"]).Cast<Dict>().Single(c => (string)c["type"] == "Documents")["size"]);

        var id = D(("id", pc.Documents["id"]));
        // Action 102 sizes a component by id. Documents is 700,005 bytes; an unknown id such as
        // 999 fails.
        Assert.Equal(D(("result", 700_005L)), session.Mac.Ask(102, id).Data);
        Assert.Equal(new ActionResult(MacPeer.Failed, null), session.Mac.Ask(102, D(("id", 999L))));
        // Cancelling, with or without an id, returns 0. A request for the same id after that also
        // returns 0, so the cancellation stays in force.
        Assert.Equal(D(("result", 0L)), session.Mac.Ask(102, D(("id", pc.Documents["id"]), ("cancel", true))).Data);
        Assert.Equal(D(("result", 0L)), session.Mac.Ask(102, D(("cancel", true))).Data);
        Assert.Equal(D(("result", 0L)), session.Mac.Ask(102, id).Data);
    }

    [Fact]
    public void CopiesAComponentAsAnArchiveOnAPairedStreamFromAResumePointAndAPath()
    {
        using var session = new Session().Migrate();
        var user = Environment.UserName;
        // Copy returns the entries in archive order; the sort below is only for the path
        // comparison.
        var all = Copy(session.Mac, 101, D(("id", pc.Documents["id"])));
        Assert.Equal(new[] { $"x-migration://user.{user}.documents/a.txt", $"x-migration://user.{user}.documents/sub/big.bin" },
            all.Select(e => e.Path).Order());
        foreach (ArchiveEntry entry in all)
        {
            // Each entry's rawPath meta value names its source file, and the entry's data must
            // match that file byte for byte.
            Assert.Equal(File.ReadAllBytes((string)entry.Meta["rawPath"]), entry.Data);
            Assert.Equal((user, "0644"), ((string)entry.Meta["owner"], (string)entry.Meta["mode"]));
        }

        // retryContext is the path of the second entry. The resumed copy sends that entry and
        // everything after it, but nothing before it.
        var resumed = Copy(session.Mac, 101, D(("id", pc.Documents["id"]), ("retryContext", all[1].Path)));
        Assert.Equal(all.Skip(1).Select(e => e.Path), resumed.Select(e => e.Path));
        Assert.Equal(new ActionResult(MacPeer.Failed, null), session.Mac.Ask(101, D(("id", 999L))));

        // Action 106 copies by path. A file under the home folder is named with the user's .file
        // prefix and its path relative to home.
        var project = Assert.Single(Copy(session.Mac, 106, D(("path", Path.Combine(pc.Home, "Projects")))));
        Assert.Equal(($"x-migration://user.{user}.file/Projects/p.txt", "project"),
            (project.Path, System.Text.Encoding.UTF8.GetString(project.Data!)));

        // A folder beside the home folder, its name beginning with the home folder's, is not the user's.
        string beside = Directory.CreateDirectory(pc.Home + "-old").FullName;
        File.WriteAllText(Path.Combine(beside, "o.txt"), "old");
        Assert.DoesNotContain(Copy(session.Mac, 106, D(("path", beside))), e => e.Path.StartsWith($"x-migration://user.{user}."));
    }

    /// <summary>Accepted, the archive on the paired stream (closed after it), then success.</summary>
    private static List<ArchiveEntry> Copy(MacPeer mac, long action, Dict payload)
    {
        // The request stream first gets Accepted. The archive then arrives on the paired stream,
        // Success follows on the request stream, and the archive stream must have ended.
        MacStream request = mac.Request(action, payload);
        Assert.Equal(new ActionResult(MacPeer.Accepted, null), MacPeer.ReadResult(request));
        MacStream archive = mac.PairedStream(request);
        var entries = MacPeer.ReadArchive(archive);
        Assert.Equal(new ActionResult(MacPeer.Success, null), MacPeer.ReadResult(request));
        Assert.True(archive.Ended());
        return entries;
    }

    [Fact]
    public void AnswersPathInfoLogAndWirelessInfoAndAnUnknownActionEndsTheMigration()
    {
        using var session = new Session().Migrate();
        string file = Path.Combine(pc.Home, "Documents/a.txt");
        // Action 105 describes each path. A path that does not exist is left out of the keys, and
        // sizeDirectories adds the total size of a directory.
        var info = (Dict)session.Mac.Ask(105, D(("paths", new object[] { file, "%HOME%/Documents", "/no/such/path" }), ("sizeDirectories", true))).Data!;
        Assert.Equal(new[] { file, "%HOME%/Documents" }, info.Keys);
        Assert.Equal((false, file, 5L), ((bool)((Dict)info[file])["IsDirectory"], ((Dict)info[file])["FullPath"], ((Dict)info[file])["Size"]));
        Assert.Equal((true, 700_005L), ((bool)((Dict)info["%HOME%/Documents"])["IsDirectory"], ((Dict)info["%HOME%/Documents"])["Size"]));

        Logging.Log("before the log request");
        // Action 104 answers with an archive holding a single entry, pc.log, owned by root, that
        // includes the line logged just before.
        var log = Assert.Single(MacPeer.ReadArchive(session.Mac.Request(104, null)));
        Assert.Equal(("pc.log", "root"), (log.Path, (string)log.Meta["owner"]));
        Assert.Contains("before the log request", System.Text.Encoding.UTF8.GetString(log.Data!));

        ActionResult wireless = session.Mac.Ask(28);
        Assert.Equal(MacPeer.Success, wireless.Code);
        // Action 28 answers with no supported channels and a SWAPMechanism of 3.
        Assert.Equal(D(("SupportedChannels", Array.Empty<object>()), ("SWAPMechanism", 3L)), wireless.Data);

        // An unknown action fails the request and also ends the migration. A FatalErrorMessage is
        // posted, IsMigrating turns false and the service is unpublished.
        Assert.Equal(new ActionResult(MacPeer.Failed, null), session.Mac.Ask(999));
        Session.WaitFor(() => session.Errors.Count == 1);
        Assert.Equal((Strings.GENERIC_PROBLEM, "Unknown action"), (session.Errors[0].UserMessage, session.Errors[0].LogMessage));
        Assert.False(session.Server.IsMigrating);
        Assert.Empty(MacPeer.Browse());
    }

    [Fact]
    public void StatusUpdatesReachTheWizardAndAFinalStateStopsTheServer()
    {
        using var session = new Session().Migrate();
        // The first status carries the Mac's hardware model and is answered with Success.
        Assert.Equal(MacPeer.Success, session.Mac.SendStatus(D(("state", (long)MigrationState.NotStarted), ("hardwareModel", "Mac15,3"))).Code);
        session.Mac.SendStatus(D(("state", (long)MigrationState.MigratingApps), ("percentComplete", 0.25), ("statusKey", "APPLICATION_NAME"),
            ("statusArguments", new object[] { 3L, "x" }), ("minutesRemaining", 12.5)));
        Session.WaitFor(() => session.Updates.Count == 2);
        Assert.Equal((MigrationState.NotStarted, "Mac15,3"), (session.Updates[0].State, session.Updates[0].TargetHardwareModel));
        var update = session.Updates[1];
        Assert.Equal((MigrationState.MigratingApps, 0.25, "APPLICATION_NAME", 12.5), (update.State, update.PercentComplete, update.StatusKey, update.MinutesRemaining));
        // The status arguments keep their plist types, long and string.
        Assert.Equal(new object[] { 3L, "x" }, update.StatusArguments);
        Assert.True(session.Server.IsMigrating);

        // The wizard's final state name; the server knows the same state as CompletedWithIssues.
        session.Mac.SendStatus(D(("state", (long)MigrationState.FinishedWithWarnings)));
        Session.WaitFor(() => SMNativeUtilities.SleepDisabledReason == null);
        Assert.Equal(MigrationState.CompletedWithIssues, session.Updates[2].State);
        Assert.False(session.Server.IsMigrating);
        Assert.True(session.Mac.ControlClosed.Wait(10_000));
        Assert.Empty(MacPeer.Browse());
    }

    [Fact]
    public void ADroppedLinkIsReportedAsInterruptedAndANewConnectionAsRestored()
    {
        using var session = new Session().Migrate();
        // Dropping the link raises "interrupted" and sets IsReconnecting.
        session.Mac.Drop();
        Session.WaitFor(() => session.Has("interrupted"));
        Assert.True(session.Server.IsReconnecting);
        // The TXT record is updated just after the event is raised.
        Session.WaitFor(() => Session.Published().Txt.ContainsKey("last-updated"));

        // A second Migrate on the same session connects a new MacPeer. The server reports
        // "restored" instead of "established", counts one reconnection and leaves the reconnecting
        // state.
        session.Migrate("restored");
        Assert.Equal((1, false), (session.Server.ReconnectionCount, session.Server.IsReconnecting));
        Assert.Equal(new[] { "authenticating", "established", "interrupted", "authenticating", "restored" }, session.Events);
        // The new connection can be used for actions straight away.
        Assert.Equal(MacPeer.Success, session.Mac.Ask(28).Code);
    }
}
