/*
 * Caches arbitrary objects under string names in one named DataStore, and each entry records when
 * it was stored and how long it stays valid. Initialize must run before any other call: it
 * resolves the store from DataStoreService and starts a repeating timer that deletes expired
 * entries. The timer's period equals the default validity. Reads report expired entries as misses
 * but still hand back their data.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Tools.Common;
using System.Timers;


namespace Melmedex.DataModel.Core
{
    public class CacheData
    {
        public CacheData()
        {
        }

        public CacheData(string name, object data, TimeSpan validityDuration)
        {
            Id = name;
            Data = data;
            ValidityDuration = validityDuration;
        }

        /// <summary>
        /// Defaults to construction time in UTC; adding ValidityDuration to it gives the expiry
        /// instant that both RetrieveData and CleanObsoleteData check.
        /// </summary>
        public DateTime StoreDate { get; set; } = DateTime.UtcNow;
        [BsonId]
        public string Id { get; set; }
        public object Data { get; set; }
        public TimeSpan ValidityDuration { get; set; }
    }

    public class CacheServiceSettings:ServiceSettings
    {
        /// <summary>
        /// 21600 seconds is six hours, used both as the default entry lifetime and as the cleanup
        /// timer period.
        /// </summary>
        public int DefaultValidityDurationInSeconds { get; set; } = 21600;

        public CacheServiceSettings()
        {
            Type = typeof(CacheService).GetTypeAndAssemblyName();
            ServiceType = typeof(CacheService).GetTypeAndAssemblyName();
        }

        public string DataStoreName { get; set; }
    }


    public class CacheService : Service
    {
        protected CacheServiceSettings _settings;
        protected DataStore _store;
        protected Timer _timer;

        public CacheService(CacheServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }

        public override IEnumerable<Type> GetServicesRequired()
        {
            yield return typeof(DataStoreService);
        }

        public override void Initialize()
        {
            base.Initialize();
            // The dictionary indexer throws if DataStoreName names no store that DataStoreService
            // created.
            _store = ServiceCollection.Instance.GetService<DataStoreService>().DataStores[_settings.DataStoreName];

            // Converts seconds to the milliseconds System.Timers.Timer expects, for example 21600
            // * 1000 = 21,600,000 ms. The setting must stay below about 2,147,483 seconds for this
            // int product to fit.
            _timer = new System.Timers.Timer(_settings.DefaultValidityDurationInSeconds*1000);
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = true;
            _timer.Enabled = true;

        }

        public override void Dispose()
        {
            base.Dispose();
            // Dispose expects Initialize to have run, because _timer is only created there.
            _timer.Dispose();
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            CleanObsoleteData();
        }



        public void StoreData(string name, object data)
        {
            StoreData(name, data, TimeSpan.FromSeconds(_settings.DefaultValidityDurationInSeconds));
        }

        public void StoreData(string name, object data, TimeSpan validityDuration)
        {
            _store.StoreObject(name, new CacheData(name, data, validityDuration));
        }

        public void UpdateData(string name, object data)
        {
            
            var cacheData = _store.GetObjectById<CacheData>(name);
            // A name never stored, or already cleaned out, is stored anew with the default validity.
            if (cacheData == null)
            {
                StoreData(name, data);
                return;
            }
            // Refreshing StoreDate restarts the validity window, while the entry keeps the
            // ValidityDuration it was first stored with.
            cacheData.StoreDate = DateTime.UtcNow;
            cacheData.Data = data;
            
            _store.UpdateObject(name, cacheData);
        }


        public bool RetrieveData(string name, out object data)
        {
            var cacheData = _store.GetObjectById<CacheData>(name);

            if (cacheData == null)
            {
                data = null;
                return false;
            }
            else
            {
                // Data is assigned before the expiry check, so an expired entry returns false with
                // its stale data still in the out parameter. For example, an entry stored at 10:00
                // with six hours' validity and read at 16:01 gives false plus its data.
                data = cacheData.Data;
                // Validate for obsolsecence
                if (cacheData.StoreDate.Add(cacheData.ValidityDuration) < DateTime.UtcNow)
                {
                   
                    return false;
                }
                else
                    return true;
            }
        }

        public void CleanObsoleteData()
        {
            // Ids are collected first and deleted afterwards, so the store is not modified while
            // GetAllObjects is still being enumerated.
            var idsToRemove = new List<string>();
            foreach(var cacheData in _store.GetAllObjects<CacheData>().Where(cd => cd.StoreDate.Add(cd.ValidityDuration) < DateTime.UtcNow))
            {
                idsToRemove.Add(cacheData.Id);
            }
            foreach(var id in idsToRemove)
            {
                _store.DeleteObject(id);
            }
        }

    }
}
