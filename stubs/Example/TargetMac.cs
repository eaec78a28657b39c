// Stand-in for the user's Mac in the example, on the Mac stand-in (stubs/Mac): it shows a code and
// pairs over Bluetooth LE (MacPairing); once the PC's migration service is published it connects as
// the Mac does after pairing (MacPeer), reads the profile, copies a component and sends its status
// updates and the final state.
using System.Security.Cryptography;
using Mac;
using SystemMigration.Core.AutoLoader;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace Example;

public sealed class TargetMac : IDisposable
{
    public TargetMac(string code, ulong bluetoothAddress = 0xA1)
    {
        Code = code;
        Pairing = new MacPairing(bluetoothAddress, code);
    }

    /// <summary>The code the Mac shows.</summary>
    public string Code { get; }

    public MacPairing Pairing { get; }

    public MacPeer? Peer { get; private set; }

    public string HardwareModel { get; set; } = "MacBookAir10,1";

    /// <summary>Waits for the PC's migration service, then connects: password, pings, benchmark, payload channel.</summary>
    public MacPeer Connect(int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (Pairing.PairedCertificate == null || MacPeer.Browse().Count == 0)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The PC's migration service was not published");
            Thread.Sleep(100);
        }

        Peer = new MacPeer(Pairing.Certificate, Pairing.PairedCertificate);
        Peer.Connect(MacPeer.Browse().First().Service.Port);
        Peer.SendPassword("15.0");
        Peer.StartPinging();
        Peer.RunBenchmark(RandomNumberGenerator.GetBytes(1 << 20));
        Peer.OpenPayload();
        Console.WriteLine("mac: connected");
        return Peer;
    }

    /// <summary>The profile's components (users' and shared), as the Mac reads them.</summary>
    public List<Dict> ReadProfile()
    {
        var profile = (Dict)Peer!.Ask(100, new Dict { ["schemaVersion"] = 1L }).Data!;
        var components = ((object[])profile["users"]).Cast<Dict>().SelectMany(user => ((object[])user["components"]).Cast<Dict>()).ToList();
        Console.WriteLine($"mac: profile of {components.Count} components");
        return components;
    }

    /// <summary>Copies the component: the archive on the stream paired with the request, then the result.</summary>
    public List<ArchiveEntry> Copy(Dict component)
    {
        MacStream request = Peer!.Request(101, new Dict { ["id"] = component["id"] });
        var entries = MacPeer.ReadResult(request).Code == MacPeer.Accepted ? MacPeer.ReadArchive(Peer.PairedStream(request)) : new();
        MacPeer.ReadResult(request);
        Console.WriteLine($"mac: copied {component["name"]}: {entries.Count} entries, {entries.Sum(e => e.Data?.Length ?? 0)} bytes");
        return entries;
    }

    public void SendStatus(MigrationState state, Dict? more = null)
    {
        var payload = new Dict { ["state"] = (long)state };
        foreach (var (key, value) in more ?? new Dict()) payload[key] = value;
        Peer!.SendStatus(payload);
        Console.WriteLine($"mac: status {state}");
    }

    /// <summary>The whole migration once connected: the model, the start, one component copied with its progress, the final state.</summary>
    public void Migrate(MigrationState finalState = MigrationState.Finished)
    {
        var components = ReadProfile();
        var documents = components.First(c => (string)c["type"] == "Documents");
        SendStatus(MigrationState.NotStarted, new Dict { ["hardwareModel"] = HardwareModel });
        SendStatus(MigrationState.Migrating);
        Copy(documents);
        SendStatus(MigrationState.MigratingApps, new Dict
        {
            ["percentComplete"] = 0.5, ["minutesRemaining"] = 2.0,
            ["statusKey"] = "COPYING_SYSTEM_COMPONENT", ["statusArguments"] = new object[] { documents["id"] },
        });
        SendStatus(finalState);
    }

    public void Dispose()
    {
        Peer?.Dispose();
        Pairing.Dispose();
    }
}
