/*
 * Runs a query in a named management namespace and returns wrapped results.
 */
using System.Collections.Generic;

namespace SystemMigration.Core.Os
{
    public interface IManagementClient
    {
        IEnumerable<IManagementObject> QueryObjects(string @namespace, string query);
    }
}
