/*
 * Wraps a MongoDB client as a service that ServiceCollection builds from MongoDbServiceSettings,
 * and hands out the databases of that server. It needs no other service. The client is created
 * only in Initialize, so GetDatabase works only after the collection has initialized it.
 */
using System;
using System.Collections.Generic;
using Melmedex.Tools.Common;
using MongoDB.Driver;

namespace Melmedex.HPC.MongoDb
{
    public class MongoDbServiceSettings : ServiceSettings
    {
        public string ConnectionString { get; set; }

        public MongoDbServiceSettings()
        {
            // Both names point to MongoDbService, so GetService<MongoDbService> finds it under its
            // own type.
            Type = typeof(MongoDbService).GetTypeAndAssemblyName();
            ServiceType = typeof(MongoDbService).GetTypeAndAssemblyName();
        }
    }

    /// <summary>
    /// Service giving the MongoDB databases of the server named by its connection string.
    /// </summary>
    public class MongoDbService : Service
    {
        private readonly MongoDbServiceSettings _settings;
        private MongoClient _client;

        public MongoDbService(MongoDbServiceSettings settings) : base(settings)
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
            _client = new MongoClient(_settings.ConnectionString);
        }

        public IMongoDatabase GetDatabase(string name)
        {
            return _client.GetDatabase(name);
        }
    }
}
