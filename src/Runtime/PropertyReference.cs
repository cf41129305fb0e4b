/*
 * Points at one property of one object in a registered datamodel using the datamodel id, the
 * object id and the property name. It resolves the value on demand through DataModelRepository
 * each time GetValue is called.
 */
using Newtonsoft.Json;

namespace Melmedex.DataModel.Core.Runtime;

/// <summary>
/// Represents a reference to a value contained within a <see cref="DataModelInstance"/>.
/// </summary>
public class PropertyReference : Model.Expression.IExpressionValue
{
    public event EventHandler Changed;
    public event EventHandler DeleteRequested;

    public string DataModelId { get; set; }
    public string ObjectId { get; set; }
    public string PropertyName { get; set; }

    public PropertyReference()
    {

    }

    public PropertyReference(ObjectInstance data, string propertyName)
        : this(data.DataModel.Id, data.Id, propertyName)
    {
    }

    public PropertyReference(string dmId, string objectId, string propertyName)
    {
        DataModelId = dmId;
        ObjectId = objectId;
        PropertyName = propertyName;
    }

    public DataModelInstance GetDataModel()
    {
        return DataModelRepository.GetDataModelFromId(DataModelId);
    }

    public object GetValue()
    {
        // Throws NullReferenceException when the datamodel id is not registered or no object has
        // ObjectId, since both lookups return null.
        var obj = GetDataModel().GetObjectById(ObjectId);
        return obj.GetPropertyValue(PropertyName);
    }

    public void OnPropertyChanged(string name)
    {
        // Raises Changed for any name passed in; the name is not forwarded to handlers.
        Changed?.Invoke(this, new EventArgs());
    }
}
