/*
 * Runs pairing the way the searching screen does it. A Bluetooth scan finds migration
 * advertisements, then a handshake with an SRP client built from the pairing code runs over a
 * connection to the peer. The Wi-Fi step joins the Mac's access point while that connection is
 * still open. After that, the migration server trusts the certificate from the handshake, and the
 * home network is restored. The constructor sets process-wide state: the analytics client, a
 * Bluetooth LE adapter, and a Wi-Fi interface connected to "Home" with its profile. xUnit builds a
 * new instance for each test, and Dispose tears down the devices and the interface that instance
 * added.
 */
using System.Collections.Concurrent;
using Mac;
using Microsoft.Extensions.Logging.Abstractions;
using SMNativeUtils;
using SystemMigration.Analytics;
using SystemMigration.Core;
using SystemMigration.Core.AutoLoader;
using SystemMigration.Core.AutoLoader.Security;
using SystemMigration.Core.AutoLoader.Security.Srp;
using SystemMigration.Services;
using SystemMigration.Services.Messaging;
using Windows.Devices.Bluetooth;

namespace SystemMigration.Pairing.Tests;

/// <summary>
/// Pairing as SearchingViewModel drives it, against Macs in Bluetooth range of this PC, whose Wi-Fi
/// adapter is on the home network.
/// </summary>
public sealed class PairingTests : IDisposable
{
    /// <summary>
    /// The code the matching Mac expects; the other Mac is created with a different one.
    /// </summary>
    private const string Code = "482915";

    private readonly IAnalyticsClient _analytics = new LoggingAnalyticsClient();
    private readonly WlanInterface _wifi = new() { IsDot11AcSupported = false, ConnectedSsid = "Home" };
    /// <summary>
    /// Every device registered through InRange is disposed in Dispose, so nothing advertised in one
    /// test is left behind for the next.
    /// </summary>
    private readonly List<IDisposable> _inRange = new();

    public PairingTests()
    {
        SystemMigration.Core.Analytics.Client = _analytics;
        // LE support is switched on here; the last test sets the adapter to null to check the scan
        // failure.
        BluetoothAdapter.Default = new BluetoothAdapter { IsLowEnergySupported = true };
        _wifi.Profiles["Home"] = WiFiProfile.ToXml("Home", "home-passphrase");
        WlanUtil.Interfaces.Add(_wifi);
        WlanUtil.RaiseNetwork("Home", "home-passphrase");
    }

    public void Dispose()
    {
        _inRange.ForEach(m => m.Dispose());
        WlanUtil.Interfaces.Remove(_wifi);
    }

    /// <summary>
    /// Registers the device for disposal and hands it back, so a device can be created and
    /// registered in one expression.
    /// </summary>
    private T InRange<T>(T device) where T : IDisposable
    {
        _inRange.Add(device);
        return device;
    }

    /// <summary>The scan: the addresses of the migration advertisements, in the order found.</summary>
    private BlockingCollection<ulong> Scan(BluetoothScanner scanner)
    {
        var found = new BlockingCollection<ulong>();
        // The handler is attached before Start, so no advertisement raised as the scan begins is
        // missed. The blocking collection lets the test wait with Take until addresses arrive.
        scanner.AdvertisementFound += (_, e) => found.Add(e.BluetoothAddress);
        scanner.Start();
        return found;
    }

    /// <summary>The Bluetooth steps of SearchingViewModel.PairWithPeer, then the Wi-Fi step with the peer still open.</summary>
    private static async Task<PairingHandshakeResult> PairAsync(ulong address, string code,
        Func<BluetoothServer, PairingHandshakeResult, Task>? wifiStep = null, CancellationToken cancellationToken = default)
    {
        // Both start as null, so the finally block cleans up only what was opened, whether the
        // handshake succeeds, throws or is cancelled.
        BluetoothServer peerServer = null;
        BluetoothConnection connection = null;
        try
        {
            peerServer = await BluetoothServer.FromBluetoothAddressAsync(address);
            connection = await peerServer.OpenConnectionAsync();
            // The SRP client gets the digits of the pairing code. A code that does not match the
            // peer's fails the handshake.
            var result = await new PairingHandshakeController(connection, new SrpClient(new PairingCode(code).Digits))
                .PerformHandshakeAsync(SecurityUtil.GetSessionCertificate(), cancellationToken);
            // The Wi-Fi step runs before the finally block, while the connection is open, because
            // it talks to the peer server. When there is no step, a completed task is awaited
            // instead.
            await (wifiStep?.Invoke(peerServer, result) ?? Task.CompletedTask);
            return result;
        }
        finally
        {
            // The connection is closed first, then the server it was opened from is disposed.
            await (connection?.CloseAsync() ?? Task.CompletedTask);
            peerServer?.Dispose();
        }
    }

    [Fact]
    public async Task WrongCodeGivesIncorrectPinThenTheNextMacPairsThePcJoinsItsHotspotTheServerTrustsItAndHomeIsRestored()
    {
        var wrongMac = InRange(new MacPairing(0xA1, "111111"));
        var mac = InRange(new MacPairing(0xB2, Code));
        // The headphones advertise a random service UUID, not the migration one. The scan must
        // pass them over, which the check two steps on confirms.
        var headphones = InRange(new BluetoothLEPeripheral(0xC3));
        headphones.Advertisement.ServiceUuids.Add(Guid.NewGuid());
        headphones.StartAdvertising();
        var scanner = new BluetoothScanner(_analytics);
        var accessPoint = new AccessPoint(new WlanUtility(_analytics), _analytics, NullLogger<AccessPoint>.Instance);

        var found = Scan(scanner);
        var first = found.Take();
        var next = found.Take();
        scanner.Stop();
        // Sorting makes the check independent of which Mac is found first.
        Assert.Equal([0xA1UL, 0xB2UL], new[] { first, next }.Order());
        // Waits 300 ms for a third address; receiving one would mean the headphones were taken for
        // a Mac.
        Assert.False(found.TryTake(out _, 300), "another device's advertisement was taken for a Mac");

        var wrong = first == 0xA1 ? first : next;
        // The Mac at 0xA1 was created with "111111", so pairing with Code fails with IncorrectPin
        // and that Mac stores no certificate.
        var error = await Assert.ThrowsAsync<PairingHandshakeException>(() => PairAsync(wrong, Code));
        Assert.Equal(PairingHandshakeError.IncorrectPin, error.Error);
        Assert.Null(wrongMac.PairedCertificate);

        var result = await PairAsync(wrong == first ? next : first, Code, async (peerServer, paired) =>
        {
            Assert.True(await accessPoint.IsEnabledAsync());
            Assert.False(await accessPoint.IsConnectedAsync());
            // The Wi-Fi interface reports no 802.11ac support, so this branch always runs here;
            // the Mac is asked for 2.4 GHz, checked afterwards as Use2GHz.
            if (!await accessPoint.IsDot11AcOrBetterSupportedAsync())
            {
                Assert.True(await peerServer.SetUse2GHzOptionAsync(true));
            }
            Assert.Equal(ConnectResult.Success, await accessPoint.ConnectAsync(paired.AccessPointCredentials, CancellationToken.None));
        });

        Assert.Equal(mac.Certificate.RawData, result.RemoteCertificate.RawData);
        Assert.Equal(SecurityUtil.GetSessionCertificate().RawData, mac.PairedCertificate!.RawData);
        Assert.True(mac.Use2GHz);
        Assert.Equal((mac.Ssid, mac.Password), (result.AccessPointCredentials.Ssid, result.AccessPointCredentials.Password));
        // Joining the access point changes the interface's connected SSID and adds a profile built
        // from the credentials returned by the handshake.
        Assert.Equal(mac.Ssid, _wifi.ConnectedSsid);
        Assert.Equal(WiFiProfile.ToXml(mac.Ssid, mac.Password), _wifi.Profiles[mac.Ssid]);
        Assert.True(await accessPoint.IsConnectedAsync());

        accessPoint.StartObservingConnectionEvents();
        var server = new AutoLoaderServer(new MessageHub());
        var established = new ManualResetEventSlim();
        server.ConnectionEstablishedEvent += _ => established.Set();
        server.StartBonjour();
        // The server trusts the certificate the handshake received from the Mac, so the peer
        // presenting that certificate is let through to an established connection.
        server.SetTrustedCertificate(result.RemoteCertificate);
        server.Start();
        using (var peer = new MacPeer(mac.Certificate, mac.PairedCertificate))
        {
            peer.Connect(MacPeer.Browse().Single().Service.Port);
            peer.SendPassword("15.0");
            peer.StartPinging();
            peer.OpenPayload();
            Assert.True(established.Wait(TimeSpan.FromSeconds(15)));
        }
        server.Stop();
        accessPoint.StopObservingConnectionEvents();

        // Restoring reconnects the interface to "Home". Removing the Mac's network deletes its
        // profile, which the last two checks confirm.
        await accessPoint.RestorePreviousConnectionAsync();
        accessPoint.RemoveFromKnownNetworks();
        Assert.Equal("Home", _wifi.ConnectedSsid);
        Assert.False(_wifi.Profiles.ContainsKey(mac.Ssid));
    }

    [Fact]
    public async Task AMacThatStopsAnsweringTimesOutOrIsLeftWhenTheUserGoesBack()
    {
        var mac = InRange(new MacPairing(0xD4, Code));
        // The Mac stays in range but never answers, so the handshake can end only by cancellation
        // or by its own timeout.
        mac.Answers = false;

        // The token cancels after 200 ms. ThrowsAnyAsync also accepts derived types such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PairAsync(0xD4, Code, cancellationToken: new CancellationTokenSource(200).Token));
        // Without a token, the handshake gives up by itself, reported as a Network error whose
        // inner exception is a TimeoutException.
        var error = await Assert.ThrowsAsync<PairingHandshakeException>(() => PairAsync(0xD4, Code));

        Assert.Equal(PairingHandshakeError.Network, error.Error);
        Assert.IsType<TimeoutException>(error.InnerException);
    }

    [Fact]
    public void WithoutABluetoothLERadioTheScanFails()
    {
        // With no Bluetooth adapter, Start must raise Failed, which the test waits up to 5 seconds
        // for.
        BluetoothAdapter.Default = null;
        var scanner = new BluetoothScanner(_analytics);
        var failed = new ManualResetEventSlim();
        scanner.Failed += (_, _) => failed.Set();

        scanner.Start();

        Assert.True(failed.Wait(TimeSpan.FromSeconds(5)));
    }
}
