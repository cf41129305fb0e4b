using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Melmedex.HPC.MongoDb;
using Melmedex.Tools.Common;


namespace Melmedex.DataModel.Core
{
    /// <summary>
    /// Empty base type. Each store has its own subclass (FileSystemSearchFilter,
    /// MemorySearchFilter), so a filter suits only the store kind that understands it.
    /// </summary>
    public abstract class SearchFilter
    {
    }

    /// <summary>
    /// One page of results. Pass ContinuousToken back as continuousToken to get the next page.
    /// </summary>
    public class EnumerableSegment<T>
    {
        public IEnumerable<T> Collection;

        public string ContinuousToken;
    }

    /// <summary>
    /// Untyped segment returned by the Type-based GetAllObjects overload.
    /// </summary>
    public class EnumerableSegment : EnumerableSegment<object>
    {
    }

    /// <summary>
    /// Every generic and property-based overload here funnels into the Type-based abstract members,
    /// so a subclass implements only those.
    /// </summary>
    public abstract class DataStore
    {
        /// <summary>
        /// Assigned once by the base constructor, after the serialization conventions are
        /// registered.
        /// </summary>
        protected DataStoreSettings _settings;

        /// <summary>
        /// Clear all data from the store
        /// </summary>
        public abstract void Clear();

        #region Object retrieval

        /// <summary>
        /// Retrieve a single object from the store given an object Id and a type
        /// </summary>
        /// <param name="objectId">Object Id</param>
        /// <param name="type">Type of the object</param>
        public abstract object GetObjectById(string objectId, Type type);

        /// <summary>
        /// Retrieve a single object from the store given an object Id and its type as generic parameter
        /// </summary>
        /// <typeparam name="T">Type of the object</typeparam>
        /// <param name="objectId">Object Id</param>
        public T GetObjectById<T>(string objectId) where T : class
        {
            // A stored object that is not a T comes back as null rather than throwing.
            return GetObjectById(objectId, typeof(T)) as T;
        }

        #endregion

        #region Object storage and manipulation

        /// <summary>
        /// Store an object
        /// </summary>
        /// <param name="objectId">Object Id</param>
        /// <param name="obj">Object to store</param>
        public abstract void StoreObject(string objectId, object obj);

        /// <summary>
        /// Update an object
        /// </summary>
        public abstract void UpdateObject(string objectId, object obj);

        /// <summary>
        /// Delete an object from the store
        /// </summary>
        public abstract void DeleteObject(string objectId);

        #endregion



        #region Search for objects meeting certain criteria

        /// <summary>
        /// Delete an object or a set of objects from the store given a filter
        /// </summary>
        public abstract void DeleteObjects(SearchFilter filter);

        /// <summary>
        /// Search in the data store for object meeting certain criteria (using a filter)
        /// </summary>
        /// <param name="filter">Filter</param>
        /// <param name="type">Type of objects</param>
        /// <returns>A collection containing the objects found</returns>
        public abstract IEnumerable<object> Search(SearchFilter filter, Type type);

        /// <summary>
        /// Search in the data store for object meeting several criterion given as generic parameters (using filter)
        /// </summary>
        /// <typeparam name="T">Type of objects</typeparam>
        /// <param name="filter">Filter</param>
        /// <returns>A collection containing the objects found</returns>
        public IEnumerable<T> Search<T>(SearchFilter filter) where T : class
        {
            // Cast<T> is lazy. An element that is not a T throws InvalidCastException only when
            // the result is enumerated, not here.
            return Search(filter, typeof(T)).Cast<T>();
        }

        /// <summary>
        /// Search in the data store for objects meeting a criterion using a property name and the target value
        /// </summary>
        /// <typeparam name="T">Type of objects</typeparam>
        /// <param name="propName">Name of the property for search matching</param>
        /// <param name="value">Target value</param>
        /// <returns>A collection containing the objects found</returns>
        public IEnumerable<T> Search<T>(string propName, object value) where T : class
        {
            return Search(propName, value, typeof(T)).Cast<T>();
        }

        /// <summary>
        /// Search in the data store for objects meeting a criterion using a property name and the target value
        /// </summary>
        /// <param name="propName">Name of the property for search matching</param>
        /// <param name="value">Target value</param>
        /// <param name="type">Type of objects</param>
        /// <returns>A collection containing the objects found</returns>
        public IEnumerable<object> Search(string propName, object value, Type type)
        {
            // Builds the filter with the store's own CreateSearchFilter, so the filter is always
            // the subclass that Search understands.
            var filter = CreateSearchFilter(propName, value, type);
            return Search(filter, type);
        }


        /// <summary>
        /// Search in the data store for objects meeting a criterion using a property name and the target value
        /// </summary>
        /// <typeparam name="T">Type of objects</typeparam>
        /// <param name="propName">Name of the first property for search matching</param>
        /// <param name="value">Target value for the first proprty</param>
        /// <param name="propName2">Name of the second property for search matching</param>
        /// <param name="value2">Target value for the second proprty</param>
        /// <returns>A collection containing the objects found</returns>
        public IEnumerable<T> Search<T>(string propName, object value, string propName2, object value2) where T : class
        {
            return Search(propName, value, propName2, value2, typeof(T)).Cast<T>();
        }

        /// <summary>
        /// Search in the data store for objects meeting a criterion using a property name and the target value
        /// </summary>
        /// <param name="propName">Name of the first property for search matching</param>
        /// <param name="value">Target value for the first proprty</param>
        /// <param name="propName2">Name of the second property for search matching</param>
        /// <param name="value2">Target value for the second proprty</param>
        /// <param name="type">Type of objects</param>
        /// <returns>A collection containing the objects found</returns>
        public IEnumerable<object> Search(string propName, object value, string propName2, object value2, Type type)
        {
            // Same as the single-property overload; how the two criteria combine is up to the
            // store's CreateSearchFilter.
            var filter = CreateSearchFilter(propName, value, propName2, value2, type);
            return Search(filter, type);
        }


        /// <summary>
        /// Create a search filter matching a property
        /// </summary>
        /// <param name="propName">Name of the property</param>
        /// <param name="value">Target value</param>
        /// <param name="type">Type of the objects</param>
        public abstract SearchFilter CreateSearchFilter(string propName, object value, Type type);

        /// <summary>
        /// Create a search filter using generic type
        /// </summary>
        /// <typeparam name="T">Type of the objects</typeparam>
        /// <param name="propName">Name of the property</param>
        /// <param name="value">Target value</param>
        public SearchFilter CreateSearchFilter<T>(string propName, object value) where T : class
        {
            return CreateSearchFilter(propName, value, typeof(T));
        }

        /// <summary>
        /// Create a search filter matching two properties
        /// </summary>
        /// <param name="propName">Name of the first property</param>
        /// <param name="value">Target value for the first property</param>
        /// <param name="propName2">Name of the second property</param>
        /// <param name="value2">Target value for the second property</param>
        /// <param name="type">Type of the objects</param>
        public abstract SearchFilter CreateSearchFilter(string propName, object value, string propName2, object value2,
            Type type);


        /// <summary>
        /// Create a search filter using generic type
        /// </summary>
        /// <typeparam name="T">Type of the objects</typeparam>
        /// <param name="propName">Name of the first property</param>
        /// <param name="value">Target value for the first property</param>
        /// <param name="propName2">Name of the second property</param>
        /// <param name="value2">Target value for the second property</param>
        public SearchFilter CreateSearchFilter<T>(string propName, object value, string propName2, object value2) where T : class
        {
            return CreateSearchFilter(propName, value, propName2, value2, typeof(T));
        }


        /// <summary>
        /// Retrieve all the objects from the data store that are of a given type
        /// </summary>
        /// <param name="type">Type of objects</param>
        public abstract IEnumerable<object> GetAllObjects(Type type);

        /// <summary>
        /// Retrieve objects from the data store which satisfy some given properties matching critera and using pagination
        /// </summary>
        /// <param name="type">Type of the objects</param>
        /// <param name="count">Max count of returned objects</param>
        /// <param name="filters">Filter for properties matching</param>
        /// <param name="sortOrder">Order by sorted by item id</param>
        /// <param name="continuousToken">Token issued for subsquent call</param>
        public abstract EnumerableSegment GetAllObjects(Type type, int? count, IDictionary<string,object> filters=null,
            SortOrder sortOrder = SortOrder.Ascending, string continuousToken = null);

        /// <summary>
        /// Retrieved all the objects from the data store of a given type using a generic parameter
        /// </summary>
        /// <typeparam name="T">TYpe of the objects</typeparam>
        public IEnumerable<T> GetAllObjects<T>() where T : class
        {
            // Lazily cast like Search<T>. Enumerating a type mismatch throws, but the call itself
            // does not.
            return GetAllObjects(typeof(T)).Cast<T>();
        }

        /// <summary>
        /// Retrieve a segment of the objects from the data store of a given type using a generic parameter
        /// </summary>
        public EnumerableSegment<T> GetAllObjects<T>(int? count, IDictionary<string, object> filters=null, SortOrder sortOrder = SortOrder.Ascending, string continuousToken = null)
        {
            // Unlike the other generic helpers, this overload has no class constraint on T.
            var segment = GetAllObjects(typeof(T), count, filters, sortOrder, continuousToken);
            // The token is copied unchanged so it can be handed to the next call. A null
            // Collection makes Cast throw ArgumentNullException.
            return new EnumerableSegment<T>() { Collection = segment.Collection.Cast<T>(), ContinuousToken = segment.ContinuousToken };
        }

        /// <summary>
        /// Update a property
        /// </summary>
        public abstract void UpdateProperty(string objectId, string propName, object value);

        #endregion

        /// <summary>
        /// Get the count of elements
        /// </summary>
        public abstract long Count();

        public abstract void PushToPropertyList<T>(string objectId, string propName, T value);

        public abstract void PullFromPropertyList<T>(string objectId, string propName, T value);

        public DataStore(DataStoreSettings settings)
        {
            // Runs for every store instance and before _settings is assigned, so the conventions
            // are in place before a subclass constructor runs.
            SerializationSetting.AddConventions();
            _settings = settings;
        }
    }

}
