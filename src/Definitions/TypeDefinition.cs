/*
 * Describes a named data-model type that may inherit from a base type; both type lookups walk the
 * BaseType chain upward from this type.
 */
using Melmedex.DataModel.Core.Runtime;
using System;
using System.Collections.Generic;

namespace Melmedex.DataModel.Core.Definitions
{
    public class TypeDefinition
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public TypeDefinition BaseType { get; set; }
        public TypeDefinition ElementType { get; set; }

        public Func<object, IEnumerable<object>> AllowedValues { get; set; }

        public Type InternalType { get; set; }

        /// <summary>
        /// Walks up the BaseType chain and returns the first InternalType that is set, so a derived
        /// type can inherit it. Some ancestor must set one.
        /// </summary>
        public Type GetInternalType()
        {
            var td = this;
            while (td.InternalType == null)
            {
                td = td.BaseType;
            }
            return td.InternalType;
        }

        /// <summary>
        /// Compares names by exact string equality up the chain, so a type whose base is named
        /// "Number" also matches "Number".
        /// </summary>
        public bool IsOfType(string typeName)
        {
            if (Name == typeName)
            {
                return true;
            }
            if (BaseType == null)
            {
                return false;
            }
            return BaseType.IsOfType(typeName);
        }

        public bool IsOfType(TypeDefinition type)
        {
            return IsOfType(type.Name);
        }
    }
}
