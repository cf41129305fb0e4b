/*
 * Keeps objects as one JSON-text file per object, named "<objectId>.bson", in a single directory,
 * using the MongoDB BSON serializer for conversion. Every instance pointing at the same full
 * directory path shares one lock object from a static map, and reads, writes and deletes take that
 * lock. Searches and listings scan every .bson file, deserialize it against the requested type and
 * test it in memory. Property and list updates read the stored document as a BsonDocument, change
 * it and write the whole file back through StoreObject.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Tools.Common;
using System.Reflection;

namespace Melmedex.DataModel.Core
{
    public class FileSystemDataStore : DataStore
    {
        private DirectoryInfo _directory;
        private readonly string _directoryName;
        /// <summary>
        /// Keyed by full directory path, so separate stores over the same directory lock on the
        /// same object.
        /// </summary>
        static Dictionary<string, object> _lockDictionary = new Dictionary<string, object>();

        /// <summary>
        /// Creates the directory if it is missing, then registers a lock for its full path unless
        /// another instance already did.
        /// </summary>
        public FileSystemDataStore(FileSystemDataStoreSettings settings) : base(settings)
        {
            _directory = new DirectoryInfo(settings.Directory);
            if (!_directory.Exists)
            {
                _directory.Create();
            }
            _directoryName = _directory.FullName;
            if (!_lockDictionary.ContainsKey(_directoryName))
            {
                _lockDictionary[_directoryName] = new object();
            }
        }

        public override void Clear()
        {
            lock (_lockDictionary[_directoryName])
            {
                // Only files with the .bson extension are deleted; other files in the directory
                // are left in place.
                string[] dirFiles = Directory.GetFiles(_directory.FullName, "*.bson");
                foreach (string file in dirFiles)
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Builds the file path for an id and throws ArgumentException when the resolved path
        /// leaves the store directory. Example: directory "/data/store" and id "a1" give
        /// "/data/store/a1.bson", which starts with "/data/store/"; id "../x" resolves to
        /// "/data/x.bson" and throws.
        /// </summary>
        private string GetObjectFilePath(string objectId)
        {
            string baseDir = _directoryName;
            // Adding a trailing separator makes the prefix test exact, so a sibling such as
            // "/data/store2" cannot pass as "/data/store".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseDir.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            string objectFile = Path.GetFullPath(Path.Combine(_directoryName, objectId + ".bson"));
            if (!objectFile.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid object id.", "objectId");
            return objectFile;
        }

        public override Object GetObjectById(string objectId, Type type)
        {
            string objectFile = GetObjectFilePath(objectId);

            // A missing file returns null rather than throwing.
            if (File.Exists(objectFile))
            {
                lock (_lockDictionary[_directoryName])
                {
                    string bson = File.ReadAllText(objectFile);
                    return BsonSerializer.Deserialize(bson, type);
                }
            }
         
            return null;
        }

        /// <summary>
        /// Returns the object only when its deserialized runtime type passes the IsOrInheritsFrom
        /// check against the requested type; files of other types, or ones that fail to parse,
        /// yield null and are skipped by callers.
        /// </summary>
        private object DeserializeDocument(string bson, Type type)
        {
            // Looking up the class map registers the type with the serializer, so a discriminator
            // written for it can be resolved when deserializing as object.
            BsonClassMap.LookupClassMap(type);
            try
            {
                object obj = BsonSerializer.Deserialize(bson, typeof(object));
                if (obj.GetType().IsOrInheritsFrom(type))
                    return obj;
            }
            catch
            {
                // do nothing
            }
            return null;
        }

        public override SearchFilter CreateSearchFilter(string propName, Object value, Type type)
        {
            // The property is looked up on each call; object.Equals makes a null value match a
            // null property, and a null object (a skipped file) never matches.
            Func<Object, bool> filterFunction = (obj) =>
            {
                PropertyInfo propInfo = type.GetProperty(propName);
                return obj != null && object.Equals(propInfo.GetValue(obj), value);
            };

            return new FileSystemSearchFilter
            {
                Type = type,
                FilterFunction = filterFunction
            };
        }
        public override SearchFilter CreateSearchFilter(string propName, Object value, string propName2, Object value2, Type type)
        {
            Func<Object, bool> filterFunction = (obj) =>
            {
                PropertyInfo propInfo = type.GetProperty(propName);
                PropertyInfo propInfo2 = type.GetProperty(propName2);
                return obj != null && object.Equals(propInfo.GetValue(obj), value) && object.Equals(propInfo2.GetValue(obj), value2);
            };

            return new FileSystemSearchFilter
            {
                Type = type,
                FilterFunction = filterFunction
            };
        }

        /// <summary>
        /// The iterator is lazy, so the directory lock is held from the first MoveNext until
        /// enumeration finishes or is disposed. The filter must be a FileSystemSearchFilter; its
        /// own Type is not used here, only the type argument.
        /// </summary>
        public override IEnumerable<Object> Search(SearchFilter filter, Type type)
        {
            lock (_lockDictionary[_directoryName])
            {
                string[] files = Directory.GetFiles(_directory.FullName, "*.bson");
                foreach (string file in files)
                {
                    string bson = File.ReadAllText(file);
                    Object obj = DeserializeDocument(bson, type);
                    if ((filter as FileSystemSearchFilter).FilterFunction(obj))
                        yield return obj;
                }
            }
        }

        public override void StoreObject(string objectId, Object obj)
        {
            // Writes the JSON text of the document, overwriting any existing file for the id, so
            // it serves as both insert and replace.
            lock (_lockDictionary[_directoryName])
            {
                string objectFile = GetObjectFilePath(objectId);
                BsonDocument doc = obj.ToBsonDocument();
                string bson = doc.ToJson();
                File.WriteAllText(objectFile, bson);
            }
        }

        public override void UpdateObject(string objectId, Object obj)
        {
            StoreObject(objectId, obj);
        }

        public override void DeleteObject(string objectId)
        {
            string objectFile = GetObjectFilePath(objectId);

            if (File.Exists(objectFile))
            {
                lock (_lockDictionary[_directoryName])
                {
                    File.Delete(objectFile);
                }
            }
        }

        public override void DeleteObjects(SearchFilter filter)
        {
            // Unlike Search, this deserializes with the type stored in the filter.
            FileSystemSearchFilter fsFilter = filter as FileSystemSearchFilter;
            lock (_lockDictionary[_directoryName])
            {
                string[] files = Directory.GetFiles(_directory.FullName, "*.bson");
                foreach (string file in files)
                {
                    string bson = File.ReadAllText(file);
                    Object obj = DeserializeDocument(bson, fsFilter.Type);
                    if (fsFilter.FilterFunction(obj))
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        public override IEnumerable<Object> GetAllObjects(Type type)
        {
            lock (_lockDictionary[_directoryName])
            {
                string[] files = Directory.GetFiles(_directory.FullName, "*.bson");
                foreach (string file in files)
                {
                    string bson = File.ReadAllText(file);
                    Object obj = DeserializeDocument(bson, type);
                    if (obj != null)
                        yield return obj;
                }
            }
        }

        /// <summary>
        /// Reads the whole stored document, replaces or adds one element and rewrites the file.
        /// </summary>
        public override void UpdateProperty(string objectId, string propName, Object value)
        {
            BsonDocument obj = this.GetObjectById<BsonDocument>(objectId);
            obj.SetElement(new BsonElement(propName, BsonValue.Create(value)));
            UpdateObject(objectId, obj);
        }

        public override EnumerableSegment GetAllObjects(
            Type type,
            int? count,
            IDictionary<string, object> filters,
            SortOrder sortOrder = SortOrder.Ascending,
            string continuousToken = null)
        {
            // Each filter key must name a public property of type; values are compared with Equals
            // against the property value, so a null filter value throws when compared.
            Dictionary<PropertyInfo, Object> propFilters = new Dictionary<PropertyInfo, object>();
            if (filters != null)
            {
                foreach (var obj in filters)
                {
                    propFilters.Add(type.GetProperty(obj.Key), obj.Value);
                }
            }

            var fileNames = Directory.GetFiles(_directory.FullName, "*.bson").ToList();

            // Files are ordered by full path, which for one directory orders them by object id.
            switch (sortOrder)
            {
                case SortOrder.Ascending:
                    fileNames.Sort((fileA, fileB) => fileA.CompareTo(fileB));
                    break;
                case SortOrder.Descending:
                    fileNames.Sort((fileA, fileB) => -fileA.CompareTo(fileB));
                    break;
                default:
                    throw new NotImplementedException();
            }

            // The token is an object id; paging resumes strictly after its file. Example: files a,
            // b, c, d ascending with token "b" leave c, d; descending with token "c" leave b, a.
            if (continuousToken != null)
            {
                string starterFile = Path.Combine(_directory.FullName, continuousToken + ".bson");
                switch (sortOrder)
                {
                    case SortOrder.Ascending:
                        fileNames = fileNames.SkipWhile(f => starterFile.CompareTo(f) >= 0).ToList();
                        break;
                    case SortOrder.Descending:
                        fileNames = fileNames.SkipWhile(f => starterFile.CompareTo(f) <= 0).ToList();
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }

            var objects = new List<Object>();

            string token = null;
            foreach (string file in fileNames)
            {
                string fileName = Path.GetFileName(file);
                string curObjectId = fileName.Substring(0, fileName.Length - ".bson".Length);
                // The token tracks the last file examined, even if it was filtered out, so the
                // next page does not re-read it. It stays null only when no files remain after the
                // token.
                token = curObjectId;

                string bson = null;
                // Only the file read is locked; listing and deserialization run outside the lock.
                lock (_lockDictionary[_directoryName])
                {
                    bson = File.ReadAllText(file);
                }
                Object obj = DeserializeDocument(bson, type);
                bool includeObj = true;
                if (obj == null)
                {
                    includeObj = false;
                }
                else
                {
                    foreach (var kvp in propFilters)
                    {
                        if (!kvp.Value.Equals(kvp.Key.GetValue(obj)))
                        {
                            includeObj = false;
                            break;
                        }
                    }
                }
                if (includeObj)
                    objects.Add(obj);
                // Stops once count matches are collected. Example: count 2 over a, b, c with b
                // filtered out returns a and c with token "c".
                if (count.HasValue && objects.Count >= count)
                {
                    break;
                }
            }

            return new EnumerableSegment
            {
                ContinuousToken = token,
                Collection = objects
            };
        }

        public override long Count()
        {
            // Counts every .bson file in the directory, whatever type it holds.
            return Directory.GetFiles(_directory.FullName, "*.bson").Count();
        }

        public override void PullFromPropertyList<T>(string objectId, string propName, T value)
        {
            // The lock covers the whole read-modify-write; the monitor is reentrant, so the nested
            // locks taken by GetObjectById and StoreObject do not block.
            lock (_lockDictionary[_directoryName])
            {
                BsonDocument doc = this.GetObjectById<BsonDocument>(objectId);
                BsonArray list = doc.GetValue(propName).AsBsonArray;
                // Removes the first element equal to the converted value; the property must
                // already hold an array.
                list.Remove(BsonValue.Create(value));
                doc.Set(propName, list);

                UpdateObject(objectId, doc);
            }
        }

        public override void PushToPropertyList<T>(string objectId, string propName, T value)
        {
            lock (_lockDictionary[_directoryName])
            {
                BsonDocument doc = this.GetObjectById<BsonDocument>(objectId);
                BsonArray list = doc.GetValue(propName).AsBsonArray;
                // Appends even if an equal element is already present, so duplicates can
                // accumulate.
                list.Add(BsonValue.Create(value));
                doc.Set(propName, list);

                UpdateObject(objectId, doc);
            }
        }
    }
}
