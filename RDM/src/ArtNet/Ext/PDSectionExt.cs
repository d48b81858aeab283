/*
 * Computes a CRC16 over a section's binary form, consuming every byte except the last two;
 * sections shorter than two bytes feed nothing.
 */
using Core;
using Core.Net.Misc;
using RDM.Ext;
using RDM.PID.PD;

namespace ArtNet.Ext;

public static class PDSectionExt
{
    public static ushort CalculateCRC(this PDSection m)
    {
        var crc16 = new CRC16();

        var data = m.ToBinary();
        for (int i = 0; i < data.Length - 2; i++)
        {
            crc16.Consume(data[i]);
        }

        return crc16.Result;
    }
}
