// Stand-in for the WMI service behind System.Management. It answers WQL of the form
// "SELECT ... FROM Class [WHERE Property = value [AND ...]]" from this Linux machine:
// root\cimv2 Win32_Processor (/proc/cpuinfo, cpufreq), Win32_PhysicalMemory (/proc/meminfo),
// Win32_LogicalDisk (DriveInfo), Win32_UserAccount, Win32_Group and Win32_GroupUser (/etc/passwd,
// /etc/group; SIDs are the Unix-id SIDs S-1-22-1-uid and S-1-22-2-gid). Any other class, such as
// root\SecurityCenter2 AntiVirusProduct and FirewallProduct, holds the instances a caller stores
// through ManagementClass.CreateInstance and Put, and is empty until then.
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management;

internal static partial class Wmi
{
    internal const string DefaultNamespace = @"root\cimv2";

    private static readonly object Lock = new();
    private static readonly Dictionary<string, List<Dictionary<string, object?>>> Stored = new(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, Func<IEnumerable<Dictionary<string, object?>>>> MachineClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        [@"root\cimv2:Win32_Processor"] = Processors,
        [@"root\cimv2:Win32_PhysicalMemory"] = PhysicalMemory,
        [@"root\cimv2:Win32_LogicalDisk"] = LogicalDisks,
        [@"root\cimv2:Win32_UserAccount"] = UserAccounts,
        [@"root\cimv2:Win32_Group"] = Groups,
        [@"root\cimv2:Win32_GroupUser"] = GroupUsers,
    };

    private static string Machine => Environment.MachineName;

    internal static List<Dictionary<string, object?>> Query(string @namespace, string wql)
    {
        // The column list after SELECT is matched but not used, so every property of each instance
        // comes back, whereas WMI returns only the selected ones.
        var match = Regex.Match(wql, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!match.Success) throw new ManagementException($"Invalid query: {wql}");

        // Only Property = value tests joined by AND are understood here. OR, LIKE, <> and the
        // other WQL operators that WMI accepts make Holds throw.
        var conditions = match.Groups[2].Success ? Regex.Split(match.Groups[2].Value, @"\s+AND\s+", RegexOptions.IgnoreCase) : Array.Empty<string>();
        return GetInstances(@namespace, match.Groups[1].Value).Where(instance => conditions.All(condition => Holds(instance, condition))).ToList();
    }

    internal static List<Dictionary<string, object?>> GetInstances(string @namespace, string className)
    {
        var key = $"{WithoutServer(@namespace)}:{className}";
        // A class with no reader and nothing stored gives an empty list here, while WMI rejects a
        // query on a class it does not know with an invalid class error.
        var instances = MachineClasses.TryGetValue(key, out var read) ? read().ToList() : new();
        lock (Lock)
        {
            if (Stored.TryGetValue(key, out var stored)) instances.AddRange(stored.Select(Copy));
        }
        return instances;
    }

    internal static void Store(string @namespace, string className, Dictionary<string, object?> properties)
    {
        lock (Lock)
        {
            var key = $"{WithoutServer(@namespace)}:{className}";
            if (!Stored.TryGetValue(key, out var stored)) Stored[key] = stored = new();
            // Each call appends, so storing an instance with the same keys twice leaves two of
            // them, while WMI's Put by default updates the existing one.
            stored.Add(Copy(properties));
        }
    }

    /// <summary>"\\server\root\cimv2" becomes "root\cimv2".</summary>
    internal static string WithoutServer(string @namespace)
    {
        return @namespace.StartsWith(@"\\") ? @namespace[(@namespace.IndexOf('\\', 2) + 1)..] : @namespace;
    }

    /// <summary>Strings compare ignoring case, object paths by class and keys, other values by their text.</summary>
    internal static bool Matches(object? value, string literal)
    {
        if (value is string text)
        {
            return text.Equals(literal, StringComparison.OrdinalIgnoreCase) ||
                   (text.Contains('=') && literal.Contains('=') && new ManagementPath(text).SameObject(new ManagementPath(literal)));
        }

        return value != null && Convert.ToString(value, CultureInfo.InvariantCulture)!.Equals(literal, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Holds(Dictionary<string, object?> instance, string condition)
    {
        var match = Regex.Match(condition.Trim(), "^(\\w+)\\s*=\\s*(?:\"(.*)\"|'(.*)'|(\\S+))$", RegexOptions.Singleline);
        if (!match.Success) throw new ManagementException($"Invalid condition: {condition}");

        var literal = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
        return instance.TryGetValue(match.Groups[1].Value, out var value) && Matches(value, literal);
    }

    private static Dictionary<string, object?> Copy(Dictionary<string, object?> properties)
    {
        return new Dictionary<string, object?>(properties, StringComparer.OrdinalIgnoreCase);
    }

    private static Dictionary<string, object?> Instance(params (string name, object? value)[] properties)
    {
        return properties.ToDictionary(m => m.name, m => m.value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One instance per socket ("physical id"), counting its logical processors.</summary>
    private static IEnumerable<Dictionary<string, object?>> Processors()
    {
        var processors = File.ReadAllText("/proc/cpuinfo").Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(block => block.Split('\n').Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0].Trim()).ToDictionary(group => group.Key, group => group.First()[1].Trim()))
            .Where(processor => processor.ContainsKey("processor"));

        return processors.GroupBy(processor => processor.GetValueOrDefault("physical id", "0")).Select(socket => Instance(
            ("DeviceID", $"CPU{socket.Key}"),
            ("Name", socket.First().GetValueOrDefault("model name")),
            ("NumberOfLogicalProcessors", (uint)socket.Count()),
            ("MaxClockSpeed", MaxClockSpeed(socket.First()))));
    }

    /// <summary>In MHz: the highest frequency cpufreq reports, else "cpu MHz", else 0 (not known).</summary>
    private static uint MaxClockSpeed(Dictionary<string, string> processor)
    {
        var maxFrequency = $"/sys/devices/system/cpu/cpu{processor["processor"]}/cpufreq/cpuinfo_max_freq";
        if (File.Exists(maxFrequency)) return uint.Parse(File.ReadAllText(maxFrequency).Trim()) / 1000;

        return processor.TryGetValue("cpu MHz", out var mhz) ? (uint)Math.Round(double.Parse(mhz, CultureInfo.InvariantCulture)) : 0;
    }

    private static IEnumerable<Dictionary<string, object?>> PhysicalMemory()
    {
        var memTotal = File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
        // One instance covers all memory, sized by MemTotal, which leaves out memory the kernel
        // reserves. Windows gives one instance per memory module, with its installed capacity.
        yield return Instance(("Tag", "Physical Memory 0"), ("Capacity", ulong.Parse(Regex.Match(memTotal, @"\d+").Value) * 1024));
    }

    /// <summary>.NET's DriveType has Win32_LogicalDisk's DriveType values (3: local disk).</summary>
    private static IEnumerable<Dictionary<string, object?>> LogicalDisks()
    {
        return DriveInfo.GetDrives().Select(drive => Instance(("DeviceID", drive.Name), ("DriveType", (uint)drive.DriveType)));
    }

    private static IEnumerable<Dictionary<string, object?>> UserAccounts()
    {
        return ReadDatabase("/etc/passwd").Select(user => Instance(("Domain", Machine), ("Name", user[0]),
            ("Caption", $"{Machine}\\{user[0]}"), ("FullName", user[4].Split(',')[0]), ("SID", $"S-1-22-1-{user[2]}"), ("LocalAccount", true)));
    }

    private static IEnumerable<Dictionary<string, object?>> Groups()
    {
        return ReadDatabase("/etc/group").Select(group => Instance(("Domain", Machine), ("Name", group[0]),
            ("Caption", $"{Machine}\\{group[0]}"), ("SID", $"S-1-22-2-{group[2]}"), ("LocalAccount", true)));
    }

    /// <summary>A user is a member of the groups that list them and of their primary group.</summary>
    private static IEnumerable<Dictionary<string, object?>> GroupUsers()
    {
        var users = ReadDatabase("/etc/passwd").ToList();
        return ReadDatabase("/etc/group").SelectMany(group => group[3].Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Union(users.Where(user => user[3] == group[2]).Select(user => user[0]))
            .Select(member => Instance(("GroupComponent", ObjectPath("Win32_Group", group[0])), ("PartComponent", ObjectPath("Win32_UserAccount", member)))));
    }

    private static string ObjectPath(string className, string name)
    {
        return $"\\\\{Machine}\\root\\cimv2:{className}.Domain=\"{Machine}\",Name=\"{name}\"";
    }

    private static IEnumerable<string[]> ReadDatabase(string path)
    {
        return File.ReadLines(path).Where(line => line.Length > 0 && !line.StartsWith('#')).Select(line => line.Split(':'));
    }
}
