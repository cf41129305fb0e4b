/*
 * Stores each serialized object's concrete type as a "_t" element holding its type-and-assembly
 * name. On read, it looks ahead at that element to resolve the type before deserialization begins.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization.Conventions;
using Melmedex.Tools.Common;

namespace Melmedex.DataModel.Core
{
    public class AssemblyQualifiedNameDiscriminatorConvention : IDiscriminatorConvention
    {
        public string ElementName
        {
            get { return "_t"; }
        }

        public Type GetActualType(IBsonReader bsonReader, Type nominalType)
        {
            // The bookmark lets the reader rewind after the look-ahead, so the deserializer that
            // follows still starts at the document's beginning.
            var bookmark = bsonReader.GetBookmark();
            bsonReader.ReadStartDocument();

            var assemblyQualifiedName = string.Empty;

            // A document without "_t" fails with NotSupportedException instead of falling back to
            // nominalType.
            if (bsonReader.FindElement(ElementName))
                assemblyQualifiedName = bsonReader.ReadString();
            else
                throw new NotSupportedException();

            bsonReader.ReturnToBookmark(bookmark);
            return System.Type.GetType(assemblyQualifiedName);
        }

        public BsonValue GetDiscriminator(Type nominalType, Type actualType)
        {
            return actualType.GetTypeAndAssemblyName();
        }
    }
}
