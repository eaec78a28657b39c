/*
 * Names the Attributes key under which a component stores its archive root URL.
 */
namespace SystemMigration.Core.Components;

public class KnownAttributes
{
    public const string RootUrl = "RootURL";
}
