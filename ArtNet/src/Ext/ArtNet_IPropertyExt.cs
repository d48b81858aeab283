using Core;
using Core.Ext;
using Core.Misc;
using System;
using System.Net.Sockets;

namespace ArtNet.Ext
{
    /// <summary>
    /// IProperty - Extension
    /// </summary>
    public static class ArtNet_IPropertyExt
    {
        /// <summary>
        /// Returns the size of the property value in bytes.
        /// </summary>
        /// <param name="p">Property instance.</param>
        /// <returns>Size of the value in bytes.</returns>
        public static int SizeOf(this IProperty p)
        {
            var hintSize = p.Attributes.GetFirstOrDefault<LengthHint>();
            if (hintSize != null)
            {
                // A length hint always overrides the size implied by the value type.
                return hintSize.Length;
            }

            // when we arrive here we did not find a length hint.
            // this means we are using the default size depending on the type
            return p.ValueType.SizeOf();
        }
    }
}
