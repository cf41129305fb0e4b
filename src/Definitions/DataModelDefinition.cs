using System.Collections.Concurrent;

namespace Melmedex.DataModel.Core.Definitions;

/// <summary>
/// Root object defining the structure of a datamodel.
/// </summary>
public class DataModelDefinition
{    
    /// <summary>
    /// The name of the datamodel definition.
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// The datamodel settings which control the datamodel backend service.
    /// </summary>
    public Melmedex.DataModel.Core.Runtime.DataModelSettings Settings { get; private set; }

    /// <summary>
    /// Object definitions keyed by their Type name; each name holds at most one definition.
    /// </summary>
    ConcurrentDictionary<string, ObjectDefinition> _objects = new ConcurrentDictionary<string, ObjectDefinition>();

    public DataModelDefinition(Melmedex.DataModel.Core.Runtime.DataModelSettings settings, string name)
    {
        Settings = settings;
        Name = name;
    }

    /// <summary>
    /// Returns all object definitions contained withits datamodel definition
    /// </summary>
    /// <returns>Collection of Object Definitions</returns>
    public IEnumerable<ObjectDefinition> GetAllObjects()
    {
        // ConcurrentDictionary.Values is a snapshot, so definitions registered later do not appear
        // in a collection already returned.
        return _objects.Values;
    }

    /// <summary>
    /// Returns all object definition types contained within its datamodel definition
    /// </summary>
    /// <returns>Collection of Object definition types</returns>
    public IEnumerable<string> GetAllTypes()
    {
        return _objects.Keys;
    }

    /// <summary>
    /// Retrieve an object definition for a specific type.
    /// </summary>
    /// <param name="type">Type of the object definition</param>
    /// <returns>an object definition.</returns>
    public ObjectDefinition GetObjectByType(string type)
    {
        ObjectDefinition? definition = null;
        // An unknown type leaves definition null, so callers get null rather than an exception.
        _objects.TryGetValue(type, out definition);
        return definition;
    }

    /// <summary>
    /// Register an object definition.
    /// </summary>
    /// <param name="def"></param>
    public void RegisterObjectDefinition(ObjectDefinition def)
    {
        // TryAdd keeps the first definition registered for a type; a later one with the same Type
        // is silently ignored.
        _objects.TryAdd(def.Type, def);
    }
}
