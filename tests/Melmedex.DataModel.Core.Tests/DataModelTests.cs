/*
 * xUnit tests of DataModelRepository's type conversions and type lookup, and of an in-memory data
 * model whose objects are defined, created, set and linked by property references. RegisterShop
 * and CheckModel are public and static so the MongoDB model tests can run the same checks with
 * other DataModelSettings. Each RegisterShop call registers under a name with a new GUID, so runs
 * never collide in the repository.
 */
using Melmedex.DataModel.Core.Definitions;
using Melmedex.DataModel.Core.Runtime;
using Xunit;

namespace Melmedex.DataModel.Core.Tests;

public class DataModelTypeTests
{
    static TypeDefinition T(string name) => DataModelRepository.GetTypeByName(name);

    [Fact]
    public void ConvertsThroughRegisteredConverters()
    {
        // The string "42" converts to the int 42, and the bool true converts to the string "True".
        Assert.Equal(42, DataModelRepository.ConvertValue(T("string"), T("int"), "42"));
        Assert.Equal("True", DataModelRepository.ConvertValue(T("bool"), T("string"), true));
        Assert.True(DataModelRepository.CanBeConvertedTo(T("string"), T("double")));
        // A type without an internal type converts as its base.
        DataModelRepository.RegisterType("zipCode", "A zip code.", "string");
        // zipCode has only the base "string". The test expects "75001" to convert to the int 75001
        // as a string would, and IsOfType to walk the base chain up to "object".
        Assert.Equal(75001, DataModelRepository.ConvertValue(T("zipCode"), T("int"), "75001"));
        Assert.True(T("zipCode").IsOfType("object"));
    }

    [Fact]
    public void TypesWithNoConverterDoNotConvert()
    {
        // There is no converter from long to string. CanBeConvertedTo is false, and ConvertValue
        // returns null instead of throwing.
        Assert.False(DataModelRepository.CanBeConvertedTo(T("long"), T("string")));
        Assert.Null(DataModelRepository.ConvertValue(T("long"), T("string"), 5L));
        Assert.Throws<Exception>(() => T("noSuchType"));
    }

    [Fact]
    public void SearchTypeFindsTheTypeOfASystemType()
    {
        // Expected lookups: int gives "int", List<int> gives "object[]", short gives "object",
        // IDisposable gives null, and a subclass of BaseType gives "BaseType".
        Assert.Equal("int", DataModelRepository.SearchType(typeof(int)).Name);
        Assert.Equal("object[]", DataModelRepository.SearchType(typeof(List<int>)).Name);
        Assert.Equal("object", DataModelRepository.SearchType(typeof(short)).Name);
        Assert.Null(DataModelRepository.SearchType(typeof(IDisposable)));
        Assert.Equal("BaseType", DataModelRepository.SearchType(typeof(DerivedBase)).Name);
    }

    class DerivedBase : BaseType
    {
    }
}

public class MemoryDataModelTests
{
    /// <summary>
    /// Registers a "shop" model under a new name, whose "product" has a price defaulting to 9.5
    /// and a label.
    /// </summary>
    public static string RegisterShop(DataModelSettings settings)
    {
        var name = "shop-" + Guid.NewGuid();
        var definition = new DataModelDefinition(settings, name);
        var product = new ObjectDefinition("product");
        product.AddProperty(new PropertyDefinition("price", "The price.", "double", 9.5));
        product.AddProperty(new PropertyDefinition("label", "The label.", "string"));
        definition.RegisterObjectDefinition(product);
        DataModelRepository.RegisterDataModelDefinition(definition);
        return name;
    }

    /// <summary>
    /// Creates two products: reads the default, sets a price and reads it through a reference.
    /// </summary>
    public static DataModelInstance CheckModel(string name)
    {
        var model = DataModelRepository.CreateDataModel(name);
        var first = model.CreateObjectInstance("product");
        var second = model.CreateObjectInstance("product");

        // An unset price reads as its definition's default of 9.5. An unset label with no default
        // reads as null.
        Assert.Equal(9.5, first.GetPropertyValue<double>("price"));
        Assert.Null(first.GetPropertyValue("label"));
        first.SetPropertyValue("price", 12.25);
        second.SetPropertyValue("label", new PropertyReference(first, "price"));

        // second.label refers to first.price, so it reads 12.25. Fetched again by id and read as a
        // string, it gives "12.25".
        Assert.Equal(12.25, second.GetPropertyValue<double>("label"));
        Assert.Equal("12.25", model.GetObjectById(second.Id).GetPropertyValue<string>("label"));
        // Both id lists are sorted because GetAllObjects promises no order.
        Assert.Equal(new[] { first.Id, second.Id }.OrderBy(i => i), model.GetAllObjects().Select(o => o.Id).OrderBy(i => i));
        Assert.Same(model, DataModelRepository.GetDataModelFromId(model.Id));
        return model;
    }

    [Fact]
    public void DefinesCreatesSetsAndFollowsReferences()
    {
        var model = CheckModel(RegisterShop(new DataModelSettings()));
        // Default DataModelSettings give an in-memory model instance.
        Assert.IsType<MemoryDataModelInstance>(model);
    }
}
