/*
 * Implements the management-client interface on top of System.Management. Each query runs a
 * ManagementObjectSearcher in the given namespace, and every result is wrapped in a private
 * adapter that reads properties by name.
 */
using System.Linq;
using System.Management;
using System.Collections.Generic;

namespace SystemMigration.Services
{
    public class ManagementClient : IManagementClient
    {
        public IEnumerable<IManagementObject> QueryObjects(string @namespace, string query)
        {
            using var searcher = new ManagementObjectSearcher(new ManagementScope(@namespace), new ObjectQuery(query));
            using var objects = searcher.Get();

            // Wrapped now, so the searcher and its results are released before the caller enumerates them.
            return objects.Cast<ManagementBaseObject>().Select(obj => new ManagementObject(obj)).ToList();
        }

        private class ManagementObject : IManagementObject
        {
            private readonly ManagementBaseObject _managementBaseObject;

            public ManagementObject(ManagementBaseObject managementBaseObject)
            {
                _managementBaseObject = managementBaseObject;
            }

            public object GetValue(string key)
            {
                return _managementBaseObject[key];
            }

            /// <summary>
            /// Converts the raw property with Convert.ChangeType, so a stored uint can be read as
            /// long. Callers reach it only through this private class, not through the interface.
            /// </summary>
            public T GetValue<T>(string key)
            {
                return (T)Convert.ChangeType(_managementBaseObject[key], typeof(T));
            }
        }
    }
}
