/*
 * Collects device and environment metrics for analytics, mostly as strings. Numeric inputs go
 * through Set methods that pass the raw number and a list of ranges to Bucket<T>.GetString, so
 * each property holds the returned string instead of the exact number. Text and bool inputs are
 * stored as given. Every property has an internal setter, so code outside this assembly fills them
 * only through the Set methods.
 */
namespace SystemMigration.Analytics;

public class SystemMetrics
{
    public SystemMetrics() { }

    public string CpuCount { get; internal set; }
    public string CpuSpeed { get; internal set; }
    public string TotalRam { get; internal set; }
    public string DriveCount { get; internal set; }
    public string NetworkInterfaceCount { get; internal set; }
    public string UserCount { get; internal set; }
    public string ProfilingTime { get; internal set; }
    public string OsBuild { get; internal set; }
    /// <summary>
    /// This is nullable so an unset check stays null, which is distinct from false, until
    /// SetFirewallEnabled runs.
    /// </summary>
    public bool? IsFirewallEnabled { get; internal set; }
    public bool? IsAntivirusEnabled { get; internal set; }
    public string Locale { get; internal set; }
    public string DeviceManufacturer { get; internal set; }
    public string DeviceModel { get; internal set; }
    

    public void SetCpuCount(int value)
    {
        // Each tuple is a pair of bounds passed to Bucket, and only the string it returns is
        // stored, so the exact count is not kept.
        this.CpuCount = Bucket<int>.GetString(value, (0, 1), (2, 4), (5, 8));
    }

    public void SetCpuSpeedInGhz(double value)
    {
        // The double overload receives int tuple literals, which convert element by element, so
        // (1, 2) becomes (1.0, 2.0).
        this.CpuSpeed = Bucket<double>.GetString(value, (1, 2), (2, 4));
    }

    public void SetTotalRamInMb(int value)
    {
        this.TotalRam = Bucket<int>.GetString(value, (1_000, 5_000), (5_001, 10_000));
    }

    public void SetDriveCount(int value)
    {
        this.DriveCount = Bucket<int>.GetString(value, (2, 4));
    }

    public void SetNetworkInterfaceCount(int value)
    {
        this.NetworkInterfaceCount = Bucket<int>.GetString(value, (2, 4));
    }

    public void SetUserCount(int value)
    {
        this.UserCount = Bucket<int>.GetString(value, (2, 4));
    }

    public void SetProfilingTime(double value)
    {
        this.ProfilingTime = Bucket<double>.GetString(value, (1, 5), (5, 10), (10, 30), (30, 60), (60, 300));
    }

    public void SetOsBuild(string value)
    {
        this.OsBuild = value;
    }

    public void SetFirewallEnabled(bool value)
    {
        this.IsFirewallEnabled = value;
    }

    public void SetAntivirusEnabled(bool value)
    {
        this.IsAntivirusEnabled = value;
    }
    
    public void SetLocale(string locale)
    {
        this.Locale = locale;
    }

    public void SetDeviceManufacturer(string manufacturer)
    {
        this.DeviceManufacturer = manufacturer;
    }

    public void SetDeviceModel(string model)
    {
        this.DeviceModel = model;
    }

    public string TotalDiskSpaceGb { get; internal set; }
    public string WindowsEdition { get; internal set; }
    
    public void SetTotalDiskSpaceGb(int value)
    {
        // There are eight ranges that double up to 4096 and then grow by 2048, with the input
        // given in whole gigabytes.
        this.TotalDiskSpaceGb = Bucket<int>.GetString(value,
            (64, 128),
            (128, 256),
            (256, 512),
            (512, 1024),
            (1024, 2048),
            (2048, 4096),
            (4096, 6144),
            (6144, 8192));
    }

    public void SetWindowsEdition(string edition)
    {
        this.WindowsEdition = edition;
    }

    public enum NetworkConnectionType
    {
        Unknown,
        Ethernet,
        WiFi
    }
}
