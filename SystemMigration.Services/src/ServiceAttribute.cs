using Microsoft.Extensions.DependencyInjection;

namespace SystemMigration.Services;

/// <summary>
/// Marks a class for the composition root, which registers it under its interfaces with this
/// lifetime.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class ServiceAttribute : Attribute
{
    public ServiceLifetime Lifetime { get; }

    public ServiceAttribute(ServiceLifetime lifetime)
    {
        Lifetime = lifetime;
    }
}
