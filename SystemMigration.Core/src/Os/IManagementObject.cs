/*
 * Reads a named property from one management query result.
 */
namespace SystemMigration.Core.Os
{
    public interface IManagementObject
    {
        object GetValue(string key);
    }
}
