/*
 * Runs the shared store and data model checks against MongoDB, on the server that MongoStandIn
 * starts, plus filter and type-discriminator cases only MongoDB covers. Both classes are in the
 * xUnit collection "services", so they run one at a time beside other users of the process-wide
 * ServiceCollection and share one MongoStandIn fixture. Store tests build their services through
 * Start. Dispose then empties ServiceCollection.Instance, since AddService adds to a dictionary
 * and a second service of the same type would throw.
 */
using Melmedex.DataModel.Core.Runtime;
using Melmedex.HPC.MongoDb;
using Melmedex.Tools.Common;
using MongoDB.Bson;
using Xunit;

namespace Melmedex.DataModel.Core.Tests;

public class Animal
{
    public string Name { get; set; }
}

public class Dog : Animal
{
    public int Barks { get; set; }
}

[Collection("services")]
public class MongoDbDataStoreTests : IDisposable
{
    private readonly MongoStandIn _server;

    public MongoDbDataStoreTests(MongoStandIn server) => _server = server;

    public void Dispose() => ServiceCollection.Instance.Dispose();

    /// <summary>
    /// A MongoDbService on the stand-in and a DataStoreService holding one MongoDB store, started
    /// through the service collection.
    /// </summary>
    private DataStore Start(MongoDbDataStoreSettings settings)
    {
        // A new database per test keeps objects from earlier tests out of searches and counts.
        settings.Database = "tests-" + Guid.NewGuid();
        settings.Collection = "objects";
        var services = new DataStoreServiceSettings();
        services.DataStores["mongo"] = settings;
        // The data store service is added first. Initialize orders the services by
        // GetServicesRequired, not by the order of these calls.
        ServiceCollection.Instance.AddService(services);
        ServiceCollection.Instance.AddService(new MongoDbServiceSettings { ConnectionString = _server.ConnectionString });
        ServiceCollection.Instance.Initialize();
        return ServiceCollection.Instance.GetService<DataStoreService>().DataStores["mongo"];
    }

    [Fact]
    public void StoresGetsUpdatesSearchesAndDeletes() => StoreChecks.StoreGetUpdateSearchDelete(Start(new MongoDbDataStoreSettings()));

    [Fact]
    public void PagesByIdWithTokenSortOrderAndFilters() => StoreChecks.Paging(Start(new MongoDbDataStoreSettings()));

    [Fact]
    public void FiltersOnTimeRangesAndEnums()
    {
        var store = Start(new MongoDbDataStoreSettings());
        // Items fall one, two and three days after day. "unset" keeps When at default(DateTime),
        // which is DateTime.MinValue.
        var day = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        store.StoreObject("unset", new Item { Name = "unset" });
        store.StoreObject("d1", new Item { Name = "d1", When = day.AddDays(1), Shade = Shade.Dark });
        store.StoreObject("d2", new Item { Name = "d2", When = day.AddDays(2) });
        store.StoreObject("d3", new Item { Name = "d3", When = day.AddDays(3), Shade = Shade.Dark });

        string Found(object value) => string.Join(",", store.Search<Item>("When", value).Select(i => i.Name).OrderBy(n => n));
        // Both bounds exclude their own instant: day+1 to day+3 keeps only d2. A lone start of
        // day+1 keeps d2 and d3.
        Assert.Equal("d2", Found(new TimeRange { StartTime = day.AddDays(1), EndTime = day.AddDays(3) }));
        Assert.Equal("d2,d3", Found(new TimeRange { StartTime = day.AddDays(1) }));
        // AcceptMinValue also admits the MinValue object. An end of day+2 then gives d1 and unset,
        // and with no bounds at all only unset is expected.
        Assert.Equal("d1,unset", Found(new TimeRange { EndTime = day.AddDays(2), AcceptMinValue = true }));
        Assert.Equal("unset", Found(new TimeRange { AcceptMinValue = true }));
        Assert.Equal(new[] { "d1", "d3" }, store.Search<Item>("Shade", Shade.Dark).Select(i => i.Name).OrderBy(n => n));
        store.UpdateProperty("d2", "Shade", Shade.Dark);
        Assert.Equal(Shade.Dark, store.GetObjectById<Item>("d2").Shade);
        var dark = store.GetAllObjects<Item>(null, new Dictionary<string, object> { ["Shade"] = Shade.Dark, ["When"] = new TimeRange { StartTime = day } });
        Assert.Equal("d1d2d3", string.Concat(dark.Collection.Select(i => i.Name)));
    }

    [Fact]
    public void AssemblyQualifiedNameConventionReadsBackTheSubclass()
    {
        // With the AssemblyQualifiedName convention and Animal as BaseType, the test expects a
        // "_t" field naming Dog's type and assembly. It also expects GetAllObjects<Animal> to skip
        // the stored Item and return only the Dog, still with Barks 3.
        var store = Start(new MongoDbDataStoreSettings
        {
            Convention = ConventionType.AssemblyQualifiedName,
            BaseType = typeof(Animal).GetTypeAndAssemblyName(),
        });
        store.StoreObject("rex", new Dog { Name = "Rex", Barks = 3 });
        store.StoreObject("item", new Item { Name = "not an animal" });

        // Reading as BsonDocument exposes the stored document with its type field.
        Assert.Equal(typeof(Dog).GetTypeAndAssemblyName(), store.GetObjectById<BsonDocument>("rex")["_t"].AsString);
        var dog = Assert.IsType<Dog>(Assert.Single(store.GetAllObjects<Animal>()));
        Assert.Equal(3, dog.Barks);
        Assert.IsType<Dog>(store.GetObjectById<Animal>("rex"));
    }
}

[Collection("services")]
public class MongoDbDataModelTests
{
    private readonly MongoStandIn _server;

    public MongoDbDataModelTests(MongoStandIn server) => _server = server;

    [Fact]
    public void DefinesCreatesSetsAndFollowsReferencesInMongoDb()
    {
        // The model type and its MongoDB connection, database and collection come through Settings
        // and Options. A new database per run keeps the shop's objects apart.
        var settings = new DataModelSettings { Type = typeof(MongoDbDataModelInstance).GetTypeAndAssemblyName() };
        settings.Options["connectionString"] = _server.ConnectionString;
        settings.Options["database"] = "model-" + Guid.NewGuid();
        settings.Options["collection"] = "objects";

        var model = Assert.IsType<MongoDbDataModelInstance>(MemoryDataModelTests.CheckModel(MemoryDataModelTests.RegisterShop(settings)));
        // Once the database is dropped, the model is expected to list no objects.
        model.DropDatabase();
        Assert.Empty(model.GetAllObjects());
    }
}
