// Stand-in for System.Management (WMI): the classes the code calls, with only the members it
// calls. Queries are answered by Wmi.cs from this machine.
using System.Collections;

namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message)
    {
    }
}

public class ManagementScope
{
    public string Path { get; }

    public ManagementScope(string path)
    {
        Path = path;
    }
}

public class ObjectQuery
{
    public string QueryString { get; protected set; }

    public ObjectQuery(string query)
    {
        QueryString = query;
    }
}

public class SelectQuery : ObjectQuery
{
    public SelectQuery(string className, string condition)
        : base($"SELECT * FROM {className}" + (string.IsNullOrEmpty(condition) ? "" : $" WHERE {condition}"))
    {
    }
}

/// <summary>A WMI object path: \\server\namespace:Class.Key="value",Key2="value".</summary>
public class ManagementPath
{
    public string Path { get; }
    public string NamespacePath { get; } = Wmi.DefaultNamespace;
    public string ClassName { get; }
    internal Dictionary<string, string> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ManagementPath(string path)
    {
        Path = path;
        var relative = path;
        var colon = path.IndexOf(':');
        var firstDot = path.IndexOf('.');
        if (colon >= 0 && (path.StartsWith(@"\\") || firstDot < 0 || colon < firstDot))
        {
            NamespacePath = Wmi.WithoutServer(path[..colon]);
            relative = path[(colon + 1)..];
        }

        var dot = relative.IndexOf('.');
        ClassName = dot < 0 ? relative : relative[..dot];
        if (dot < 0) return;
        foreach (System.Text.RegularExpressions.Match key in System.Text.RegularExpressions.Regex.Matches(
                     relative[(dot + 1)..], "(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^,]+))"))
        {
            Keys[key.Groups[1].Value] = key.Groups[2].Success ? key.Groups[2].Value : key.Groups[3].Success ? key.Groups[3].Value : key.Groups[4].Value;
        }
    }

    /// <summary>True when both paths name the same object, whatever their quoting or server part.</summary>
    internal bool SameObject(ManagementPath other)
    {
        return ClassName.Equals(other.ClassName, StringComparison.OrdinalIgnoreCase) && Keys.Count == other.Keys.Count &&
               Keys.All(key => other.Keys.TryGetValue(key.Key, out var value) && value.Equals(key.Value, StringComparison.OrdinalIgnoreCase));
    }

    public override string ToString() => Path;
}

public class ManagementBaseObject
{
    internal Dictionary<string, object?> Properties { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public virtual object? this[string propertyName]
    {
        get => Properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException($"Not found: {propertyName}");
        set => Properties[propertyName] = value;
    }
}

public class ManagementObject : ManagementBaseObject
{
    private readonly ManagementPath? _path;
    private bool _bound;

    internal ManagementObject(ManagementPath? path, Dictionary<string, object?> properties)
    {
        _path = path;
        Properties = properties;
        _bound = true;
    }

    /// <summary>Binds to the object at the path on first use; a path naming no object throws then.</summary>
    public ManagementObject(ManagementPath path)
    {
        _path = path;
    }

    public override object? this[string propertyName]
    {
        get
        {
            Bind();
            return base[propertyName];
        }
        set => base[propertyName] = value;
    }

    /// <summary>Stores a new instance made by ManagementClass.CreateInstance.</summary>
    public void Put()
    {
        // Put returns nothing in this stub and always adds the properties as a new instance,
        // unlike System.Management, where Put returns the ManagementPath of the stored object.
        Wmi.Store(_path!.NamespacePath, _path.ClassName, Properties);
    }

    private void Bind()
    {
        if (_bound) return;
        Properties = Wmi.GetInstances(_path!.NamespacePath, _path.ClassName).FirstOrDefault(instance =>
                         _path.Keys.All(key => instance.TryGetValue(key.Key, out var value) && Wmi.Matches(value, key.Value)))
                     ?? throw new ManagementException($"Not found: {_path.Path}");
        _bound = true;
    }

}

/// <summary>A WMI class, here only to create new instances of it.</summary>
public class ManagementClass
{
    private readonly ManagementPath _path;

    public ManagementClass(string path)
    {
        _path = new ManagementPath(path);
    }

    public ManagementObject CreateInstance()
    {
        return new ManagementObject(_path, new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase));
    }
}

public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
{
    private readonly List<ManagementBaseObject> _objects;

    internal ManagementObjectCollection(List<ManagementBaseObject> objects)
    {
        _objects = objects;
    }

    public int Count => _objects.Count;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Dispose does nothing in this stub, unlike System.Management, where it releases the
    /// underlying COM objects of the results.
    /// </summary>
    public void Dispose() { }
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly ManagementScope _scope;
    private readonly ObjectQuery _query;

    public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope(Wmi.DefaultNamespace), query)
    {
    }

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
    {
        _scope = scope;
        _query = query;
    }

    public ManagementObjectCollection Get()
    {
        // The objects returned here carry no path, unlike System.Management, where each search
        // result has the path of its WMI instance.
        return new ManagementObjectCollection(Wmi.Query(_scope.Path, _query.QueryString)
            .Select(properties => (ManagementBaseObject)new ManagementObject(null, properties)).ToList());
    }

    public void Dispose() { }
}
