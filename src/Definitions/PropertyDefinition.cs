using System.Collections.Concurrent;

namespace Melmedex.DataModel.Core.Definitions;

/// <summary>
/// Defines how a Model object property will behave.
/// </summary>
public class PropertyDefinition
{
    /// <summary>
    /// Name of the property. Must be unique for a specific object.
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// Some structured text describing the property.
    /// </summary>
    public string Description { get; set; }
    /// <summary>
    /// Name of the datamodel type of the property.
    /// </summary>
    public string TypeName { get; set; }

    /// <summary>
    /// Parent property for this property
    /// </summary>
    public PropertyDefinition? Parent { get; set; }

    /// <summary>
    /// Child properties
    /// </summary>
    public ICollection<PropertyDefinition> Children
    {
        // Returns a new list on each call, so adding to it does not add a child; use AddChild.
        get { return _properties.Values.ToList(); }
    }

    public object? DefaultValue { get; set; }

    private ConcurrentDictionary<string, PropertyDefinition> _properties = new ConcurrentDictionary<string, PropertyDefinition>();

    public PropertyDefinition()
    {
    }

    public PropertyDefinition(string name, string description, string typeName, object? defaultValue = null)
      : this()
    {
        Name = name;
        Description = description;
        TypeName = typeName;
        Parent = null;
        DefaultValue = defaultValue;
    }

    public void AddChild(PropertyDefinition child)
    {
        // A child whose Name is already present is not stored, but its Parent is still set to this
        // property on the next line.
        _properties.TryAdd(child.Name, child);
        child.Parent = this;
    }
}
