/*
 * Builds and checks the byte frames exchanged with the tester. A frame holds an 'IP' marker,
 * version 1, the message type, a transaction id, a command code, a big-endian 16-bit payload
 * length, the payload, a big-endian CRC-16 over all preceding bytes, and an 'ED' tail. Build and
 * Parse share this layout, so Parse accepts what Build produces whenever the type is Request or
 * Response. Parse checks length, header, version, type, declared length, checksum and tail in that
 * order, and throws IpTesterProtocolException at the first failure.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace CalraNo.solmelor.Protocol;

/// <summary>
/// Reads and writes IPT data frames.
/// </summary>
public static class FrameCodec
{
    /// <summary>Builds a frame from the given parts and appends the CRC-16 and the end marker.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The payload is longer than 65535 bytes.</exception>
    public static byte[] Build(MessageType messageType, byte transactionId, byte commandCode, ReadOnlySpan<byte> payload)
    {
        // The length field has 16 bits, so a longer payload would wrap in the ushort cast below
        // and announce a wrong length.
        if (payload.Length > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), payload.Length, "The payload must not exceed 65535 bytes.");
        }

        // Eight header bytes, two CRC bytes and two tail bytes. A 3-byte payload gives a 15-byte
        // frame, with the CRC at offsets 11–12 and the tail at 13–14.
        byte[] frame = new byte[12 + payload.Length];
        frame[0] = (byte)'I';
        frame[1] = (byte)'P';
        frame[2] = 1;
        frame[3] = (byte)messageType;
        frame[4] = transactionId;
        frame[5] = commandCode;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(6), (ushort)payload.Length);
        payload.CopyTo(frame.AsSpan(8));

        int checksumOffset = 8 + payload.Length;
        ushort checksum = Crc16.Compute(frame.AsSpan(0, checksumOffset));
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(checksumOffset), checksum);
        frame[checksumOffset + 2] = (byte)'E';
        frame[checksumOffset + 3] = (byte)'D';

        return frame;
    }

    /// <summary>Parses a frame and verifies its length, markers, type and checksum.</summary>
    /// <exception cref="IpTesterProtocolException">The frame is malformed or its checksum does not match.</exception>
    public static IpTesterFrame Parse(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 12)
        {
            throw new IpTesterProtocolException($"The frame is too short: {frame.Length} bytes received, at least 12 bytes expected.");
        }

        if (frame[0] != (byte)'I' || frame[1] != (byte)'P')
        {
            throw new IpTesterProtocolException($"Invalid frame header: 0x{frame[0]:X2} 0x{frame[1]:X2}.");
        }

        byte version = frame[2];
        if (version != 1)
        {
            throw new IpTesterProtocolException($"Unsupported protocol version: 0x{version:X2}.");
        }

        byte typeByte = frame[3];
        if (typeByte != (byte)MessageType.Request && typeByte != (byte)MessageType.Response)
        {
            throw new IpTesterProtocolException($"Invalid message type: 0x{typeByte:X2}.");
        }

        byte transactionId = frame[4];
        byte commandCode = frame[5];
        int dataLength = BinaryPrimitives.ReadUInt16BigEndian(frame[6..]);

        // Requiring an exact length rejects both truncated and padded input, and keeps the
        // checksum and tail reads below inside the span.
        if (frame.Length != 12 + dataLength)
        {
            throw new IpTesterProtocolException($"Data length mismatch: {dataLength} payload bytes announced, {frame.Length - 12} bytes received.");
        }

        int checksumOffset = 8 + dataLength;
        ushort received = BinaryPrimitives.ReadUInt16BigEndian(frame[checksumOffset..]);
        // The checksum is compared before the tail, so a frame with both faults reports the CRC
        // error.
        ushort calculated = Crc16.Compute(frame[..checksumOffset]);
        if (received != calculated)
        {
            throw new IpTesterProtocolException($"CRC error: received 0x{received:X4}, calculated 0x{calculated:X4}.");
        }

        if (frame[checksumOffset + 2] != (byte)'E' || frame[checksumOffset + 3] != (byte)'D')
        {
            throw new IpTesterProtocolException($"Invalid frame tail: 0x{frame[checksumOffset + 2]:X2} 0x{frame[checksumOffset + 3]:X2}.");
        }

        // ToArray copies the payload, so the returned frame does not refer to the caller's buffer.
        byte[] payload = frame.Slice(8, dataLength).ToArray();
        return new IpTesterFrame((MessageType)typeByte, transactionId, commandCode, payload, received);
    }
}
