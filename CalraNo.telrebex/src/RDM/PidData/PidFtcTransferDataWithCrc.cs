using System;
using System.Buffers.Binary;

namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// Represents the tail of an FTC_TRANSFER_CONTENTS payload.
/// This element handles the variable-length transfer data followed by the 2-byte Packet CRC.
/// </summary>
public sealed class PidFtcTransferDataWithCrc : PidDataElement
{
    /// <summary>
    /// Packet CRC from the response.
    /// </summary>
    public ushort PacketCrc { get; private set; }

    /// <summary>
    /// Length stays 0 because this field takes everything left in the payload rather than a fixed
    /// size.
    /// </summary>
    public override byte Length => 0;

    public override bool ConsumesRemainder => true;

    /// <summary>
    /// Transfer Data exactly as returned by the responding RDM device payload.
    /// </summary>
    public byte[] Data { get; private set; } = [];

    public PidFtcTransferDataWithCrc(string name) : base(name) { }

    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 2)
        {
            throw new ArgumentException("Buffer too small for FTC transfer data and Packet CRC.");
        }

        // The last two bytes are always taken as the CRC, so a 2-byte buffer gives empty Data.
        this.Data = bytes[..^2].ToArray();
        this.PacketCrc = BinaryPrimitives.ReadUInt16BigEndian(bytes[^2..]);
    }

    public override void WriteToBytes(Span<byte> bytes)
    {
        // Data goes first and the CRC goes directly after it, big-endian, at offset Data.Length.
        if (bytes.Length < this.Data.Length + 2)
        {
            throw new ArgumentException("Buffer too small for FTC transfer data and Packet CRC.");
        }

        this.Data.CopyTo(bytes);
        BinaryPrimitives.WriteUInt16BigEndian(bytes[this.Data.Length..], this.PacketCrc);
    }

    public override string ValueToString() =>
        $"Data={Convert.ToHexString(this.Data)}, Packet CRC=0x{this.PacketCrc:X4}";

    public override void ValueFromString(string value) => throw new NotSupportedException();

    public override string ToString() => this.Name + ": " + this.ValueToString();
}
