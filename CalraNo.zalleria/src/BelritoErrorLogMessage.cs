/*
 * Decodes one 8-byte log record into a big-endian 32-bit timestamp, a big-endian 16-bit raw error
 * code and two data bytes. The raw code is then mapped to a named error code.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace CalraNo.zalleria;

public class BelritoErrorLogMessage
{
    public uint Timestamp { get; private set; }

    public ushort ErrorCodeRaw { get; private set; }

    public byte AdditionalDataByte1 { get; private set; }
    public byte AdditionalDataByte2 { get; private set; }

    /// <summary>
    /// Only these five raw codes have names. Any other raw value comes out of ErrorCode as Unknown.
    /// </summary>
    private readonly Dictionary<ushort, BelritoErrorCode> errorCodeMap = new Dictionary<ushort, BelritoErrorCode>
    {
        { 1001, BelritoErrorCode.PremoteActive},
        { 1002, BelritoErrorCode.ConferoSecondaryWrite },
        { 1003, BelritoErrorCode.MasterRegionChange },
        { 831, BelritoErrorCode.ControllerUnknownProductId },
        { 832, BelritoErrorCode.ControllerPowerCycle }
    };

    public BelritoErrorCode ErrorCode {
        get
        {
            if (errorCodeMap.ContainsKey(ErrorCodeRaw))
            {
                return errorCodeMap[ErrorCodeRaw];
            }
            return BelritoErrorCode.Unknown;
        }
    }
    public BelritoErrorLogMessage(byte[] logMsgBytes)
    {
        // Any length other than 8 throws. Callers must cut the log area into records first, as
        // Fixture does in steps of eight.
        if (logMsgBytes.Length != 8)
        {
            throw new ArgumentException("Log message byte length must be 8");
        }
        var span = new ReadOnlySpan<byte>(logMsgBytes);

        Timestamp = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(0, 4));
        ErrorCodeRaw = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(4, 2));
        AdditionalDataByte1 = span[6];
        AdditionalDataByte2 = span[7];
    }

    public override string ToString()
    {
        // The raw code is printed in hex and in decimal, so 1001 appears as 03E9/1001, followed by
        // its mapped error code.
        return $"TS: {Timestamp}, ErrorCode: {ErrorCodeRaw:X4}/{ErrorCodeRaw} ({ErrorCode}), Data: [{AdditionalDataByte1:X2},{AdditionalDataByte2:X2}]";
    }
}
