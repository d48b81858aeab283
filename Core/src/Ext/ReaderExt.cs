/*
 * Checks whether a BinaryReader has unread bytes left.
 */
using System.IO;

namespace Core.Ext
{
    public static class ReaderExt
    {
        public static bool HasNext(this BinaryReader r)
        {
            // Relies on BaseStream.Length, so the stream must support seeking.
            return r.BaseStream.Position != r.BaseStream.Length;
        }
    }
}
