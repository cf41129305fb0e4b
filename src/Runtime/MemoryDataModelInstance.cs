/*
 * Keeps a datamodel entirely in process memory. Object instances live in one dictionary keyed by
 * object id, and their property values live in a second dictionary of per-object value containers,
 * also keyed by object id. ObjectInstance forwards its reads and writes to GetPropertyValue and
 * SetPropertyValue here. The two dictionaries are filled independently, so an id can have stored
 * values without being listed as an object.
 */
using Melmedex.DataModel.Core.Definitions;
using System.Collections.Concurrent;

namespace Melmedex.DataModel.Core.Runtime;

/// <summary>
/// First version of a datamodel instance that simply persists data in memory
/// </summary>
public class MemoryDataModelInstance : DataModelInstance
{
    public ConcurrentDictionary<string,ObjectInstance> _objects = new ConcurrentDictionary<string, ObjectInstance>();
    public ConcurrentDictionary<string, MemoryPropertiesValue> _objectsValues = new ConcurrentDictionary<string, MemoryPropertiesValue>();

    public MemoryDataModelInstance(DataModelSettings settings, DataModelDefinition definition)
        : base(settings, definition)
    {

    }

    public MemoryDataModelInstance(DataModelSettings settings, string id, DataModelDefinition definition)
        : base(settings, id, definition)
    {

    }

    public override ObjectInstance CreateObjectInstance(string id, ObjectDefinition definition)
    {
        var inst =  base.CreateObjectInstance(id, definition);
        // The object is registered only after construction, so the defaults written by the
        // ObjectInstance constructor are already in _objectsValues before it appears here. TryAdd
        // keeps the first instance when the id is already present.
        _objects.TryAdd(inst.Id, inst);

        return inst;
    }

    public override IEnumerable<ObjectInstance> GetAllObjects()
    {
        return _objects.Values;
    }

    public override ObjectInstance GetObjectById(string id)
    {
        ObjectInstance? obj = null;
        _objects.TryGetValue(id, out obj);
        return obj;
    }

    public override object GetPropertyValue(string objectId, string propertyName)
    {
        MemoryPropertiesValue? propValues = null;
        if (!_objectsValues.TryGetValue(objectId, out propValues))
        {
            // An object with no value ever set has no container, so each of its properties reads
            // as null.
            return null;
        }
        return propValues.GetValue(propertyName);
    }

    public override void SetPropertyValue(string objectId, string propertyName, object val)
    {
        MemoryPropertiesValue? propValues = null;
        if (!_objectsValues.TryGetValue(objectId, out propValues))
        {
            propValues = new MemoryPropertiesValue();
            // Another thread may have added the object's values first: use that container.
            if (!_objectsValues.TryAdd(objectId, propValues))
                propValues = _objectsValues[objectId];
        }

        propValues.SetValue(propertyName, val);
    }
}

public class MemoryPropertiesValue
{
    public object GetValue(string name)
    {
        object? value = null;
        Values.TryGetValue(name,out value);
        return value;
    }

    public void SetValue(string name, object value)
    {
        if (!Values.ContainsKey(name))
        {
            Values.TryAdd(name, value);
        }
        else
        {
            Values[name] = value;
        }
    }

    /// <summary>
    /// Maps property names to values for one object; a null value is kept as an entry rather than
    /// removed.
    /// </summary>
    public ConcurrentDictionary<string, object> Values = new ConcurrentDictionary<string, object>();
}
