/*
 * Holds one object type name and its property definitions in insertion order; property lookups
 * scan that list.
 */
namespace Melmedex.DataModel.Core.Definitions;

/// <summary>
/// Defines the structure of a model object type.
/// </summary>
public class ObjectDefinition
{
    public string Type { get; set; }

    private List<PropertyDefinition> _properties = new List<PropertyDefinition>();

    public ObjectDefinition(string type)
    {
        Type = type;
    }

    public IEnumerable<PropertyDefinition> GetAllProperties()
    {
        return _properties;
    }

    public PropertyDefinition GetPropertyByName(string name)
    {
        // Returns the first property whose name matches by ordinal comparison, or null when none
        // matches.
        return _properties.FirstOrDefault(p => p.Name == name);
    }

    public void AddProperty(PropertyDefinition prop)
    {
        // Names are not checked, so with a duplicate name only the earlier entry is ever found by
        // name.
        _properties.Add(prop);
    }
}
