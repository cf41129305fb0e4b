using Melmedex.DataModel.Core.Definitions;

namespace Melmedex.DataModel.Core.Runtime;

/// <summary>
/// Represents an instance of a ModelObject
/// </summary>
public abstract class DataModelInstance
{
    public DataModelDefinition Definition { get; private set; }
    public string Id { get; private set; }
    /// <summary>
    /// Builds the instance with a freshly generated id; the base class does not store settings.
    /// </summary>
    public DataModelInstance(DataModelSettings settings, DataModelDefinition definition)
    : this(settings, DataModelRepository.GenerateNewId(), definition)
    {

    }

    /// <summary>
    /// Dictionary to temporarily store any context
    /// These items are not persistent across session.
    /// </summary>
    public Dictionary<string,object> RuntimeContext { get; } = new Dictionary<string,object>();

    /// <summary>
    /// Derived backends read their options from settings in their own constructors; this base keeps
    /// only the id and definition.
    /// </summary>
    public DataModelInstance(DataModelSettings settings, string id, DataModelDefinition definition)
    {
        Id = id;
        Definition = definition;
    }

    /// <summary>
    /// Creates a new instance of a specific type.
    /// An object definition must have been registered for that type beforehand.
    /// </summary>
    /// <param name="type">Name of the type</param>
    /// <returns></returns>
    public ObjectInstance CreateObjectInstance(string type)
    {
        // GetObjectByType returns null for an unregistered type, and that null is passed on to the
        // overload below.
        var objDef = Definition.GetObjectByType(type);
        return CreateObjectInstance(objDef);
    }

    /// <summary>
    /// Creates a new instance from an object definition.
    /// You don't need to register the corresponding type beforehand.
    /// </summary>
    /// <param name="definition">The object definition to create an instance of</param>
    /// <returns></returns>
    public ObjectInstance CreateObjectInstance(ObjectDefinition definition)
    {
        return CreateObjectInstance(DataModelRepository.GenerateNewId(), definition);
    }

    /// <summary>
    /// Creates an instance from a pre-defined id and a type.
    /// </summary>
    /// <param name="id">Unique id of the instance.</param>
    /// <param name="type">Type of the instance.</param>
    /// <returns></returns>
    public virtual ObjectInstance CreateObjectInstance(string id, ObjectDefinition definition)
    {
        // Backends override this to store the new object. The ObjectInstance constructor already
        // writes every default value through SetPropertyValue, before the override has stored
        // anything.
        return new ObjectInstance(this, id, definition);
    }

    /// <summary>
    /// Storage contract each backend implements; values are addressed by object id and property
    /// name.
    /// </summary>
    public abstract IEnumerable<ObjectInstance> GetAllObjects();
    public abstract ObjectInstance GetObjectById(string id);

    public abstract object GetPropertyValue(string objectId, string propertyName);
    public abstract void SetPropertyValue(string objectId, string propertyName, object val);
}
