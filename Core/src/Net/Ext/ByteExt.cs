/*
 * Tests one bit, where position 0 is the least significant: 0x04 has bit 2 set.
 */
namespace Core.Net.Ext;

public static class ByteExt
{
    public static bool IsBitSet(this byte b, int pos)
    {
        return (b >> pos & 1) != 0;
    }

}
