using System;

namespace Melmedex.Tools.Common
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Full name of the type followed by its assembly's simple name, a form that
        /// Type.GetType resolves back to the type.
        /// </summary>
        public static string GetTypeAndAssemblyName(this Type type)
        {
            return $"{type.FullName}, {type.Assembly.GetName().Name}";
        }

        /// <summary>
        /// True when the type is baseType, derives from it or implements it.
        /// </summary>
        public static bool IsOrInheritsFrom(this Type type, Type baseType)
        {
            return baseType.IsAssignableFrom(type);
        }
    }
}
