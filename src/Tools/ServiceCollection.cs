using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Tools.Common
{
    /// <summary>
    /// The services of the process: added from their settings, initialized after the services
    /// they require, found by type and disposed together.
    /// </summary>
    public class ServiceCollection : IDisposable
    {
        public static ServiceCollection Instance { get; } = new ServiceCollection();

        private readonly Dictionary<Type, Service> _services = new Dictionary<Type, Service>();
        private readonly List<Service> _initialized = new List<Service>();

        /// <summary>
        /// Creates the service named by settings.Type and adds it under settings.ServiceType.
        /// </summary>
        public Service AddService(ServiceSettings settings)
        {
            var type = Type.GetType(settings.Type, true);
            var service = (Service)Activator.CreateInstance(type, settings);
            lock (_services)
            {
                _services.Add(Type.GetType(settings.ServiceType ?? settings.Type, true), service);
            }
            return service;
        }

        public T GetService<T>() where T : class
        {
            lock (_services)
            {
                return Find(typeof(T)) as T;
            }
        }

        /// <summary>
        /// The service added under this type, else the first one of this type.
        /// </summary>
        private Service Find(Type type)
        {
            return _services.TryGetValue(type, out var service)
                ? service
                : _services.Values.FirstOrDefault(s => s.GetType().IsOrInheritsFrom(type));
        }

        /// <summary>
        /// Initializes every service not yet initialized, each after the services it requires.
        /// </summary>
        public void Initialize()
        {
            lock (_services)
            {
                foreach (var service in _services.Values)
                {
                    Initialize(service);
                }
            }
        }

        private void Initialize(Service service)
        {
            if (_initialized.Contains(service))
                return;
            foreach (var requiredType in service.GetServicesRequired())
            {
                var required = Find(requiredType);
                if (required == null)
                    throw new InvalidOperationException($"{service.GetType().Name} requires {requiredType.Name}, which is not in the service collection.");
                Initialize(required);
            }
            service.Initialize();
            _initialized.Add(service);
        }

        /// <summary>
        /// Disposes the initialized services in reverse order and empties the collection.
        /// </summary>
        public void Dispose()
        {
            lock (_services)
            {
                for (int i = _initialized.Count - 1; i >= 0; i--)
                {
                    _initialized[i].Dispose();
                }
                _initialized.Clear();
                _services.Clear();
            }
        }
    }
}
