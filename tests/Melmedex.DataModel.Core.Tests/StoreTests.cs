/*
 * Runs the shared StoreChecks on a MemoryDataStore and on a FileSystemDataStore built directly,
 * without the service collection. xUnit creates a new instance for each test, so each file-system
 * test gets its own GUID-named folder, which Dispose deletes with its contents.
 */
using Melmedex.DataModel.Core;
using Xunit;

namespace Melmedex.DataModel.Core.Tests;

public class MemoryDataStoreTests
{
    private readonly DataStore _store = new MemoryDataStore(new MemoryDataStoreSettings());

    [Fact]
    public void StoresGetsUpdatesSearchesAndDeletes() => StoreChecks.StoreGetUpdateSearchDelete(_store);

    [Fact]
    public void PagesWithTokenSortOrderAndFilters() => StoreChecks.Paging(_store);
}

public class FileSystemDataStoreTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "fs-store-" + Guid.NewGuid());
    private readonly DataStore _store;

    public FileSystemDataStoreTests()
    {
        _store = new FileSystemDataStore(new FileSystemDataStoreSettings { Directory = _directory });
    }

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void StoresGetsUpdatesSearchesAndDeletes() => StoreChecks.StoreGetUpdateSearchDelete(_store);

    [Fact]
    public void PagesWithTokenSortOrderAndFilters() => StoreChecks.Paging(_store);

    [Fact]
    public void RefusesAnIdThatLeavesItsFolder()
    {
        // An id that resolves outside Directory must throw ArgumentException.
        Assert.Throws<ArgumentException>(() => _store.StoreObject("../outside", new Item()));
        Assert.Throws<ArgumentException>(() => _store.GetObjectById<Item>("../" + Path.GetFileName(_directory) + "2/x"));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(_directory), "outside.bson")));
    }
}
