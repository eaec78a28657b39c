using Microsoft.Extensions.DependencyInjection;

namespace SystemMigration.Services;

/// <summary>
/// The machine's clock, in local time.
/// </summary>
[Service(ServiceLifetime.Singleton)]
public class DateProvider : IDateProvider
{
    public DateTime Now => DateTime.Now;
}
