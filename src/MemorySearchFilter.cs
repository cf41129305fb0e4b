/*
 * A search filter that carries a sequence of string-keyed objects, rather than a predicate or a
 * property match.
 */
using Newtonsoft.Json;
using Melmedex.Tools.Common;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.IdGenerators;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using MongoDB.Bson.Serialization;

namespace Melmedex.DataModel.Core
{
    public class MemorySearchFilter : SearchFilter
    {
        public IEnumerable<KeyValuePair<string, object>> Objects { get; set; }
    }
}
