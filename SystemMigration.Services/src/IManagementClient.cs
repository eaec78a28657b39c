/*
 * Declares interfaces for management queries and network adapters: QueryObjects runs a query in a
 * namespace and yields objects whose values are read by key, and a provider lists adapters with
 * their addresses and type.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace SystemMigration.Services;

public interface IManagementClient
{
    IEnumerable<IManagementObject> QueryObjects(string @namespace, string query);
}

public interface IManagementObject
{
    object GetValue(string key);
    T GetValue<T>(string key);
}

public interface INetworkInterface
{
    IEnumerable<IPAddress> Addresses { get; }
    NetworkInterfaceType Type { get; }
}


public interface INetworkInterfaceProvider
{
    IEnumerable<INetworkInterface> GetAllNetworkInterfaces();
}
