/*
 * Tests the service layer on the process-wide ServiceCollection: DataStoreService building named
 * stores, CacheService storing, expiring and cleaning entries in a memory store, and
 * FailsafeCaller retrying. ServicesCollection puts every "services" class in one xUnit collection
 * with parallel runs off and one shared MongoStandIn. Each test here ends in Dispose, which
 * empties ServiceCollection.Instance and deletes the temporary folder if a test created it.
 */
using Melmedex.DataModel.Core;
using Melmedex.Tools.Common;
using Xunit;

namespace Melmedex.DataModel.Core.Tests;

/// <summary>
/// Tests that use the process-wide ServiceCollection run one at a time, beside one MongoDB
/// stand-in.
/// </summary>
[CollectionDefinition("services", DisableParallelization = true)]
public class ServicesCollection : ICollectionFixture<MongoStandIn>
{
}

[Collection("services")]
public class ServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own GUID-named folder.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "fs-store-" + Guid.NewGuid());

    public void Dispose()
    {
        ServiceCollection.Instance.Dispose();
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, true);
    }

    [Fact]
    public void DataStoreServiceBuildsEachNamedStoreFromItsSettingsType()
    {
        var settings = new DataStoreServiceSettings();
        settings.DataStores["memory"] = new MemoryDataStoreSettings();
        settings.DataStores["files"] = new FileSystemDataStoreSettings { Directory = _directory };
        ServiceCollection.Instance.AddService(settings);
        ServiceCollection.Instance.Initialize();

        var stores = ServiceCollection.Instance.GetService<DataStoreService>().DataStores;
        Assert.IsType<MemoryDataStore>(stores["memory"]);
        Assert.IsType<FileSystemDataStore>(stores["files"]);
        stores["files"].StoreObject("x", new Item { Name = "X" });
        // The file store is expected to write each object as "<id>.bson" in its Directory.
        Assert.True(File.Exists(Path.Combine(_directory, "x.bson")));
    }

    private CacheService StartCache(int validityInSeconds)
    {
        // The cache is added first: the collection must still start the data store service before it.
        ServiceCollection.Instance.AddService(new CacheServiceSettings { DataStoreName = "cache", DefaultValidityDurationInSeconds = validityInSeconds });
        var settings = new DataStoreServiceSettings();
        settings.DataStores["cache"] = new MemoryDataStoreSettings();
        ServiceCollection.Instance.AddService(settings);
        ServiceCollection.Instance.Initialize();
        return ServiceCollection.Instance.GetService<CacheService>();
    }

    [Fact]
    public void CacheStoresRetrievesUpdatesAndCleans()
    {
        var cache = StartCache(3600);
        cache.StoreData("fresh", "one");
        // A negative validity makes the entry expired as soon as it is stored.
        cache.StoreData("stale", "old", TimeSpan.FromSeconds(-1));

        Assert.True(cache.RetrieveData("fresh", out var data));
        Assert.Equal("one", data);
        // An expired entry returns false but still hands back its value "old". A missing id
        // returns false with null.
        Assert.False(cache.RetrieveData("stale", out data));
        Assert.Equal("old", data);
        Assert.False(cache.RetrieveData("missing", out data));
        Assert.Null(data);
        // UpdateData on an id not in the cache is expected to create it.
        cache.UpdateData("missing", "three");
        Assert.True(cache.RetrieveData("missing", out data));
        Assert.Equal("three", data);

        cache.UpdateData("fresh", "two");
        Assert.True(cache.RetrieveData("fresh", out data));
        Assert.Equal("two", data);

        // Only expired entries are expected to leave the backing store, so "stale" goes and
        // "fresh" stays.
        cache.CleanObsoleteData();
        var store = ServiceCollection.Instance.GetService<DataStoreService>().DataStores["cache"];
        Assert.Null(store.GetObjectById<CacheData>("stale"));
        Assert.NotNull(store.GetObjectById<CacheData>("fresh"));
    }

    [Fact]
    public void CacheTimerCleansObsoleteData()
    {
        // No explicit clean here: the test expects the cache to remove "soon" by itself. It polls
        // every 100 ms, up to 50 times, about five seconds.
        var cache = StartCache(1);
        cache.StoreData("soon", "gone", TimeSpan.FromMilliseconds(100));
        var store = ServiceCollection.Instance.GetService<DataStoreService>().DataStores["cache"];
        for (int i = 0; i < 50 && store.GetObjectById<CacheData>("soon") != null; i++)
            Thread.Sleep(100);
        Assert.Null(store.GetObjectById<CacheData>("soon"));
    }

    [Fact]
    public void FailsafeCallerRetriesThenRethrows()
    {
        // Calls 1 and 2 throw and call 3 returns 3. Then every call throws: the catch filter
        // retries attempts 1 and 2, and attempt 3's IOException escapes, leaving calls at 3. Each
        // wait is 0.5 to 1.5 ms.
        var caller = new FailsafeCaller { MaxAttemptCount = 3, RetryInterval = TimeSpan.FromMilliseconds(1), RandomRetryInterval = true };
        int calls = 0;
        Assert.Equal(3, caller.Do(() => ++calls < 3 ? throw new IOException() : calls));
        calls = 0;
        Assert.Throws<IOException>(() => caller.Do(() => { calls++; throw new IOException(); }));
        Assert.Equal(3, calls);
    }
}
