/*
 * Holds the decoded header fields: the start, length and CRC of the config, change and log areas,
 * and the raw header bytes, which default to an empty array.
 */
namespace CalraNo.zalleria;

public class BelritoHeader
{
    public ushort AreaConfigStart { get; set; }
    public ushort AreaConfigLength { get; set; }
    public ushort AreaConfigCRC { get; set; }
    public byte AreaConfigVersionCounter { get; set; }
    public ushort AreaChangeStart { get; set; }
    public ushort AreaChangeLength { get; set; }
    public ushort AreaLogStart { get; set; }
    public ushort AreaLogLength { get; set; }
    public ushort AreaLogCRC { get; set; }
    public ushort AreaLogNextWritePositionStartAddress { get; set; }

    public byte[] RawData{ get; set; } = [];
}
