/*
 * Resolves type names used in serialized text to Type objects and asks the registered modules for
 * subtypes. Built-in short names are checked first, then each module in CModules.Modules in order,
 * and the first match wins.
 */
using Core.Misc;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Core.Reflection
{
    public static class TypeUtils
    {
        /// <summary>
        /// Public and mutable, so entries added here take precedence over any module's type with
        /// the same name.
        /// </summary>
        public static Dictionary<string, Type> BuiltinTypes = new Dictionary<string, Type>
        {
            { "String", typeof(string) },
            { "Attribute", typeof(Attribute) },
            { "Byte", typeof(byte) },
            { "Int", typeof(int) },
            { "UInt", typeof(uint) },
            { "UInt16", typeof(UInt16) },
            { "Int16", typeof(Int16) },
            { "UInt32", typeof(UInt32) },
            { "Int32", typeof(Int32) }
        };

        /// <summary>
        /// Throws instead of returning null when no source knows the name; TypeFromPretty catches
        /// this and returns null.
        /// </summary>
        public static Type FromShortName(string shortName)
        {
            if (BuiltinTypes.TryGetValue(shortName, out Type builtin))
                return builtin;

            foreach (var m in Core.CModules.Modules)
            {
                if (m.TryGetType(shortName, out Type t))
                {
                    return t;
                }
            }
            throw new Exception("ShortName \"" + shortName + "\" could not be resolved.");
        }

        /// <summary>
        /// Returns the first module's answer only, unlike TryGetSubTypes, which merges all modules.
        /// An empty list means no module matched.
        /// </summary>
        public static IList<Type> GetSubTypes(Type type)
        {
            foreach (var m in Core.CModules.Modules)
            {
                if (m.TryGetSubTypes(type, out var types))
                    return types;
            }
            return new List<Type>();
        }

        /// <summary>
        /// Joins the answers of all modules, since subtypes of one type may live in several modules.
        /// </summary>
        public static bool TryGetSubTypes(Type type, out List<Type> subTypes)
        {
            subTypes = new List<Type>();
            foreach (var m in Core.CModules.Modules)
            {
                if (m.TryGetSubTypes(type, out var moduleTypes))
                    subTypes.AddRange(moduleTypes);
            }
            // Modules that answer with empty lists still produce false here.
            return subTypes.Count > 0;
        }
    }
}
