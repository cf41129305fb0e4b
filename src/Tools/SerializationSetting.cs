using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.Serializers;

namespace Melmedex.Tools.Common
{
    public static class SerializationSetting
    {
        private static readonly object _lock = new object();
        private static bool _added;

        /// <summary>
        /// Sets the BSON conventions the data stores rely on; later calls do nothing.
        /// Enums are written as their names, a stored _id is ignored for classes with no id
        /// member, and documents read back as object may be of the caller's own classes.
        /// </summary>
        public static void AddConventions()
        {
            lock (_lock)
            {
                if (_added)
                    return;
                var pack = new ConventionPack
                {
                    new EnumRepresentationConvention(BsonType.String),
                    new DelegatePostProcessingConvention("IgnoreIdWithoutIdMember", classMap =>
                    {
                        if (classMap.IdMemberMap == null)
                            classMap.SetIgnoreExtraElements(true);
                    })
                };
                ConventionRegistry.Register("Melmedex", pack, type => true);
                BsonSerializer.TryRegisterSerializer(new ObjectSerializer(type =>
                    ObjectSerializer.DefaultAllowedTypes(type) || !IsFrameworkType(type)));
                _added = true;
            }
        }

        private static bool IsFrameworkType(Type type)
        {
            var assembly = type.Assembly.GetName().Name;
            return assembly == "mscorlib" || assembly == "netstandard"
                || assembly.StartsWith("System") || assembly.StartsWith("Microsoft");
        }
    }
}
