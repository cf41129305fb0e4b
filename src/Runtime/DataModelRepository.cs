using Melmedex.DataModel.Core.Definitions;
using System.Collections.Concurrent;
using System.Reflection;

namespace Melmedex.DataModel.Core.Runtime;

/// <summary>
/// Main object for handling datamodel instances and definitions.
/// </summary>
public static class DataModelRepository
{
    /// <summary>
    /// Process-wide registries shared by every datamodel; the static constructor fills the types
    /// and converters before first use.
    /// </summary>
    static ConcurrentDictionary<string, TypeDefinition> _typeDefinitions = new ConcurrentDictionary<string, TypeDefinition>();
    /// <summary>
    /// Converters are keyed by the (from, to) type-name pair. Only direct pairs are looked up,
    /// never chained, so "string" to "long" needs its own entry.
    /// </summary>
    static ConcurrentDictionary<Tuple<string,string>,Func<object,object>> _typeConverters = 
        new ConcurrentDictionary<Tuple<string,string>,Func<object,object>>();

    static ConcurrentDictionary<string,DataModelDefinition> _dataModelDefinitions = new ConcurrentDictionary<string,DataModelDefinition>();
    static ConcurrentDictionary<string, DataModelInstance> _dataModelInstances = new ConcurrentDictionary<string, DataModelInstance>();

    /// <summary>
    /// Order matters: RegisterType resolves baseType and elementType by name at once and throws on
    /// a missing name, so "object" must come before every type that names it.
    /// </summary>
    static DataModelRepository()
    {
        //default types
        RegisterType("object", "Represents any value.", null, typeof(object));
        // core primitive datamodel types
        RegisterType("int", "Represents an integer value.", "object",typeof(Int32));
        RegisterType("uint", "Represents an unsigned integer value.", "object",typeof(UInt32));
        RegisterType("long", "Represents a long integer value.", "object",typeof(Int64));
        RegisterType("ulong", "Represents an unsigned long integer value.", "object",typeof(UInt64));
        RegisterType("bool", "Represents a boolean value.", "object",typeof(bool));
        RegisterType("double", "Represents a double floating-point value.", "object",typeof(double));
        RegisterType("string", "Represents a string value.", "object",typeof(string));
        RegisterType("dateTime", "Represents a date/time value.", "object", typeof(System.DateTime));
        // The element type resolves to the "object" definition registered above.
        RegisterType("object[]", "Represents enumerable value.", "object", typeof(System.Collections.IEnumerable), "object");
        RegisterType("BaseType", "Represents a date/time value.", "object", typeof(BaseType));

        //converters
        RegisterTypeConverter("string", "int", val => Int32.Parse(val as string));
        RegisterTypeConverter("string", "bool", val => Boolean.Parse(val as string));
        RegisterTypeConverter("string", "double", val => Double.Parse(val as string));
        RegisterTypeConverter("string", "dateTime", val => System.DateTime.Parse(val as string));

        RegisterTypeConverter("int", "string", val => val.ToString());
        RegisterTypeConverter("bool", "string", val => val.ToString());
        RegisterTypeConverter("double", "string", val => val.ToString());
        RegisterTypeConverter("dateTime", "string", val => val.ToString());

        RegisterType("dataModelObject", "Represents an object instance", "object", typeof(ObjectInstance));
        // Has no internal type, so conversions walk its BaseType up to "string" before a converter
        // is looked up.
        RegisterType("dataModelObjectType", "Represents an object type", "string");

        //base type converter
        RegisterTypeConverter("BaseType", "string", (obj)=>
        {
            // Uses default settings, so no type names are written into the JSON.
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj,typeof(BaseType),new Newtonsoft.Json.JsonSerializerSettings());
        });
        RegisterTypeConverter("string", "BaseType", (txt)=>
        {
            // The result is always a plain BaseType instance; derived types are not reconstructed
            // from the text.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<BaseType>(txt as string, new Newtonsoft.Json.JsonSerializerSettings());
        });

    }

    /// <summary>
    /// Register a new type
    /// </summary>
    /// <param name="internalType">The corresponding internal type, used for auto-boxing.</param>
    /// <param name="name">Name of the type</param>
    /// <param name="description">Description of the type</param>
    /// <returns></returns>
    public static TypeDefinition? RegisterType(string name, string description, string? baseType, Type? internalType = null, string? elementType = null)
    {
        // GetTypeByName throws for an unknown base or element name, so nothing is registered in
        // that case; a null name gives a null reference.
        TypeDefinition type = new TypeDefinition()
        {
            Name = name,
            Description = description,
            BaseType = GetTypeByName(baseType),
            ElementType = GetTypeByName(elementType),
            InternalType = internalType
        };
        // TryAdd keeps the first registration for a name; a repeat still returns the new
        // definition, but it is not stored.
        _typeDefinitions.TryAdd(name, type);
        return type;
    }

    /// <summary>
    /// Get a type definition based on its name
    /// </summary>
    /// <param name="name">Name of the type definition</param>
    /// <returns>The corresponding type definition.</returns>
    public static TypeDefinition? GetTypeByName(string name)
    {
        // Null means "no type", as used for the root "object" and for types without elements.
        if (name == null)
            return null;
        TypeDefinition? type = null;
        if (!_typeDefinitions.TryGetValue(name, out type))
            throw new Exception($"Type {name} not found.");
        return type;

    }

    public static ICollection<TypeDefinition> GetAllTypes()
    {
        return _typeDefinitions.Values;
    }

    /// <summary>
    /// Returns the datamodel type associated with a system type.
    /// </summary>
    /// <param name="type">System type.</param>
    /// <returns></returns>
    public static TypeDefinition? SearchType(Type type)
    {
        // Interfaces and object have no base type, where the search ends.
        if (type == null)
            return null;
        // Exact match on InternalType first; for typeof(int) this finds "int".
        TypeDefinition? match = GetAllTypes().FirstOrDefault(t => t.InternalType == type);
        if (match != null)
            return match;

        // Next, any interface the type implements that is registered; e.g. List<int> matches
        // "object[]" through IEnumerable.
        foreach (var interfaceType in type.GetInterfaces())
        {
            TypeDefinition? interfaceMatch = GetAllTypes().FirstOrDefault(t => t.InternalType == interfaceType);

            if (interfaceMatch != null)
                return interfaceMatch;
        }

        foreach (var interfaceType in type.GetInterfaces())
        {
            var dmInterf = SearchType(interfaceType);
            if (dmInterf != null)
                return dmInterf;
        }

        // Any class ends at System.Object, which is registered as "object", so only an interface
        // can yield null.
        return SearchType(type.GetTypeInfo().BaseType);
    }


    public static void RegisterTypeConverter(string fromType, string toType, Func<object,object> converterFunc)
    {
        // The first converter for a pair wins; registering the same pair again is ignored.
        _typeConverters.TryAdd(new Tuple<string,string>(fromType,toType) ,converterFunc);
    }

    public static object ConvertValue(TypeDefinition fromType, TypeDefinition toType,object value)
    {
        // No conversion is needed when IsOfType holds for the target.
        if (fromType.IsOfType(toType))
            return value;

        // Types without an internal type are replaced by their nearest ancestor that has one; e.g.
        // "dataModelObjectType" converts as "string".
        while(fromType.InternalType==null)
        {
            fromType = fromType.BaseType;
        }
        while (toType.InternalType == null)
        {
            toType = toType.BaseType;
        }

        // After that step both sides may be the same, e.g. "dataModelObjectType" to "string", so
        // the value passes through unchanged.
        if (fromType.Name == toType.Name)
            return value;

        //if there is a direct converter between the types, use it
        Func<object, object>? func = null;
        if(_typeConverters.TryGetValue(new Tuple<string, string>(fromType.Name, toType.Name), out func))
        {
            return func(value);
        }

        // Null signals that no converter exists for the pair; a converter that fails, such as
        // Int32.Parse on "abc", throws instead.
        return null;
    }

    /// <summary>
    /// Follows the same steps as ConvertValue, but only reports whether a converter exists, not
    /// whether a given value will parse.
    /// </summary>
    public static bool CanBeConvertedTo(TypeDefinition fromType, TypeDefinition toType)
    {
        if (fromType.IsOfType(toType))
            return true;

        while (fromType.InternalType == null)
        {
            fromType = fromType.BaseType;
        }
        while (toType.InternalType == null)
        {
            toType = toType.BaseType;
        }

        if (fromType.Name == toType.Name)
            return true;

        //if there is a direct converter between the types, use it
        return _typeConverters.ContainsKey(new Tuple<string, string>(fromType.Name, toType.Name));
    }

    public static string GenerateNewId()
    {
        // Ids are 24-character hexadecimal ObjectId strings, unique across processes and roughly
        // ordered by creation time.
        return MongoDB.Bson.ObjectId.GenerateNewId().ToString();
    }

    /// <summary>
    /// Register a new datamodel definition
    /// </summary>
    /// <param name="definition">Definition to register.</param>
    public static void RegisterDataModelDefinition(DataModelDefinition definition)
    {
        // The first definition with a given name wins; a second is ignored until the first is
        // unregistered.
        _dataModelDefinitions.TryAdd(definition.Name, definition);
    }

    /// <summary>
    /// Unregister a datamodel definition
    /// </summary>
    /// <param name="definition">Definition to unregister.</param>
    public static void UnregisterDataModelDefinition(DataModelDefinition definition)
    {
        DataModelDefinition? removed = null;
        // Removes by name, so it also removes a different definition object registered under the
        // same name.
        _dataModelDefinitions.TryRemove(definition.Name, out removed);
    }

    /// <summary>
    /// Retrieve a datamodel definition from its name.
    /// </summary>
    /// <param name="name">Name of the datamodel definition</param>
    /// <returns>The corresponding datamodel definition</returns>
    public static DataModelDefinition? GetDataModelDefinitionFromName(string name)
    {
        DataModelDefinition? dataModelDef;
        _dataModelDefinitions.TryGetValue(name, out dataModelDef);
        return dataModelDef;

    }

    /// <summary>
    /// Create a new instance of a datamodel using a datamodel definition's name.
    /// </summary>
    /// <param name="dataModelName"></param>
    /// <returns>An instance of a datamodel.</returns>
    public static DataModelInstance? CreateDataModel(string dataModelName)
    {
        var dataModelDef = GetDataModelDefinitionFromName(dataModelName);
        if (dataModelDef == null)
            return null;
        var dmType = Type.GetType(dataModelDef.Settings.Type);
        // The backend class named in the settings needs a public (settings, definition)
        // constructor, as the datamodel instance classes here have.
        var instance = Activator.CreateInstance(dmType, dataModelDef.Settings, dataModelDef) as DataModelInstance;
        // Instances are tracked by id so that PropertyReference can find them again through
        // GetDataModelFromId.
        _dataModelInstances.TryAdd(instance.Id, instance);
        return instance;
    }
    
    /// <summary>
    /// Create a new datamodel instance from its datamodel definition using a specific id.
    /// </summary>
    /// <param name="id">Id of the datamodel instance.</param>
    /// <param name="dataModelName">Name of the datamodel definition</param>
    /// <returns>A datamodel instance.</returns>
    public static DataModelInstance? CreateDataModel(string id, string dataModelName)
    {
        var dataModelDef = GetDataModelDefinitionFromName(dataModelName);
        if (dataModelDef == null)
            return null;
        var dmType = Type.GetType(dataModelDef.Settings.Type);
        // Here the backend needs a public (settings, id, definition) constructor.
        var instance = Activator.CreateInstance(dmType, dataModelDef.Settings,id, dataModelDef) as DataModelInstance;
        // With a duplicate id the new instance is still returned, but the registry keeps the
        // earlier one.
        _dataModelInstances.TryAdd(instance.Id, instance);
        return instance;
    }

    public static DataModelInstance? GetDataModelFromId(string id)
    {
        DataModelInstance? result = null;
        _dataModelInstances.TryGetValue(id, out result);
        return result;
    }

    /// <summary>
    /// Unregisters all datamodel definitions and datamodel instances
    /// </summary>
    public static void ClearRepository()
    {
        // Registered types and converters are left in place; only definitions and instances are
        // cleared.
        _dataModelDefinitions.Clear();
        _dataModelInstances.Clear();
    }

    public static void UnregisterDataModelInstance(DataModelInstance instance)
    {
        DataModelInstance? inst = null;
        _dataModelInstances.TryRemove(instance.Id,out inst);
    }

}
