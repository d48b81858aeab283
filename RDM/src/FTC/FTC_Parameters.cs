/*
 * Holds the negotiated values of one file-transfer session as named properties, so they can be
 * observed like other property bags. Assign fills them from the initiate reply, and sessions then
 * advance CurrentOffset while transferring. Progress derives the completed fraction from
 * CurrentOffset and FileSize. Assign never touches TestMode or CurrentOffset, so both keep
 * whatever they held.
 */
using Core;
using RDM.PID.PD;

namespace RDM.FTC;

public class FTC_Parameters : PropertyBag
{
    [Internal] public IProperty<uint> AccumulatedByteCountProperty;
    [Internal] public IProperty<ushort> AccumulatedByteDelayProperty;
    [Internal] public IProperty<uint> CurrentOffsetProperty;
    [Internal] public IProperty<uint> FileSizeProperty;
    [Internal] public IProperty<uint> InitialDelayTimeProperty;
    [Internal] public IProperty<ushort> InterPacketDelayTimeProperty;
    [Internal] public IProperty<ushort> MaxInterPacketDelayTimeProperty;
    [Internal] public IProperty<byte> SessionIdProperty;
    [Internal] public IProperty<bool> TestModeProperty;
    [Internal] public IProperty<byte> TransferBlockSizeProperty;
    [Internal] public IProperty<ushort> ValidationDelayProperty;

    public byte SessionId
    {
        get => SessionIdProperty.Value;
        set => SessionIdProperty.Value = value;
    }

    public bool TestMode
    {
        get => TestModeProperty.Value;
        set => TestModeProperty.Value = value;
    }

    public uint FileSize
    {
        get => FileSizeProperty.Value;
        set => FileSizeProperty.Value = value;
    }

    public uint CurrentOffset
    {
        get => CurrentOffsetProperty.Value;
        set => CurrentOffsetProperty.Value = value;
    }

    public byte TransferBlockSize
    {
        get => TransferBlockSizeProperty.Value;
        set => TransferBlockSizeProperty.Value = value;
    }

    public uint InitialDelayTime
    {
        get => InitialDelayTimeProperty.Value;
        set => InitialDelayTimeProperty.Value = value;
    }

    public ushort InterPacketDelayTime
    {
        get => InterPacketDelayTimeProperty.Value;
        set => InterPacketDelayTimeProperty.Value = value;
    }

    public uint AccumulatedByteCount
    {
        get => AccumulatedByteCountProperty.Value;
        set => AccumulatedByteCountProperty.Value = value;
    }

    public ushort AccumulatedByteDelay
    {
        get => AccumulatedByteDelayProperty.Value;
        set => AccumulatedByteDelayProperty.Value = value;
    }

    public ushort ValidationDelay
    {
        get => ValidationDelayProperty.Value;
        set => ValidationDelayProperty.Value = value;
    }

    public ushort MaxInterPacketDelayTime
    {
        get => MaxInterPacketDelayTimeProperty.Value;
        set => MaxInterPacketDelayTimeProperty.Value = value;
    }

    /// <summary>
    /// Gives the fraction done, not a percentage: 51200 of 102400 bytes gives 0.5. A FileSize of 0
    /// returns 0 instead of dividing by zero, and an offset beyond FileSize yields a value above 1.
    /// </summary>
    [Internal] public float Progress => FileSize != 0 ? (float)CurrentOffset / FileSize : 0;

    /// <summary>
    /// Each property is registered under its C# name via nameof, so renaming a property renames its
    /// key too. Byte and ushort defaults are cast explicitly so the inferred generic type matches
    /// the declared IProperty type; all start at zero or false.
    /// </summary>
    public FTC_Parameters()
    {
        SessionIdProperty = AddCompileTimeProperty(nameof(SessionId), (byte)0);
        TestModeProperty = AddCompileTimeProperty<bool>(nameof(TestMode));
        FileSizeProperty = AddCompileTimeProperty<uint>(nameof(FileSize));
        CurrentOffsetProperty = AddCompileTimeProperty<uint>(nameof(CurrentOffset));
        TransferBlockSizeProperty = AddCompileTimeProperty(nameof(TransferBlockSize), (byte)0);
        InitialDelayTimeProperty = AddCompileTimeProperty<uint>(nameof(InitialDelayTime));
        InterPacketDelayTimeProperty = AddCompileTimeProperty(nameof(InterPacketDelayTime), (ushort)0);
        AccumulatedByteCountProperty = AddCompileTimeProperty<uint>(nameof(AccumulatedByteCount));
        AccumulatedByteDelayProperty = AddCompileTimeProperty(nameof(AccumulatedByteDelay), (ushort)0);
        ValidationDelayProperty = AddCompileTimeProperty(nameof(ValidationDelay), (ushort)0);
        MaxInterPacketDelayTimeProperty = AddCompileTimeProperty(nameof(MaxInterPacketDelayTime), (ushort)0);
    }

    /// <summary>
    /// Each value is read by field name and cast to its exact width. A missing field, or one stored
    /// with another type, makes the cast throw, and the fields assigned before it stay changed.
    /// </summary>
    public void Assign(PDSection initiateResult)
    {
        SessionId = (byte)initiateResult["SessionId"]!;
        FileSize = (uint)initiateResult["FileSize"]!;
        // TransferBlockSize is a byte, so a block is at most 255 bytes.
        TransferBlockSize = (byte)initiateResult["TransferBlockSize"]!;
        InitialDelayTime = (uint)initiateResult["InitialDelayTime"]!;
        InterPacketDelayTime = (ushort)initiateResult["InterPacketDelayTime"]!;
        AccumulatedByteCount = (uint)initiateResult["AccumulatedByteCount"]!;
        AccumulatedByteDelay = (ushort)initiateResult["AccumulatedByteDelay"]!;
        ValidationDelay = (ushort)initiateResult["ValidationDelay"]!;
        MaxInterPacketDelayTime = (ushort)initiateResult["MaxInterPacketDelayTime"]!;
    }
}
