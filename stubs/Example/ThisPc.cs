// Stand-in for the user's PC as the example fills the stand-ins: a Bluetooth LE radio, a Wi-Fi
// adapter joined to the home network, and a home folder with a few documents (HOME, which the WMI
// stand-in reports as the user's profile folder); its analytics collector sends to the telemetry
// stand-in (TELEMETRY_URL).
using System.Net;
using System.Net.Sockets;
using SMNativeUtils;
using SystemMigration.Core;
using Telemetry;
using Windows.Devices.Bluetooth;

namespace Example;

public static class ThisPc
{
    public static readonly WlanInterface WiFi = new() { ConnectedSsid = "Home" };

    public static string Home { get; private set; } = "";

    public static void SetUp()
    {
        if (Home != "") return;
        Home = Directory.CreateTempSubdirectory("home").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        File.WriteAllText(Path.Combine(Home, "Documents/letter.txt"), "Dear Mac,");
        File.WriteAllText(Path.Combine(Home, "Documents/budget.csv"), "rent,1200");

        BluetoothAdapter.Default = new BluetoothAdapter { IsLowEnergySupported = true };
        WiFi.Profiles["Home"] = WiFiProfile.ToXml("Home", "home-passphrase");
        WlanUtil.Interfaces.Add(WiFi);
        WlanUtil.RaiseNetwork("Home", "home-passphrase");
    }

    /// <summary>Starts the telemetry stand-in on a free loopback port and points the collector at it.</summary>
    public static TelemetryServer StartTelemetry()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var telemetry = new TelemetryServer(port);
        Environment.SetEnvironmentVariable("TELEMETRY_URL", telemetry.Url);
        return telemetry;
    }
}
