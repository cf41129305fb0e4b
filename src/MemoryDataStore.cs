/*
 * Keeps objects of any type in one concurrent dictionary keyed by id, and answers type-specific
 * queries by checking whether each stored object's runtime type is or inherits from the requested
 * type. CreateSearchFilter does not run a query. It wraps a lazy LINQ query in a
 * MemorySearchFilter, and that query runs only when Search or DeleteObjects enumerates it. The
 * paged GetAllObjects snapshots the matching entries and orders them by key. It then skips past
 * the continuation token, applies the equality filters and takes count items. It returns the last
 * key of the page as the next token.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Melmedex.Tools.Common;

namespace Melmedex.DataModel.Core
{
    public class MemoryDataStoreSettings : DataStoreSettings
    {
        public MemoryDataStoreSettings()
        {
            // Records the type-and-assembly name of MemoryDataStore in the settings' Type
            // property.
            this.Type = typeof(MemoryDataStore).GetTypeAndAssemblyName();
        }
    }

    /// <summary>
    /// Class representing a data store in memory.
    /// </summary>
    public class MemoryDataStore : DataStore
    {
        /// <summary>
        /// Holds every stored object under its id, whatever its type, so a single id can never hold
        /// two objects.
        /// </summary>
        private ConcurrentDictionary<string, object> _objects = new ConcurrentDictionary<string, object>();

        public MemoryDataStore(DataStoreSettings settings) : base(settings)
        {
        }

        public override void Clear()
        {
            _objects.Clear();
        }

        public override object GetObjectById(string objectId, Type type)
        {
            object obj = null;
            // TryGetValue leaves obj null when the id is absent, so a missing id yields null
            // rather than an exception.
            _objects.TryGetValue(objectId, out obj);
            return obj;
        }

        public override SearchFilter CreateSearchFilter(string propName, object value, Type type)
        {
            var prop = type.GetProperty(propName);
            // The query runs when Objects is enumerated, so it sees the dictionary as it is at
            // that moment. Objects whose property is null never match, even when value is null.
            return new MemorySearchFilter
            {
                Objects = _objects.Where(o => o.Value.GetType().IsOrInheritsFrom(type))
                                .Where(o => prop.GetValue(o.Value) != null && prop.GetValue(o.Value).Equals(value))
            };
        }

        public override SearchFilter CreateSearchFilter(string propName, object value, string propName2, object value2, Type type)
        {
            var prop = type.GetProperty(propName);
            var prop2 = type.GetProperty(propName2);
            return new MemorySearchFilter
            {
                Objects = _objects.Where(o => o.Value.GetType().IsOrInheritsFrom(type))
                                .Where(o => prop.GetValue(o.Value) != null && prop.GetValue(o.Value).Equals(value) && 
                                       prop2.GetValue(o.Value) != null && prop2.GetValue(o.Value).Equals(value2))
            };
        }

        public override IEnumerable<object> Search(SearchFilter filter, Type type)
        {
            return (filter as MemorySearchFilter).Objects.Select(k => k.Value);
        }

        public override void StoreObject(string objectId, object obj)
        {
            // AddOrUpdate inserts or replaces, so storing twice under one id keeps the last
            // object.
            _objects.AddOrUpdate(objectId, obj, (k, v) => obj);
        }

        public override void UpdateObject(string objectId, object obj)
        {
            // Behaves like StoreObject, so an unknown id is added rather than rejected.
            _objects.AddOrUpdate(objectId, obj, (k, v) => obj);
        }

        public override void DeleteObject(string objectId)
        {
            object obj;
            _objects.TryRemove(objectId, out obj);
        }

        public override void DeleteObjects(SearchFilter filter)
        {
            // Each matching entry is removed by its key.
            foreach(var obj in (filter as MemorySearchFilter).Objects)
            {
                DeleteObject(obj.Key);
            }
        }

        public override IEnumerable<object> GetAllObjects(Type type)
        {
            return _objects.Values.Where(o => o.GetType().IsOrInheritsFrom(type));
        }

        public override void UpdateProperty(string objectId, string propName, object value)
        {
            object obj;
            _objects.TryGetValue(objectId, out obj);
            var prop = obj.GetType().GetProperty(propName);
            prop.SetValue(obj, value);
        }

        /// <summary>
        /// Yields entries of the given type whose every filtered property equals its value under
        /// object.Equals, so a null filter value matches a null property. For example, with filters
        /// {Name:"a", Size:3}, an object with Name "a" and Size 4 fails on Size and is skipped.
        /// </summary>
        private IEnumerable<KeyValuePair<string,object>> ApplyFilters(Type type, IEnumerable<KeyValuePair<string,object>> objects, IDictionary<string, object> filters)
        {
            // Gets objects of type T
            var correctTypeObjects = objects.Where(o => o.Value.GetType().IsOrInheritsFrom(type));
            foreach (var obj in correctTypeObjects)
            {
                var matchesAll = true;
                foreach (var filter in filters)
                {
                    var property = type.GetProperty(filter.Key);
                    var valueProperty = property.GetValue(obj.Value);
                    // Other comparison functions can also be added here
                    if (!object.Equals(valueProperty, filter.Value))
                    {
                        matchesAll = false;
                        break;
                    }
                }
                if (matchesAll)
                {
                    yield return obj;
                }
            }
        }

        public override EnumerableSegment GetAllObjects(Type type, int? count, IDictionary<string, object> filters, SortOrder sortOrder, string continuousToken = null)
        {
            // ToList takes a snapshot, so paging works on the entries that existed at this call.
            var objectsList = _objects.Where(o => o.Value.GetType().IsOrInheritsFrom(type)).ToList();
            objectsList.Sort((a,b) => a.Key.CompareTo(b.Key));
            IEnumerable<KeyValuePair<string, object>> list = objectsList;

            switch (sortOrder)
            {
                case SortOrder.Ascending:
                    list = list.OrderBy(o => o.Key);
                    break;
                case SortOrder.Descending:
                    list = list.OrderByDescending(o => o.Key);
                    break;
                default:
                    throw new NotImplementedException();
            }

            // With ascending keys a, b, c, d and token "b", SkipWhile drops a and b, and the page
            // starts at c. With descending order and token "c", it drops d and c, and the page
            // starts at b.
            if (continuousToken != null)
            {
                switch (sortOrder)
                {
                    case SortOrder.Ascending:
                        list = list.SkipWhile(o => o.Key.CompareTo(continuousToken) <= 0);
                        break;
                    case SortOrder.Descending:
                        list = list.SkipWhile(o => o.Key.CompareTo(continuousToken) >= 0);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }

            // Filters run after the token skip and before Take, so count limits only matching
            // objects.
            if (filters != null)
            {
                // Filters the list
                list = ApplyFilters(type, list, filters);
            }

            if (count.HasValue)
                list = list.Take(count.Value);

            return new EnumerableSegment()
            {
                Collection = list.Select(kv => kv.Value),
                ContinuousToken = list.Any() ? list.Last().Key : null,
            };
        }

        public override long Count()
        {
            // Counts stored objects of every type.
            return _objects.Count();
        }

        public override void PullFromPropertyList<T>(string objectId, string propName, T value)
        {
            object obj;
            _objects.TryGetValue(objectId, out obj);
            var prop = obj.GetType().GetProperty(propName);

            // Locking the list itself makes concurrent pushes and pulls through this store take
            // turns on the same list.
            var list = prop.GetValue(obj) as List<T>;
            lock (list)
            {
                // List.Remove drops only the first element equal to value.
                list.Remove(value);
            }          
        }

        public override void PushToPropertyList<T>(string objectId, string propName, T value)
        {
            object obj;
            _objects.TryGetValue(objectId, out obj);
            var prop = obj.GetType().GetProperty(propName);

            var list = prop.GetValue(obj) as List<T>;
            lock (list)
            {
                // Add appends even when an equal value is already present.
                list.Add(value);
            }
        }
    }
}
