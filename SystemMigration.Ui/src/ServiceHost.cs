using Microsoft.Extensions.DependencyInjection;
using SystemMigration.Services;
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using SystemMigration.Analytics;
using SystemMigration.Core;

namespace SystemMigration.Ui
{
    /// <summary>
    /// The composition root: every [Service] class under its own type and its interfaces (one
    /// instance behind all of them for a singleton), the analytics client, logging, the profiler and
    /// the view models (each panel once; a reconnecting or web window new each time it opens).
    /// </summary>
    public class ServiceHost : IDisposable
    {
        private readonly ServiceProvider _provider;

        public ServiceHost()
        {
            IServiceCollection services = new ServiceCollection();
            services.AddLogging(logging => logging.AddSimpleConsole(console => console.SingleLine = true));

            Assembly[] assemblies = { typeof(ServiceAttribute).Assembly, typeof(ISystemProfiler).Assembly, typeof(ServiceHost).Assembly };
            foreach (Type type in assemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                if (type.GetCustomAttribute<ServiceAttribute>() is not { } service)
                {
                    continue;
                }

                services.Add(new ServiceDescriptor(type, type, service.Lifetime));
                foreach (Type contract in type.GetInterfaces().Where(i => i.Namespace?.StartsWith("SystemMigration") == true))
                {
                    services.Add(new ServiceDescriptor(contract, provider => provider.GetRequiredService(type), service.Lifetime));
                }
            }

            services.AddSingleton<IEventRepository, EventRepository>();
            services.AddSingleton<IAnalyticsClient, AnalyticsClient>();
            services.AddSingleton<ISystemProfiler, SystemProfiler>();

            services.AddSingleton<MainWindowViewModel>();
            foreach (Type panel in typeof(ServiceHost).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(PanelViewModel)) && !t.IsAbstract))
            {
                services.AddSingleton(panel);
            }
            services.AddTransient<ReconnectingViewModel>();
            services.AddTransient<WebContentViewModel>();

            _provider = services.BuildServiceProvider();
            SystemMigration.Core.Analytics.Client = Get<IAnalyticsClient>();
        }

        public T Get<T>() => _provider.GetRequiredService<T>();

        public void Dispose() => _provider.Dispose();
    }
}
