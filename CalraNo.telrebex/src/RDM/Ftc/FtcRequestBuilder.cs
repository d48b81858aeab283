/*
 * Builds the request bodies and parses the response bodies of an RDM file-transfer exchange.
 * Builders write fixed big-endian layouts; InitiateSet and TransferUploadSet end with a CRC16 over
 * all preceding bytes, and the other builders add none. Each response type's TryParse rejects
 * spans shorter than its MinimumLength and reads later trailing fields through FtcResponseReader,
 * which yields 0 for an absent field, so shorter replies still parse. Requests after the initiate
 * step carry the session id as their first byte, and the initiate response reports a session id at
 * byte 5.
 */
using System.Buffers.Binary;

namespace CalraNo.telrebex.RDM.Ftc;

public static class FtcRequestBuilder
{
    public static byte[] BuildInitiateSet(byte sessionId, byte fileId, FtcTransferFlags transferFlags, ReadOnlySpan<byte> fileData, ushort ftcVersion = FtcConstants.FtcVersion)
    {
        // The fixed 30-byte layout is session 0, file 1, version 2-3, flags 4-5, file size 6-9, a
        // preview of the file's first bytes from 10, whole-file CRC 26-27 and packet CRC 28-29.
        var buffer = new byte[30];
        buffer[0] = sessionId;
        buffer[1] = fileId;
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(2), ftcVersion);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(4), (ushort)transferFlags);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(6), (uint)fileData.Length);
        // A file shorter than the preview length copies only its own bytes, and the rest of the
        // preview area stays zero.
        int initialCrcDataLength = Math.Min(FtcConstants.InitiateFilePreviewLength, fileData.Length);
        fileData[..initialCrcDataLength].CopyTo(buffer.AsSpan(10));
        // This CRC covers the full file data, not just the preview.
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(26), CRC16.Calculate(fileData.ToArray()));
        // This must run last, because it checksums bytes 0-27, including the file CRC just
        // written.
        AppendPacketCrc(buffer);
        return buffer;
    }

    public static byte[] BuildInitiateGet(byte fileId, FtcTransferFlags transferFlags, ushort ftcVersion = FtcConstants.FtcVersion)
    {
        // Six bytes with no packet CRC; the session byte is zero here.
        byte[] buffer = { 0x00, fileId, 0x00, 0x00, 0x00, 0x00 };
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(2), ftcVersion);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(4), (ushort)transferFlags);
        return buffer;
    }

    public static byte[] BuildTransferUploadSet(byte sessionId, uint dataOffset, ReadOnlySpan<byte> data)
    {
        // An oversized block throws before any buffer is allocated.
        if (data.Length > FtcConstants.MaxTransferBlockSize)
            throw new ArgumentException($"A transfer block must not exceed {FtcConstants.MaxTransferBlockSize} bytes.", nameof(data));
        // The 7 extra bytes are the session byte, the 4-byte offset and the 2-byte CRC: a 100-byte
        // block yields 107 bytes with the CRC at 105-106.
        var buffer = new byte[7 + data.Length];
        buffer[0] = sessionId;
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(1), dataOffset);
        data.CopyTo(buffer.AsSpan(5));
        AppendPacketCrc(buffer);
        return buffer;
    }

    public static byte[] BuildCommit(byte sessionId, FtcTransferFlags commitFlags)
    {
        // Three bytes: the session, then the flags big-endian, with no packet CRC.
        byte[] buffer = { sessionId, 0x00, 0x00 };
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(1), (ushort)commitFlags);
        return buffer;
    }

    /// <summary>
    /// The body is the single session byte.
    /// </summary>
    public static byte[] BuildCancel(byte sessionId) => new[] { sessionId };

    private static void AppendPacketCrc(byte[] buffer)
    {
        // The CRC covers everything except the final two bytes, which then receive it high byte
        // first; callers must size the buffer with those two bytes reserved.
        ushort packetCrc = CRC16.Calculate(buffer[..^2]);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(buffer.Length - 2), packetCrc);
    }
}

/// <summary>
/// Bytes 0-21 are required and read directly; the delay and accumulation fields from 22 to 37 are
/// optional and read as 0 when absent.
/// </summary>
public sealed class FtcInitiateResponse
{
    public const int MinimumLength = 22;

    public FtcResponseStatus ResponseStatus { get; init; }
    public uint ResponseData { get; init; }
    public byte SessionId { get; init; }
    public byte FileId { get; init; }
    public ushort FtcVersion { get; init; }
    public uint FileSize { get; init; }
    public uint Capabilities { get; init; }
    public uint DataOffset { get; init; }
    public byte TransferBlockSize { get; init; }
    public uint InitialDelayTime { get; init; }
    public ushort InterPacketDelayTime { get; init; }
    public uint AccumulatedByteCount { get; init; }
    public ushort AccumulatedByteDelayTime { get; init; }
    public ushort ValidationDelayTime { get; init; }
    public ushort MaxInterPacketDelayTime { get; init; }

    public static bool TryParse(ReadOnlySpan<byte> data, out FtcInitiateResponse response)
    {
        // On failure the out value is null, so callers must check the return value before using
        // it.
        response = null!;
        if (data.Length < MinimumLength) return false;
        // A 30-byte response fills InitialDelayTime (22-25) and InterPacketDelayTime (26-27),
        // while AccumulatedByteCount needs 32 bytes and stays 0.
        response = new FtcInitiateResponse
        {
            ResponseStatus = (FtcResponseStatus)data[0],
            ResponseData = BinaryPrimitives.ReadUInt32BigEndian(data[1..]),
            SessionId = data[5],
            FileId = data[6],
            FtcVersion = BinaryPrimitives.ReadUInt16BigEndian(data[7..]),
            FileSize = BinaryPrimitives.ReadUInt32BigEndian(data[9..]),
            Capabilities = BinaryPrimitives.ReadUInt32BigEndian(data[13..]),
            DataOffset = BinaryPrimitives.ReadUInt32BigEndian(data[17..]),
            TransferBlockSize = data[21],
            InitialDelayTime = FtcResponseReader.ReadUInt32(data, 22),
            InterPacketDelayTime = FtcResponseReader.ReadUInt16(data, 26),
            AccumulatedByteCount = FtcResponseReader.ReadUInt32(data, 28),
            AccumulatedByteDelayTime = FtcResponseReader.ReadUInt16(data, 32),
            ValidationDelayTime = FtcResponseReader.ReadUInt16(data, 34),
            MaxInterPacketDelayTime = FtcResponseReader.ReadUInt16(data, 36),
        };
        return true;
    }

    public override string ToString() =>
        $"Status={ResponseStatus}, Session=0x{SessionId:X2}, File=0x{FileId:X2}, Size={FileSize}, " +
        $"Block={TransferBlockSize}, InitialDelay={InitialDelayTime}ms, InterPacket={InterPacketDelayTime}ms, " +
        $"AccBytes={AccumulatedByteCount}/{AccumulatedByteDelayTime}ms, Validation={ValidationDelayTime}ms, " +
        $"MaxInterPacket={MaxInterPacketDelayTime}ms";
}

/// <summary>
/// Nine bytes: the status, response data at 1-4 and the data offset at 5-8.
/// </summary>
public sealed class FtcTransferUploadResponse
{
    public const int MinimumLength = 9;
    public FtcResponseStatus ResponseStatus { get; init; }
    public uint ResponseData { get; init; }
    public uint DataOffset { get; init; }

    public static bool TryParse(ReadOnlySpan<byte> data, out FtcTransferUploadResponse response)
    {
        response = null!;
        if (data.Length < MinimumLength) return false;
        response = new FtcTransferUploadResponse
        {
            ResponseStatus = (FtcResponseStatus)data[0],
            ResponseData = BinaryPrimitives.ReadUInt32BigEndian(data[1..]),
            DataOffset = BinaryPrimitives.ReadUInt32BigEndian(data[5..]),
        };
        return true;
    }

    public override string ToString() => $"Status={ResponseStatus}, ResponseData={ResponseData}, DataOffset={DataOffset}";
}

/// <summary>
/// The status, response data and flags occupy bytes 0-6; the file CRC at 7-8 and the UID at 9-14
/// are optional.
/// </summary>
public sealed class FtcCommitResponse
{
    public const int MinimumLength = 7;
    public FtcResponseStatus ResponseStatus { get; init; }
    public uint ResponseData { get; init; }
    public FtcTransferFlags CommitFlags { get; init; }
    public ushort CalculatedFileCrc { get; init; }
    public RdmUid? ExpectedUid { get; init; }
    /// <summary>
    /// ResponseData is taken as milliseconds here.
    /// </summary>
    public TimeSpan CommitTime => TimeSpan.FromMilliseconds(ResponseData);

    public static bool TryParse(ReadOnlySpan<byte> data, out FtcCommitResponse response)
    {
        response = null!;
        if (data.Length < MinimumLength) return false;
        RdmUid? uid = null;
        // The UID is built only when bytes 9-14 all exist, from a 16-bit value at 9-10 and a
        // 32-bit value at 11-14 in that order; a 12-byte response leaves ExpectedUid null.
        if (data.Length >= 15)
        {
            uid = new RdmUid(
                BinaryPrimitives.ReadUInt16BigEndian(data[9..]),
                BinaryPrimitives.ReadUInt32BigEndian(data[11..]));
        }
        // CalculatedFileCrc needs at least 9 bytes, so a 7- or 8-byte response reports 0.
        response = new FtcCommitResponse
        {
            ResponseStatus = (FtcResponseStatus)data[0],
            ResponseData = BinaryPrimitives.ReadUInt32BigEndian(data[1..]),
            CommitFlags = (FtcTransferFlags)BinaryPrimitives.ReadUInt16BigEndian(data[5..]),
            CalculatedFileCrc = FtcResponseReader.ReadUInt16(data, 7),
            ExpectedUid = uid,
        };
        return true;
    }

    public override string ToString() =>
        $"Status={ResponseStatus}, CommitTime={ResponseData}ms, Flags={CommitFlags}, " +
        $"FileCRC=0x{CalculatedFileCrc:X4}, ExpectedUID={ExpectedUid?.ToString() ?? "-"}";
}

/// <summary>
/// Holds only the status and response data from bytes 0-4.
/// </summary>
public sealed class FtcCancelResponse
{
    public const int MinimumLength = 5;
    public FtcResponseStatus ResponseStatus { get; init; }
    public uint ResponseData { get; init; }

    public static bool TryParse(ReadOnlySpan<byte> data, out FtcCancelResponse response)
    {
        response = null!;
        if (data.Length < MinimumLength) return false;
        response = new FtcCancelResponse
        {
            ResponseStatus = (FtcResponseStatus)data[0],
            ResponseData = BinaryPrimitives.ReadUInt32BigEndian(data[1..]),
        };
        return true;
    }

    public override string ToString() => $"Status={ResponseStatus}, ResponseData={ResponseData}";
}

/// <summary>
/// Reads optional trailing fields big-endian and returns 0 instead of throwing when the span ends
/// before offset plus width; for example, ReadUInt16 at offset 36 needs at least 38 bytes.
/// </summary>
internal static class FtcResponseReader
{
    public static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset) =>
        data.Length >= offset + 2 ? BinaryPrimitives.ReadUInt16BigEndian(data[offset..]) : (ushort)0;

    public static uint ReadUInt32(ReadOnlySpan<byte> data, int offset) =>
        data.Length >= offset + 4 ? BinaryPrimitives.ReadUInt32BigEndian(data[offset..]) : 0u;
}
