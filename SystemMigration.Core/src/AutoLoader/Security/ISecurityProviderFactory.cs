/*
 * Declares one method that creates and returns an ISecurityProvider.
 */
namespace SystemMigration.Core.AutoLoader.Security;

public interface ISecurityProviderFactory
{
    ISecurityProvider CreateSecurityProvider();
}
