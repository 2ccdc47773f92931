// Stand-in for Melmedex.Tools.Common, the maker's service host (not served by any registry).
// ServiceCollection.StartAsync does the host's part: it creates the services from their settings
// and initializes each after the services that it requires.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Melmedex.Tools.Common
{
    public class ServiceSettings
    {
        public string Type { get; set; }
        public string ServiceType { get; set; }
    }

    public abstract class Service : IDisposable
    {
        protected Service(ServiceSettings settings)
        {
        }

        public virtual IEnumerable<Type> GetServicesRequired()
        {
            yield break;
        }

        public virtual Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        public virtual void Dispose()
        {
        }
    }

    public class ServiceCollection
    {
        readonly Dictionary<string, Service> _services = new Dictionary<string, Service>();

        public static ServiceCollection Instance { get; private set; }

        // For the host: creates each service through the constructor that takes its settings,
        // registers it under its ServiceType (else its Type), then initializes them in dependency order.
        public static async Task<ServiceCollection> StartAsync(IEnumerable<ServiceSettings> settingsList)
        {
            var collection = new ServiceCollection();
            foreach (var settings in settingsList)
            {
                var service = (Service)Activator.CreateInstance(System.Type.GetType(settings.Type, true), settings);
                collection._services[settings.ServiceType ?? settings.Type] = service;
            }
            Instance = collection;

            var initialized = new HashSet<Service>();
            foreach (var service in collection._services.Values.ToList())
            {
                await collection.InitializeAsync(service, initialized);
            }
            return collection;
        }

        async Task InitializeAsync(Service service, HashSet<Service> initialized)
        {
            if (!initialized.Add(service))
                return;

            foreach (var type in service.GetServicesRequired())
            {
                var required = TryGetService(type.GetTypeAndAssemblyName());
                if (required == null)
                    throw new InvalidOperationException($"{service.GetType().Name} requires the service {type.FullName}, which is not configured.");
                await InitializeAsync(required, initialized);
            }
            await service.InitializeAsync();
        }

        public T GetService<T>() where T : Service
        {
            return TryGetService<T>();
        }

        public T TryGetService<T>() where T : Service
        {
            return TryGetService(typeof(T).GetTypeAndAssemblyName()) as T;
        }

        public Service TryGetService(string typeAndAssemblyName)
        {
            _services.TryGetValue(typeAndAssemblyName, out var service);
            return service;
        }
    }

    public static class TypeExtensions
    {
        public static string GetTypeAndAssemblyName(this Type type)
        {
            return $"{type.FullName}, {type.Assembly.GetName().Name}";
        }
    }

    public class ExternalUrisServiceSettings : ServiceSettings
    {
        public ExternalUrisServiceSettings()
        {
            Type = typeof(ExternalUrisService).GetTypeAndAssemblyName();
        }

        public Dictionary<string, string> Uris { get; set; } = new Dictionary<string, string>();
    }

    public class ExternalUrisService : Service
    {
        readonly ExternalUrisServiceSettings _settings;

        public ExternalUrisService(ExternalUrisServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }

        public string TryGetUri(string name)
        {
            _settings.Uris.TryGetValue(name, out var uri);
            return uri;
        }
    }
}
