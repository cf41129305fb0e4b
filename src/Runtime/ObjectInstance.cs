using Melmedex.DataModel.Core.Definitions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System.Collections;
using Newtonsoft.Json;

namespace Melmedex.DataModel.Core.Runtime;
/// <summary>
/// Instance of an object within a <see cref="DataModelInstance"/>
/// </summary>
public class ObjectInstance
{
    public ObjectDefinition Definition { get; private set; }
    public string Id { get; private set; }
    /// <summary>
    /// A new list is built on each access, so adding or removing items does not change the
    /// definition.
    /// </summary>
    public ICollection<PropertyDefinition>? PropertyDefinitions => Definition.GetAllProperties().ToList();

    public ObjectInstance(DataModelInstance dm, string id, ObjectDefinition definition)
    {
        Id = id;
        Definition = definition;
        // DataModel must be set before the loop below, because SetPropertyValue forwards through
        // it.
        DataModel = dm;

        // Assign values
        foreach (var prop in Definition.GetAllProperties())
        {
            // Null defaults are written too, so each property gets a stored entry from the start.
            SetPropertyValue(prop.Name, prop.DefaultValue);
        }
    }

    public ObjectInstance(DataModelInstance dm, BsonDocument doc)
    {
        DataModel = dm;

        // The As* accessors throw on a missing field or a different BSON type instead of
        // converting.
        Id = doc["_id"].AsString;
        var docDef = doc["Definition"].AsBsonDocument;
        var objDef = new ObjectDefinition(docDef["Type"].AsString);

        var properties = docDef["Properties"].AsBsonArray;
        foreach(var propValue in properties)
        {
            var propDef = new PropertyDefinition();
            propDef.Name = propValue["Name"].AsString;
            propDef.Description = propValue["Description"].AsString;
            propDef.TypeName = propValue["Type"].AsString;
            objDef.AddProperty(propDef);
        }
        Definition = objDef;
    }

    public DataModelInstance DataModel { get; private set; }

    public object GetPropertyValue(string propertyName)
    {
        var propExpr = GetPropertyExpression(propertyName);
        // A stored expression value is resolved through its GetValue; for a PropertyReference this
        // reads the referenced object's property, which is resolved in the same way.
        if (propExpr is Model.Expression.IExpressionValue)
        {
            return (propExpr as Model.Expression.IExpressionValue).GetValue();
        }
        return propExpr;
    }

    public T GetPropertyValue<T>(string propertyName)
    {
        var propExpr = GetPropertyExpression(propertyName);
        if (propExpr is Model.Expression.IExpressionValue)
        {
            // Convert.ChangeType needs an IConvertible value. For example, a stored long 5 read as
            // int gives 5, while a null value gives null for reference types and throws for value
            // types.
            return (T)Convert.ChangeType((propExpr as Model.Expression.IExpressionValue).GetValue(), typeof(T));
        }
        return (T)Convert.ChangeType(propExpr, typeof(T));
    }

    public void SetPropertyValue(string propertyName, object value)
    {
        DataModel.SetPropertyValue(Id, propertyName, value);
    }

    public IEnumerable<ObjectInstance> GetAllChildren()
    {
        yield break;
    }

    public object? GetPropertyExpression(string propertyName)
    {
        return DataModel.GetPropertyValue(Id,propertyName);
    }

    public virtual BsonDocument ToDocument()
    {
        BsonDocument doc = new BsonDocument();
        // The object id becomes the MongoDB _id, which the id filters in MongoDbDataModelInstance
        // match against.
        doc.Add("_id",Id);

        BsonDocument docDef = new BsonDocument();
        docDef.Add("Type", Definition.Type);

        BsonArray bsonArray = new BsonArray();
        docDef.Add("Properties", bsonArray);

        foreach(var propDef in Definition.GetAllProperties())
        {
            BsonDocument bsonProp = new BsonDocument();
            bsonArray.Add(bsonProp);
            bsonProp.Add("Name", propDef.Name);
            bsonProp.Add("Description", propDef.Description);
            bsonProp.Add("Type", propDef.TypeName);

            if (propDef.DefaultValue != null)
            {
                // Defaults are written as indented JSON with TypeNameHandling.Auto and are kept
                // only inside the stored definition.
                var serializedDefault = Newtonsoft.Json.JsonConvert.SerializeObject(propDef.DefaultValue, Newtonsoft.Json.Formatting.Indented,
new Newtonsoft.Json.JsonSerializerSettings
{
    TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto
});
                bsonProp.Add("DefaultValue",serializedDefault);
            }
            else
            {
                // A null default is still written as an explicit BsonNull entry.
                bsonProp.Add("DefaultValue", BsonNull.Value);
            }
        }

        doc.Add("Definition", docDef);
        return doc;
    }
}
