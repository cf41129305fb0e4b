using Melmedex.Tools.Common;
using Melmedex.HPC.MongoDb;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.DataModel.Core
{
    public class TimeRange
    {
        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public bool AcceptMinValue { get; set; } = false;
    }

    /// <summary>
    /// Class representing a MongoDB search filter.
    /// </summary>
    public class MongoDbSearchFilter : SearchFilter
    {
        public FilterDefinition<BsonDocument> Filter { get; set; }
    }

    public class MongoDbDataStoreSettings : DataStoreSettings
    {
        public ConventionType Convention { get; set; } = ConventionType.Standard;

        public MongoDbDataStoreSettings()
        {
            this.Type = typeof(MongoDbDataStore).GetTypeAndAssemblyName();
        }

        public string ConnectionString { get; set; }

        public string Database { get; set; }

        public string Collection { get; set; }

        public string BaseType { get; set; }
    }

    /// <summary>
    /// Class representing a data store in MongoDB.
    /// </summary>
    /// <seealso cref="DataStore" />
    public class MongoDbDataStore : DataStore
    {
        private FailsafeCaller _failsafeCaller;
        private IMongoCollection<BsonDocument> _objects = null;
        private MongoDbDataStoreSettings _mongoSettings = null;

        public MongoDbDataStore(MongoDbDataStoreSettings settings) : base(settings)
        {
            _mongoSettings = settings;
            if (settings.Convention == ConventionType.AssemblyQualifiedName)
            {
                var baseType = Type.GetType(settings.BaseType);
                // The convention is registered once per base type for the whole process, since
                // BsonSerializer is static; several stores with the same BaseType would otherwise
                // clash.
                if (!BsonSerializer.IsTypeDiscriminated(baseType))
                {
                    try
                    {
                        BsonSerializer.RegisterDiscriminatorConvention(
                            baseType,
                            new AssemblyQualifiedNameDiscriminatorConvention());
                    }
                    catch(BsonSerializationException e)
                    {
                        // Not great, but necessary    
                        if (!e.Message.Contains("There is already a discriminator convention registered for type"))
                            throw;
                    }
                    
                }
            }
            // Up to 10 attempts about 5 seconds apart, randomised, so a persistent failure can
            // block a write for around 45 seconds or more.
            _failsafeCaller = new FailsafeCaller()
            {
                MaxAttemptCount = 10,
                RetryInterval = TimeSpan.FromSeconds(5),
                RandomRetryInterval = true
            };
        }

        private void CheckIdNotNull(string objectId)
        {
            if (objectId == null)
                throw new ArgumentNullException(nameof(objectId));
        }

        private IMongoCollection<BsonDocument> Objects
        {
            get
            {
                // Resolved on first use so the store can be built before the MongoDbService is
                // registered. The unsynchronised check may create the collection handle twice
                // under concurrent first use.
                if (_objects == null)
                {
                    var mongoService = ServiceCollection.Instance.GetService<MongoDbService>();
                    var database = mongoService.GetDatabase(_mongoSettings.Database);
                    _objects = database.GetCollection<BsonDocument>(_mongoSettings.Collection);
                }
                return _objects;
            }
        }

        /// <summary>
        /// Clears the current data store.
        /// </summary>
        public override void Clear()
        {
            Objects.DeleteMany(new BsonDocument());
        }

        /// <summary>
        /// Gets the object by identifier.
        /// </summary>
        /// <param name="objectId">The object identifier.</param>
        /// <returns>
        /// The object for the corresponding identifier if it exists, null if not.
        /// </returns>
        public override object GetObjectById(string objectId, Type type)
        {
            CheckIdNotNull(objectId);
            var filter = Builders<BsonDocument>.Filter.Eq("_id", objectId);
            var document = Objects.Find(filter).FirstOrDefault();
            if (document == null)
            {
                return null;
            }
            var obj = BsonSerializer.Deserialize(document, type);
            return obj;
        }

        /// <summary>
        /// Stores the specified object under the given identifier.
        /// </summary>
        /// <param name="objectId">The object identifier.</param>
        /// <param name="obj">The object to be stored.</param>
        public override void StoreObject(string objectId, object obj)
        {
            // Store and update share one upsert, so storing an existing id replaces the whole
            // document.
            UpdateObject(objectId, obj);
        }

        public int UpdateMaxAttemptCount
        {
            get => _failsafeCaller.MaxAttemptCount;
            set => _failsafeCaller.MaxAttemptCount = value;
        }

        /// <summary>
        /// Updates the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        public override void UpdateObject(string objectId, object obj)
        {
            CheckIdNotNull(objectId);
            BsonDocument doc = obj.ToBsonDocument();
            // An _id produced by serialisation wins over objectId, yet the filter still uses
            // objectId; if they differ the upsert may fail or write a document under another id.
            if (!doc.Contains("_id"))
                doc.Add("_id", objectId);
            var filter = Builders<BsonDocument>.Filter.Eq("_id", objectId);
            // ReplaceOne with upsert is idempotent, so retrying after a partial failure does not
            // duplicate the document.
            _failsafeCaller.Do(() => { Objects.ReplaceOne(filter, doc, new UpdateOptions { IsUpsert = true }); });
        }

        private FilterDefinition<BsonDocument> CreateFilterForProp(string propName, object value)
        {
            FilterDefinition<BsonDocument> filter = null;

            // If the value is a time range, the filter uses greater than and less than the range limits
            if (value is TimeRange)
            {
                // Gets the time range
                var timeRange = value as TimeRange;
                FilterDefinition<BsonDocument> timeFilter = null;
                FilterDefinition<BsonDocument> timeFilter2 = null;

                // Creates the time filter
                if (timeRange.StartTime.HasValue)
                    timeFilter = Builders<BsonDocument>.Filter.Gt(propName, timeRange.StartTime.Value);
                if (timeRange.EndTime.HasValue)
                    timeFilter2 = Builders<BsonDocument>.Filter.Lt(propName, timeRange.EndTime.Value);

                if (timeFilter == null)
                    filter = timeFilter2;
                else if (timeFilter2 == null)
                    filter = timeFilter;
                else
                {
                    // Combines the filters into an and operation
                    filter = Builders<BsonDocument>.Filter.And(timeFilter, timeFilter2);
                }
                // Lets documents holding DateTime.MinValue, used as an unset time, match as well.
                // If no bound was set, only those documents match.
                if (timeRange.AcceptMinValue)
                {
                    var minValueFilter = Builders<BsonDocument>.Filter.Eq(propName, DateTime.MinValue);
                    filter = filter == null ? minValueFilter : Builders<BsonDocument>.Filter.Or(filter, minValueFilter);
                }
            }
            else if (value is Enum)
            {
                // Enums are compared as their names, matching how UpdateProperty and the list
                // operations write them.
                filter = Builders<BsonDocument>.Filter.Eq(propName, value.ToString());
            }
            else
                filter = Builders<BsonDocument>.Filter.Eq(propName, value);
            return filter;
        }

        private IEnumerable<Object> DeserializeDocuments(IEnumerable<BsonDocument> bsonDocuments, Type wantedType)
        {
            // LookupClassMap is called for its side effect of mapping wantedType before
            // deserialising.
            BsonClassMap.LookupClassMap(wantedType);
            foreach (var bsonDocument in bsonDocuments)
            {
                object wantedObj = null;
                try
                {
                    // Deserialising as Object lets the stored discriminator pick the concrete
                    // type, so documents of other types are read and then dropped.
                    var obj = BsonSerializer.Deserialize(bsonDocument, typeof(Object));
                    var type = obj.GetType();

                    if (type.IsOrInheritsFrom(wantedType))
                    {
                        wantedObj = obj;
                    }
                }
                // The deserialization failed, meaning that it can't be deserialized into an object of the wanted type.
                // This is a wanted behavior, hence the empty catch.
                catch { }
                if (wantedObj != null)
                {
                    yield return wantedObj;
                }
            }
        }

        /// <summary>
        /// Creates a search filter given a property name and value.
        /// </summary>
        /// <param name="propName">Name of the property.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public override SearchFilter CreateSearchFilter(string propName, object value, Type type)
        {
            return new MongoDbSearchFilter { Filter = CreateFilterForProp(propName, value) };
        }

        /// <summary>
        /// Creates a search filter given two property names and values.
        /// </summary>
        /// <param name="propName">Name of the first property.</param>
        /// <param name="value">The first value.</param>
        /// <param name="propName2">Name of the second property.</param>
        /// <param name="value2">The second value.</param>
        /// <returns></returns>
        public override SearchFilter CreateSearchFilter(string propName, object value, string propName2, object value2, Type type)
        {
            var filter1 = CreateFilterForProp(propName, value);
            var filter2 = CreateFilterForProp(propName2, value2);
            var filter = Builders<BsonDocument>.Filter.And(filter1, filter2);
            return new MongoDbSearchFilter { Filter = filter };
        }

        /// <summary>
        /// Searches this data store with a specific filter.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <returns></returns>
        public override IEnumerable<object> Search(SearchFilter filter, Type type)
        {
            // Find is lazy and deserialisation is deferred, so the retry covers building the query
            // only; errors while reading results are not retried.
            return _failsafeCaller.Do(() =>
            {
                var result = Objects.Find((filter as MongoDbSearchFilter).Filter).ToEnumerable();
                return DeserializeDocuments(result, type);
            });
        }

        /// <summary>
        /// Deletes the object with the specified identifier.
        /// </summary>
        /// <param name="objectId">Object's identifier.</param>
        public override void DeleteObject(string objectId)
        {
            CheckIdNotNull(objectId);
            var filter = Builders<BsonDocument>.Filter.Eq("_id", objectId);
            _failsafeCaller.Do(() => { Objects.DeleteOne(filter); });
        }

        public override void DeleteObjects(SearchFilter filter)
        {
            _failsafeCaller.Do(() => { Objects.DeleteMany((filter as MongoDbSearchFilter).Filter); });
        }

        /// <summary>
        /// Gets all objects of a determined inherited type.
        /// </summary>
        /// <param name="type">The type of objects we want to return</param>
        /// <returns>
        /// A list of every object of the given type.
        /// </returns>
        public override IEnumerable<object> GetAllObjects(Type type)
        {
            var result = Objects.Find(Builders<BsonDocument>.Filter.Empty).ToEnumerable();
            return DeserializeDocuments(result, type);
           
        }

        public override EnumerableSegment GetAllObjects(Type type, int? count, IDictionary<string, object> filters,
            SortOrder sortOrder = SortOrder.Ascending, string continuousToken = null)
        {
            var mongoFilters = Builders<BsonDocument>.Filter.Empty;
            if (filters != null)
            {
                // Builds a mongo filter given the filters
                foreach (var filter in filters)
                {
                    var subfilter = CreateFilterForProp(filter.Key, filter.Value);
                    // Filters are combined with And starting from the empty filter, so no filters
                    // matches every document in the collection.
                    mongoFilters = Builders<BsonDocument>.Filter.And(mongoFilters, subfilter);
                }
            }
            if (continuousToken != null)
            {
                FilterDefinition<BsonDocument> subfilter;
                switch (sortOrder)
                {
                    case SortOrder.Ascending:
                        // The token is the last _id of the previous page, so the next page starts
                        // strictly after it in the current sort direction.
                        subfilter = Builders<BsonDocument>.Filter.Gt("_id", continuousToken);
                        break;
                    case SortOrder.Descending:
                        subfilter = Builders<BsonDocument>.Filter.Lt("_id", continuousToken);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                mongoFilters = Builders<BsonDocument>.Filter.And(subfilter, mongoFilters);
            }

            SortDefinition<BsonDocument> sort;
            switch (sortOrder)
            {
                case SortOrder.Ascending:
                    sort = Builders<BsonDocument>.Sort.Ascending("_id");
                    break;
                case SortOrder.Descending:
                    sort = Builders<BsonDocument>.Sort.Descending("_id");
                    break;
                default:
                    throw new NotImplementedException();
            }
          
            // A null count adds no limit.
            var result = Objects.Find(mongoFilters)
                                 .Sort(sort)
                                 .Limit(count).ToEnumerable();
            return new EnumerableSegment
            {
                Collection = DeserializeDocuments(result, type),
                ContinuousToken = result.Any() ? result.Last()["_id"].AsString : null
            };

        }

        public override void UpdateProperty(string objectId, string propName, object value)
        {
            CheckIdNotNull(objectId);
            var filter = Builders<BsonDocument>.Filter.Eq("_id", objectId);
            object valueToStore = value;
            if (value is Enum)
            {
                valueToStore = value.ToString();
            }
            var update = Builders<BsonDocument>.Update.Set(propName, valueToStore);
            // An unknown id matches nothing and the update is a silent no-op.
            _failsafeCaller.Do(() => { Objects.UpdateOne(filter, update); });
        }

        public override void PushToPropertyList<T>(string objectId, string propName, T value)
        {
            CheckIdNotNull(objectId);
            var filter = Builders<BsonDocument>.Filter.Eq("_id", objectId);
            object valueToStore = value;
            if (value is Enum)
            {
                valueToStore = value.ToString();
            }
            var update = Builders<BsonDocument>.Update.Push(propName, valueToStore);
            // Push appends even when the value is present, so repeated retries after a partial
            // failure can add duplicates.
            _failsafeCaller.Do(() => { Objects.UpdateOne(filter, update); });
        }

        public override void PullFromPropertyList<T>(string objectId, string propName, T value)
        {
            CheckIdNotNull(objectId);
            var filter = Builders<BsonDocument>.Filter.Eq("_id", objectId);
            object valueToStore = value;
            if (value is Enum)
            {
                valueToStore = value.ToString();
            }
            // Pull removes every equal element, unlike the in-memory store, which removes the
            // first only.
            var update = Builders<BsonDocument>.Update.Pull(propName, valueToStore);
            _failsafeCaller.Do(() => { Objects.UpdateOne(filter, update); });
        }

        public override long Count()
        {
            return _failsafeCaller.Do(() =>
            {
                // An estimate from collection metadata, counting documents of every type; it may
                // differ from an exact count.
                return Objects.EstimatedDocumentCount();
            });
        }
    }
}
