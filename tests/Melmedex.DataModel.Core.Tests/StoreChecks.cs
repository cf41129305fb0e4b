/*
 * Shared checks that every DataStore must pass, run by the memory, file-system and MongoDB store
 * tests on their own store. Each check clears the store at its start and end, so a store kept
 * across tests starts empty. Item gives the checks a string, an int, an enum, a DateTime and a
 * list to store, search, update and page over.
 */
using Melmedex.DataModel.Core;
using Xunit;

namespace Melmedex.DataModel.Core.Tests;

public enum Shade { Light, Dark }

public class Item
{
    public string Name { get; set; }
    public int Size { get; set; }
    public Shade Shade { get; set; }
    public DateTime When { get; set; }
    public List<string> Tags { get; set; } = new List<string>();
}

/// <summary>
/// The jobs every DataStore offers, run the same way on each kind of store.
/// </summary>
public static class StoreChecks
{
    /// <summary>
    /// Names are sorted so that results compare equal whatever order a store returns them in.
    /// </summary>
    static string Names(IEnumerable<Item> items) => string.Join(",", items.Select(i => i.Name).OrderBy(n => n));

    public static void StoreGetUpdateSearchDelete(DataStore store)
    {
        store.Clear();
        store.StoreObject("a", new Item { Name = "A", Size = 1 });
        store.StoreObject("b", new Item { Name = "B", Size = 2, Tags = { "x" } });
        store.StoreObject("c", new Item { Name = "C", Size = 2 });

        Assert.Equal("A", store.GetObjectById<Item>("a").Name);
        Assert.Null(store.GetObjectById<Item>("unknown"));
        // UpdateObject replaces the whole stored object under the same id.
        store.UpdateObject("a", new Item { Name = "A2", Size = 1 });
        Assert.Equal("A2", store.GetObjectById<Item>("a").Name);

        // One name-value pair matches on Size alone, giving B and C. Two pairs must both match,
        // leaving only C.
        Assert.Equal("B,C", Names(store.Search<Item>("Size", 2)));
        Assert.Equal("C", Names(store.Search<Item>("Size", 2, "Name", "C")));
        Assert.Equal("A2,B,C", Names(store.GetAllObjects<Item>()));

        // Tags start as [x]. Pushing y and z and then pulling x leaves [y, z] in push order.
        store.UpdateProperty("b", "Name", "B2");
        store.PushToPropertyList("b", "Tags", "y");
        store.PushToPropertyList("b", "Tags", "z");
        store.PullFromPropertyList("b", "Tags", "x");
        var b = store.GetObjectById<Item>("b");
        Assert.Equal("B2", b.Name);
        Assert.Equal(new[] { "y", "z" }, b.Tags);

        Assert.Equal(3, store.Count());
        // An object whose searched property is null is no match, and does not stop the search.
        store.StoreObject("n", new Item { Size = 2 });
        Assert.Equal("C", Names(store.Search<Item>("Size", 2, "Name", "C")));
        store.DeleteObject("a");
        // DeleteObjects removes what a filter from CreateSearchFilter matches, here C.
        store.DeleteObjects(store.CreateSearchFilter<Item>("Name", "C"));
        store.DeleteObject("n");
        Assert.Equal("B2", Names(store.GetAllObjects<Item>()));
        store.Clear();
        Assert.Equal(0, store.Count());
    }

    /// <summary>
    /// Pages of two over ids a..e in both orders, each page resuming after the token of the
    /// one before, and a property filter.
    /// </summary>
    public static void Paging(DataStore store)
    {
        store.Clear();
        // Ids are stored out of order, so paging must follow id order, not insertion order.
        foreach (var id in new[] { "c", "a", "e", "b", "d" })
            store.StoreObject(id, new Item { Name = id.ToUpper(), Size = id == "b" || id == "d" ? 2 : 1 });

        // Pages of two give AB|CD|E| ascending and ED|CB|A| descending. StartsWith allows a store
        // to return one more, empty page before its token turns null.
        foreach (var (order, expected) in new[] { (SortOrder.Ascending, "AB|CD|E|"), (SortOrder.Descending, "ED|CB|A|") })
        {
            var pages = "";
            string token = null;
            for (int i = 0; i < 4; i++)
            {
                var page = store.GetAllObjects<Item>(2, null, order, token);
                pages += string.Concat(page.Collection.Select(o => o.Name)) + "|";
                // Each page's token is passed back to resume after it. A null token ends the loop.
                token = page.ContinuousToken;
                if (token == null)
                    break;
            }
            Assert.StartsWith(expected, pages);
        }

        var filtered = store.GetAllObjects<Item>(null, new Dictionary<string, object> { ["Size"] = 2 });
        // Only B and D have Size 2. They are joined unsorted, so they are expected in ascending id
        // order.
        Assert.Equal("BD", string.Concat(filtered.Collection.Select(o => o.Name)));
        store.Clear();
    }
}
