/*
 * Builds and holds the named DataStore instances described by its settings, keyed by name in a
 * concurrent dictionary that dependent services such as the cache read from. Each store's class is
 * resolved from the assembly-qualified type name in its settings and constructed with that
 * settings object as its only argument. Asking for a name that already exists returns the existing
 * store unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Melmedex.Tools.Common;

namespace Melmedex.DataModel.Core
{
    public class DataStoreServiceSettings:ServiceSettings
    {
        public Dictionary<string, DataStoreSettings> DataStores = new Dictionary<string, DataStoreSettings>();

        public DataStoreServiceSettings()
        {
            Type = typeof(DataStoreService).GetTypeAndAssemblyName();
            ServiceType = typeof(DataStoreService).GetTypeAndAssemblyName();
        }
    }
    public class DataStoreService:Service
    {
        private DataStoreServiceSettings _settings;
        public ConcurrentDictionary<string, DataStore> DataStores { get; } = new ConcurrentDictionary<string, DataStore>();

        public DataStoreService(DataStoreServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }

        public override IEnumerable<Type> GetServicesRequired()
        {
            yield break;
        }

        public override void Initialize()
        {
            base.Initialize();

            Create(_settings.DataStores);

        }

        public DataStore Create(string name, DataStoreSettings settings)
        {
            if (DataStores.ContainsKey(name))
            {
                return DataStores[name];
            }
            else
            {
                // The named type needs a constructor taking its settings object, and the "as" cast
                // yields null for a type that does not derive from DataStore.
                var type = Type.GetType(settings.Type);
           
                var inst = Activator.CreateInstance(type, settings) as DataStore;
  
                DataStores.TryAdd(name, inst);
                return inst;
            }
        }


        public void Create(Dictionary<string, DataStoreSettings> settings)
        {
            foreach(var kv in settings)
            {
                Create(kv.Key, kv.Value);
            }
        }

    }
}
