/*
 * Exercises WlanUtility against one WLAN interface that has the hotspot's SSID in range. It covers
 * setting a profile and connecting, reading saved profiles and connected SSIDs, disconnecting, and
 * the ConnectionStatusChanged event. The constructor adds the interface to WlanUtil.Interfaces
 * before any call. The second test checks that failures on an unknown interface or a malformed
 * profile come back as false or null, with one warning event per failing call.
 */
using SMNativeUtils;

namespace SystemMigration.Services.Tests;

// WlanUtility over the WLAN stand-in, with one adapter that sees the Mac's hotspot.
public class WlanUtilityTests
{
    private const string Ssid = "Migration_0a1b2c3d";
    /// <summary>
    /// A minimal profile whose name and SSID both equal Ssid, so connecting by that name finds the
    /// network the adapter sees.
    /// </summary>
    private const string ProfileXml = $"""
        <WLANProfile xmlns="http://www.microsoft.com/networking/WLAN/profile/v1">
          <name>{Ssid}</name>
          <SSIDConfig><SSID><name>{Ssid}</name></SSID></SSIDConfig>
        </WLANProfile>
        """;

    private readonly RecordingAnalyticsClient _analytics = new();
    private readonly WlanUtility _wlanUtility;
    private readonly WlanInterface _adapter = new();

    public WlanUtilityTests()
    {
        _wlanUtility = new WlanUtility(_analytics);
        _adapter.NetworksInRange.Add(Ssid);
        // Registered here so that every call in both tests can find the adapter by its GUID.
        WlanUtil.Interfaces.Add(_adapter);
    }

    [Fact]
    public void ConnectsWithProfilesAndReportsStatusChanges()
    {
        var changes = new List<(Guid, bool)>();
        EventHandler<ConnectionStatusChangedEventArgs> handler = (_, e) => changes.Add((e.InterfaceGuid, e.IsConnected));
        _wlanUtility.ConnectionStatusChanged += handler;

        Assert.True(_wlanUtility.SetProfileAndConnect(_adapter.InterfaceGuid, ProfileXml, Ssid));
        Assert.Contains(ProfileXml, _wlanUtility.GetSavedProfiles());
        Assert.Equal(Ssid, _wlanUtility.GetConnectedSsidForInterface(_adapter.InterfaceGuid));
        _wlanUtility.DisconnectFromNetwork(_adapter.InterfaceGuid);
        // Connecting raises a true change and disconnecting a false one, both carrying the
        // adapter's GUID, in that order.
        Assert.Equal(new[] { (_adapter.InterfaceGuid, true), (_adapter.InterfaceGuid, false) }, changes);

        // Once the last handler leaves, notifications are no longer registered.
        _wlanUtility.ConnectionStatusChanged -= handler;
        Assert.True(_wlanUtility.ConnectToExistingProfile(_adapter.InterfaceGuid, Ssid));
        // Still two: the reconnect succeeded, but with no handler attached nothing was recorded.
        Assert.Equal(2, changes.Count);
        Assert.Contains(Ssid, _wlanUtility.GetConnectedSsids());
    }

    [Fact]
    public void FailuresBecomeFalseOrNullAndAWarning()
    {
        // A fresh GUID that matches no registered interface.
        var unknownAdapter = Guid.NewGuid();

        Assert.False(_wlanUtility.IsInterfaceEnabled(unknownAdapter));
        Assert.Null(_wlanUtility.GetConnectedSsidForInterface(unknownAdapter));
        // A profile element with no name or SSID makes set-and-connect fail on a known adapter.
        Assert.False(_wlanUtility.SetProfileAndConnect(_adapter.InterfaceGuid, "<WLANProfile>", Ssid));
        Assert.All(_analytics.Events, m => Assert.Equal("Warning", m.GetFields()["error_severity"]));
        // Three events, one for each failing call above, each with Warning severity.
        Assert.Equal(3, _analytics.Events.Count);
    }
}
