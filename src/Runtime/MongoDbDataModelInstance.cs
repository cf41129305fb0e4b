/*
 * Stores a datamodel in a MongoDB collection, one document per object instance. Each document
 * keeps the object's definition under Definition and each property value under Values as a JSON
 * string carrying .NET type names. Both constructors call Initialize, which opens the collection
 * named by the connectionString, database and collection options. Object creation and property
 * reads and writes run inside FailsafeCaller.Do calls. GetAllObjects and GetObjectById query
 * directly and rebuild ObjectInstance objects from the stored documents.
 */
using Melmedex.DataModel.Core.Definitions;
using Melmedex.Tools.Common;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Linq;

namespace Melmedex.DataModel.Core.Runtime;

/// <summary>
/// Version of the datamodel that uses MongoDb as a backend service.
/// </summary>
public class MongoDbDataModelInstance : DataModelInstance
{
    DataModelSettings _settings;
    IMongoCollection<BsonDocument> _objects;
    FailsafeCaller _failsafeCaller;

    public MongoDbDataModelInstance(DataModelSettings settings, DataModelDefinition definition)
        : base(settings, definition)
    {
        Initialize(settings);
    }

    public MongoDbDataModelInstance(DataModelSettings settings, string id, DataModelDefinition definition)
        : base(settings, id, definition)
    {
        Initialize(settings);
    }

    private void Initialize(DataModelSettings settings)
    {
        _settings = settings;
        // The Dictionary indexer throws KeyNotFoundException for a missing key, so all three
        // options must be present.
        MongoClient client = new MongoClient(settings.Options["connectionString"]);
        var mongoDB = client.GetDatabase(settings.Options["database"]);
        _objects = mongoDB.GetCollection<BsonDocument>(settings.Options["collection"]);
        _failsafeCaller = new FailsafeCaller
        {
            MaxAttemptCount = 10,
            RetryInterval = TimeSpan.FromSeconds(5),
            RandomRetryInterval= true
        };
    }

    /// <summary>
    /// Empty the content of the datamodel
    /// This method should only be called from a testing context.
    /// </summary>
    public void DropDatabase()
    {
        // Opens a separate client from the stored settings and drops the whole configured
        // database, not only this collection.
        MongoClient client = new MongoClient(_settings.Options["connectionString"]);
        client.DropDatabase(_settings.Options["database"]);
    }

    public override ObjectInstance CreateObjectInstance(string id, ObjectDefinition definition)
    {
        ObjectInstance obj = base.CreateObjectInstance(id, definition);
        _failsafeCaller.Do(() =>
        {
            _objects.InsertOne(obj.ToDocument());
        });
        // The ObjectInstance constructor set the default values before the document existed.
        foreach (var prop in definition.GetAllProperties())
            obj.SetPropertyValue(prop.Name, prop.DefaultValue);

        return obj;
    }

    public override IEnumerable<ObjectInstance> GetAllObjects()
    {
        // Each call builds new ObjectInstance objects from the documents, and the rebuilt
        // definitions carry no default values.
        return _objects.Find(new BsonDocument()).ToEnumerable().Select(d => new ObjectInstance(this, d));
    }

    public override ObjectInstance GetObjectById(string id)
    {
        return _objects.Find(Builders<BsonDocument>.Filter.Eq("_id",id)).ToEnumerable().Select(d=>new ObjectInstance(this,d)).FirstOrDefault();
    }

    public override object GetPropertyValue(string objectId, string propertyName)
    {
        var filter = Builders<BsonDocument>.Filter.Eq("_id",objectId);
        // Only Values.<name> is projected (MongoDB also returns _id by default), so the returned
        // document holds at most this one value.
        var proj = Builders<BsonDocument>.Projection.Include("Values."+propertyName);
        var doc  = _failsafeCaller.Do(() =>
            _objects.Find(filter).Project(proj).FirstOrDefault()
        );

        if (doc == null)
        {
            return null;
        }

        BsonValue valuesValue = null;
        // Values is absent until some property has been written, and the key is absent when only
        // other properties were set; both cases return null.
        if (doc.TryGetValue("Values", out valuesValue))
        {
            BsonValue value = null;
            if (valuesValue.AsBsonDocument.TryGetValue(propertyName, out value))
            {
                // Returns null if the propertyValue not defined on this object
                if (value is BsonNull)
                    return null;
                // Non-null values are stored as JSON strings by SetPropertyValue, and
                // TypeNameHandling.All reads the embedded $type names to rebuild the stored .NET
                // type.
                var json = value.AsString;
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject(json, new Newtonsoft.Json.JsonSerializerSettings
                {
                    TypeNameHandling = Newtonsoft.Json.TypeNameHandling.All
                });

                return result;
            }
        }
        return null;
    }

    public override void SetPropertyValue(string objectId, string propertyName, object val)
    {
        var filter = Builders<BsonDocument>.Filter.Eq("_id", objectId);

        string json = null;
        UpdateDefinition<BsonDocument> update = null;

        // A null value is written as BsonNull rather than removing the field, and GetPropertyValue
        // maps BsonNull back to null.
        if (val != null)
        {
            json = Newtonsoft.Json.JsonConvert.SerializeObject(val, Newtonsoft.Json.Formatting.None,
            new Newtonsoft.Json.JsonSerializerSettings
            {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.All
            });

            update = Builders<BsonDocument>.Update.Set("Values." + propertyName, json);
        }
        else
        {
            update = Builders<BsonDocument>.Update.Set("Values." + propertyName, BsonNull.Value);
        }

        _failsafeCaller.Do(() =>
        {
            // UpdateOne does not upsert by default, so nothing changes when no document has this
            // id.
            _objects.UpdateOne(filter, update);
        });
    }
}
