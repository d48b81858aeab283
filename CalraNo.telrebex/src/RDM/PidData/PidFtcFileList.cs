using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// Represents FTC_FILELIST payload entries as 43-byte records:
/// File ID (1), Capabilities (4), Description (32), Suffix (6).
/// </summary>
public sealed class PidFtcFileList(string name) : PidDataElement(name)
{
    /// <summary>
    /// 43 bytes per entry: 1 for the file ID, 4 for capabilities, 32 for the description and 6 for
    /// the suffix.
    /// </summary>
    private const int EntrySize = 43;
    private byte _length;

    public override byte Length => this._length;

    public override bool ConsumesRemainder => true;

    /// <summary>
    /// Parsed file list entries in payload order.
    /// </summary>
    public List<Entry> Entries { get; } = [];

    public override void ReadFromBytes(ReadOnlySpan<byte> bytes)
    {
        // A partial trailing entry rejects the whole payload. An empty payload gives no entries.
        if ((bytes.Length % EntrySize) != 0)
        {
            throw new ArgumentException($"FTC_FILELIST payload length is not a multiple of {EntrySize} bytes.");
        }

        // With six or more entries (258 bytes or more) the byte cast wraps, so Length does not
        // show the real payload size.
        this._length = (byte)bytes.Length;
        this.Entries.Clear();

        for (var offset = 0; offset < bytes.Length; offset += EntrySize)
        {
            var entrySpan = bytes.Slice(offset, EntrySize);
            var fileId = entrySpan[0];
            // Capabilities occupies bytes 1 to 4, read big-endian. The description starts at byte
            // 5 and the suffix at byte 37.
            var capabilities = BinaryPrimitives.ReadUInt32BigEndian(entrySpan.Slice(1, 4));
            var description = Encoding.ASCII.GetString(entrySpan.Slice(5, 32)).TrimEnd('\0', ' ');
            var suffix = Encoding.ASCII.GetString(entrySpan.Slice(37, 6)).TrimEnd('\0', ' ');

            this.Entries.Add(new Entry(fileId, capabilities, description, suffix));
        }
    }

    /// <summary>
    /// This field can only be read, and is never written.
    /// </summary>
    public override void WriteToBytes(Span<byte> bytes) => throw new NotSupportedException();

    public override string ValueToString()
    {
        if (this.Entries.Count == 0)
        {
            return "(empty)";
        }

        return string.Join(Environment.NewLine,
            this.Entries.Select((entry, index) =>
                $"[{index}] File ID=0x{entry.FileId:X2}, Capabilities=0x{entry.Capabilities:X8}, Description={entry.Description}, Suffix={entry.Suffix}"));
    }

    public override void ValueFromString(string value) => throw new NotSupportedException();

    public override string ToString() => this.Name + ": " + this.ValueToString();

    /// <summary>
    /// Represents one FTC file entry in FTC_FILELIST.
    /// </summary>
    /// <param name="FileId">Transferable File ID.</param>
    /// <param name="Capabilities">Bit-field of allowed transfer/management operations.</param>
    /// <param name="Description">ASCII description string.</param>
    /// <param name="Suffix">ASCII file suffix string.</param>
    public sealed record Entry(byte FileId, uint Capabilities, string Description, string Suffix);
}
