namespace Melmedex.DataModel.Core.Definitions;

/// <summary>
/// Base class for all datamodel manipulated objects.
/// </summary>
public class BaseType
{
    /// <summary>
    /// Name of the datamodel type.
    /// </summary>
    public virtual string TypeName => GetType().Name;
}
