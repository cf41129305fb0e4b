/*
 * Settings and filter types for a file-system store. The settings point Type at
 * FileSystemDataStore and add a directory, and the filter carries a predicate over objects
 * together with their target type.
 */
using Melmedex.Tools.Common;
using MongoDB.Bson;
using Newtonsoft.Json;
using System;

namespace Melmedex.DataModel.Core
{
    public class FileSystemSearchFilter:SearchFilter
    {
        public Func<object,bool> FilterFunction { get; set; }

        public Type Type { get; set; }
    }
    public class FileSystemDataStoreSettings:DataStoreSettings
    {
        public FileSystemDataStoreSettings()
        {
            Type = typeof(FileSystemDataStore).GetTypeAndAssemblyName();
        }

        public string Directory {get;set;}
    }
}
