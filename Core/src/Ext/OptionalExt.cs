/*
 * Unwraps DynamicData Optional values, either to a default or by throwing.
 */
using System;
using DynamicData.Kernel;

namespace Core.Ext
{
    public static class OptionalExt
    {
        /// <summary>
        /// For reference types the result is null when empty, and for value types it is the type's
        /// default, such as 0.
        /// </summary>
        public static T? ItemOrDefault<T>(this Optional<T> o)
        {
            if (o.HasValue)
                return o.Value;
            return default(T);
        }

        public static T ItemOrException<T>(this Optional<T> o, string message = "Optional has no value.")
        {
            // The thrown type is the plain Exception, carrying the caller's message.
            if (!o.HasValue) throw new Exception(message);
            return o.Value;
        }
    }
}
