/*
 * Parses the config and log areas handed to a Fixture. The first six config bytes become RDM_UID,
 * the remaining bytes are walked as type-length-value PID entries, and the log is split into
 * 8-byte error records. CRC validity is computed on demand against the CRCs taken from the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Buffers.Binary;

namespace CalraNo.zalleria;

public class Fixture
{
    public byte[] RDM_UID { get; private set; } = new byte[6];
    private ushort configCRC;
    private ushort logCRC;
    public BelritoHeader Header {get; private set;}
    public byte[] RawConfigBytes { get; private set; } = [];
    public byte[] RawChangeBytes { get; private set; } = [];
    public byte[] RawLogBytes { get; private set; } = [];
    /// <summary>
    /// Recomputed from the stored bytes on every access and compared with the header CRC.
    /// </summary>
    public bool ConfigCRCValid { get { return CRC16.Calculate(RawConfigBytes) == configCRC; } }

    /// <summary>
    /// A missing log area, which the tag reader passes as null when the log length is zero, counts
    /// as valid.
    /// </summary>
    public bool LogCRCValid { get { if (RawLogBytes == null) return true; return CRC16.Calculate(RawLogBytes) == logCRC; } }

    public List<GenericPID> PIDs = new List<GenericPID>();
    public List<ushort> UnknownPIDs = new List<ushort>();

    public List<BelritoErrorLogMessage> LogMessages = new List<BelritoErrorLogMessage>();

    public Fixture(BelritoHeader header, byte[] configBytes, byte[] changesBytes, byte[] logBytes, ushort inpConfigCRC, ushort inpLogCRC)
    {
        Header = header;
        RawConfigBytes = configBytes;
        RawChangeBytes = changesBytes;
        RawLogBytes = logBytes;
        configCRC = inpConfigCRC;
        logCRC = inpLogCRC;
        if (configBytes.Length < 6)
        {
            throw new ArgumentException($"Config bytes too short {configBytes.Length} instead of at least 6");
        }
        Array.Copy(configBytes, RDM_UID, 6);

        var span = new ReadOnlySpan<byte>(configBytes);
        int index = 6;
        while (index < configBytes.Length)
        {
            // Each entry needs a two-byte big-endian type and a length byte, so fewer than three
            // remaining bytes throw.
            if (index + 2 >= configBytes.Length)
            {
                throw new ArgumentException($"Truncated PID entry at offset {index}");
            }
            // The length byte counts only the data. Bytes 00 10 02 AA BB therefore give 2 + 3 = 5
            // bytes for the whole entry.
            int length = configBytes[index+2] + 3;
            if (length > configBytes.Length - index)
            {
                throw new ArgumentException($"PID entry at offset {index} with length {length} exceeds config data length {configBytes.Length}");
            }
            var slicedArray = span.Slice(index, length);
            // The type is read before parsing so it can still be recorded if FromBytes rejects the
            // entry. A rejected entry is skipped rather than stopping the parse.
            BinaryPrimitives.TryReadUInt16BigEndian(slicedArray.Slice(0, 2), out var type);
            try
            {
                var newPid = GenericPID.FromBytes(slicedArray);
                PIDs.Add(newPid);
            }
            catch (ArgumentException)
            {
                UnknownPIDs.Add(type);
            }
            index += length;
        }


        // Logs
        if (logBytes != null)
        {
            // Each record is eight bytes, so 24 log bytes give three messages kept in their stored
            // order.
            if (logBytes.Length % 8 != 0)
            {
                throw new ArgumentException("Log byte not a multiple of 8");
            }
            for(int i = 0; i < logBytes.Length; i+=8)
            {
                var newLogMessage = new BelritoErrorLogMessage(logBytes.Skip(i).Take(8).ToArray());
                LogMessages.Add(newLogMessage);
            }
        }
    }
}
