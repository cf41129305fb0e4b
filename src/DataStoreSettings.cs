/*
 * Names the store class to instantiate, defaulting to MemoryDataStore.
 */
using Melmedex.Tools.Common;
using System;

namespace Melmedex.DataModel.Core
{
    public class DataStoreSettings
    {
        public string Type { get; set; } = typeof(MemoryDataStore).GetTypeAndAssemblyName();

    }
}
