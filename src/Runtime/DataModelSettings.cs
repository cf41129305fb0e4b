using Melmedex.Tools.Common;

namespace Melmedex.DataModel.Core.Runtime;

/// <summary>
/// Container for datamodel settings.
/// It's main purpose is to facilitate the serialization / deserialization of datamodel definitions.
/// </summary>
public class DataModelSettings
{
    /// <summary>
    /// Defaults to the in-memory backend; CreateDataModel instantiates whatever type this string
    /// names.
    /// </summary>
    public string Type { get; set; } = TypeExtensions.GetTypeAndAssemblyName(typeof(Runtime.MemoryDataModelInstance));
    public Dictionary<string, string> Options { get; set; } = new Dictionary<string, string>();
}
