using System;
using System.Collections.Generic;

namespace Melmedex.Tools.Common
{
    public class ServiceSettings
    {
        /// <summary>
        /// Type of the service to create, as given by GetTypeAndAssemblyName.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Type under which the service is found in the service collection.
        /// </summary>
        public string ServiceType { get; set; }
    }

    /// <summary>
    /// A service held by the ServiceCollection, created from its settings.
    /// </summary>
    public abstract class Service : IDisposable
    {
        /// <summary>
        /// Each service keeps its own settings, of its own settings type.
        /// </summary>
        protected Service(ServiceSettings settings)
        {
        }

        /// <summary>
        /// Called once, after the services named by GetServicesRequired are initialized.
        /// </summary>
        public virtual void Initialize()
        {
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Types of the services that must be initialized before this one.
        /// </summary>
        public abstract IEnumerable<Type> GetServicesRequired();
    }
}
