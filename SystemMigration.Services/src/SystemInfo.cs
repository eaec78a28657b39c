/*
 * Reads hardware and OS facts: processors, memory, local drives, network interfaces, OS build,
 * antivirus state, device model, system drive size and Windows edition. Queries go through the
 * injected IManagementClient, and interface lookups go through INetworkInterfaceProvider. Registry
 * and drive reads call the platform directly. The methods keep no state between calls. The
 * registry and disk readers catch failures, log them and return a fallback value, while the
 * query-based methods let exceptions pass to the caller.
 */
using DrasaZa;
using System.Net.NetworkInformation;
using System.Linq;

#nullable enable

namespace SystemMigration.Services;

public class SystemInfo
{
    private readonly IManagementClient _managementClient;
    private readonly INetworkInterfaceProvider _networkInterfaceProvider;

    public SystemInfo(IManagementClient managementClient, INetworkInterfaceProvider networkInterfaceProvider)
    {
        _managementClient = managementClient;
        _networkInterfaceProvider = networkInterfaceProvider;
    }

    public ProcessorInfo GetProcessorInfo()
    {
        var processors = _managementClient.QueryObjects(
            "root\\cimv2",
            "SELECT NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor").ToList();

        // Count adds up the logical processors of every processor row, so two rows of 8 give 16.
        // The speed is averaged and then cut to an int, so 3000 and 3401 give 3200.
        return new()
        {
            Count = processors.Sum(m => m.GetValue<int>(Properties.NumberOfLogicalProcessors)),
            AvgSpeedInMhz = (int)processors.Average(m => m.GetValue<int>(Properties.MaxClockSpeed))
        };
    }

    public ulong GetTotalMemoryInBytes()
    {
        // Adds up Capacity over all memory modules, starting from 0: two modules of 8589934592
        // bytes give 17179869184, and no rows give 0.
        return _managementClient.QueryObjects(
            "root\\cimv2",
            "SELECT Capacity FROM Win32_PhysicalMemory").Aggregate(0UL, (ulong total, IManagementObject m) =>
                {
                    return total + m.GetValue<ulong>(Properties.Capacity);
                }
            );
    }

    public int GetLocalDriveCount()
    {
        // The DriveType filter is applied inside the query, so only matching rows are counted.
        return _managementClient.QueryObjects(
            "root\\cimv2",
            "SELECT DriveType FROM Win32_LogicalDisk WHERE DriveType = 3").Count();
    }

    public int GetNetworkInterfaceCount()
    {
        return _networkInterfaceProvider.GetAllNetworkInterfaces().Count();
    }

    public NetworkInterfaceType GetNetworkInterfaceType(string ipAddress)
    {
        foreach (var networkInterface in _networkInterfaceProvider.GetAllNetworkInterfaces())
        {
            // Matching compares exact string forms, so the caller's address must be written the
            // way ToString writes it. The first interface that matches wins.
            if (networkInterface.Addresses.Any(m => m.ToString() == ipAddress))
            {
                return networkInterface.Type;
            }
        }

        return NetworkInterfaceType.Unknown;
    }

    public string GetOsBuild()
    {
        var version = Environment.OSVersion.Version;
        // Keeps three parts and drops Revision, so version 10.0.19045.1 gives "10.0.19045".
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    public bool IsAntivirusEnabled()
    {
        // True as soon as any product reports On; an empty result gives false.
        return _managementClient.QueryObjects(
            "root\\SecurityCenter2",
            "SELECT * FROM AntiVirusProduct").Any(m => SecurityProduct.GetState(m) == SecurityProductState.On);
    }

    public (string manufacturer, string model) GetDeviceModel()
    {
        var manufacturer = "Unknown";
        var model = "Unknown";

        try
        {
            // A missing key throws here, and the catch below turns that into the ("Unknown",
            // "Unknown") result.
            using var subkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS")
                ?? throw new Exception("Failed to open registry key");

            // "Unknown" is also used when a value name is absent from the key.
            manufacturer = subkey.GetValue("SystemManufacturer", "Unknown") as string;
            model = subkey.GetValue("SystemProductName", "Unknown") as string;
        }
        catch (Exception e)
        {
            Logging.Log($"Unable to get device model: {e}");
        }

        return (manufacturer, model);
    }

    public int? GetTotalDiskSpaceGb()
    {
        try
        {
            var drive = new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(Environment.SystemDirectory) : "/");
            // Integer division cuts off the fraction: 500107862016 bytes give 465.
            return (int)(drive.TotalSize / 1073741824);
        }
        catch (Exception e)
        {
            Logging.Log($"Unable to get system drive total space: {e}");
            return null;
        }
    }

    public string? GetWindowsEdition()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

            // Gives null when the key or the value is missing, or when the value is not a string.
            return key?.GetValue("EditionID") as string;
        }
        catch (Exception e)
        {
            Logging.Log($"Unable to get Windows edition: {e}");
            return null;
        }
    }

    /// <summary>
    /// Column names read with GetValue; each one must match a name in the SELECT list of its query.
    /// </summary>
    private static class Properties
    {
        public const string NumberOfLogicalProcessors = "NumberOfLogicalProcessors";
        public const string MaxClockSpeed = "MaxClockSpeed";
        public const string Capacity = "Capacity";
        public const string DriveType = "DriveType";
    }
}
