// Starts the services with one store of each kind and a cache, then uses each once, and a small
// data model. Usage: dotnet run --project examples/Example -- mongodb://127.0.0.1:27017
using Melmedex.DataModel.Core;
using Melmedex.DataModel.Core.Definitions;
using Melmedex.DataModel.Core.Runtime;
using Melmedex.HPC.MongoDb;
using Melmedex.Tools.Common;

// ServiceCollection.Instance is shared by the whole process. Each AddService creates the service
// named by its settings' Type and files it under ServiceType. Nothing starts until Initialize.
var services = ServiceCollection.Instance;
// A first command-line argument, when given, replaces the default connection string.
services.AddService(new MongoDbServiceSettings { ConnectionString = args.Length > 0 ? args[0] : "mongodb://127.0.0.1:27017" });
var storeSettings = new DataStoreServiceSettings();
storeSettings.DataStores["memory"] = new MemoryDataStoreSettings();
storeSettings.DataStores["folder"] = new FileSystemDataStoreSettings { Directory = Path.Combine(Path.GetTempPath(), "melmedex-example") };
storeSettings.DataStores["mongo"] = new MongoDbDataStoreSettings { Database = "example", Collection = "notes" };
services.AddService(storeSettings);
// DataStoreName picks the store by its key in storeSettings.DataStores, here the "memory" store.
services.AddService(new CacheServiceSettings { DataStoreName = "memory" });
// Initialize starts each service after the services its GetServicesRequired names. So the order of
// the AddService calls above does not set the start order.
services.Initialize();

// Stores are visited sorted by key: folder, memory, mongo. Each one stores and reads back the same
// id "note-1".
foreach (var (name, store) in services.GetService<DataStoreService>().DataStores.OrderBy(kv => kv.Key))
{
    store.StoreObject("note-1", new Note { Text = $"kept in the {name} store" });
    Console.WriteLine($"{name}: {store.GetObjectById<Note>("note-1").Text}");
}

var cache = services.GetService<CacheService>();
// The greeting stays valid for five minutes. RetrieveData puts the stored value into cached.
cache.StoreData("greeting", "hello from the cache", TimeSpan.FromMinutes(5));
cache.RetrieveData("greeting", out var cached);
Console.WriteLine($"cache: {cached}");

var model = new DataModelDefinition(new DataModelSettings(), "garden");
var plant = new ObjectDefinition("plant");
plant.AddProperty(new PropertyDefinition("height", "Height in centimetres.", "double", 10.0));
plant.AddProperty(new PropertyDefinition("neighbourHeight", "Height of another plant.", "object"));
model.RegisterObjectDefinition(plant);
// The definition must be registered before CreateDataModel("garden") can build an instance of it.
DataModelRepository.RegisterDataModelDefinition(model);

var garden = DataModelRepository.CreateDataModel("garden");
var rose = garden.CreateObjectInstance("plant");
var tulip = garden.CreateObjectInstance("plant");
rose.SetPropertyValue("height", 42.5);
tulip.SetPropertyValue("neighbourHeight", new PropertyReference(rose, "height"));
Console.WriteLine($"model: tulip height {tulip.GetPropertyValue("height")}, its neighbour's {tulip.GetPropertyValue("neighbourHeight")}");

// Disposes the started services in reverse start order, then empties the collection.
services.Dispose();

public class Note
{
    public string Text { get; set; }
}
