using Microsoft.Extensions.DependencyInjection;
using SystemMigration.Services;

namespace SystemMigration.Ui
{
    public class ServiceHost
    {
    }
}
