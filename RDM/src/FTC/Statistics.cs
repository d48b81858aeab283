/*
 * Collects timing and packet counters for a transfer as observable properties.
 * ReportInterPacketDelay is the only method that updates values here: it feeds each measured delay
 * into a smoothing average and keeps a running minimum and maximum. The packet, retry and time
 * counters are set from outside.
 */
using Core;
using Core.Misc;

namespace RDM.FTC;

public class Statistics : PropertyBag
{
    [Internal] public IProperty<double> AvgInterPacketDelayProperty;
    [Internal] public IProperty<uint> MaxInterPacketDelayProperty;
    [Internal] public IProperty<uint> MinInterPacketDelayProperty;
    [Internal] public IProperty<uint> PacketsAcknowledgedProperty;
    [Internal] public IProperty<uint> PacketsSendProperty;
    [Internal] public IProperty<uint> RetriesProperty;
    [Internal] public IProperty<uint> TotalElapsedTimeProperty;

    public double AvgInterPacketDelay
    {
        get => AvgInterPacketDelayProperty.Value;
        set => AvgInterPacketDelayProperty.Value = value;
    }

    public uint MinInterPacketDelay
    {
        get => MinInterPacketDelayProperty.Value;
        set => MinInterPacketDelayProperty.Value = value;
    }

    public uint MaxInterPacketDelay
    {
        get => MaxInterPacketDelayProperty.Value;
        set => MaxInterPacketDelayProperty.Value = value;
    }

    public uint PacketsSend
    {
        get => PacketsSendProperty.Value;
        set => PacketsSendProperty.Value = value;
    }

    public uint PacketsAcknowledged
    {
        get => PacketsAcknowledgedProperty.Value;
        set => PacketsAcknowledgedProperty.Value = value;
    }

    public uint Retries
    {
        get => RetriesProperty.Value;
        set => RetriesProperty.Value = value;
    }

    public uint TotalElapsedTime
    {
        get => TotalElapsedTimeProperty.Value;
        set => TotalElapsedTimeProperty.Value = value;
    }

    /// <summary>
    /// Both averages are built with the same smoothing factor.
    /// </summary>
    protected EMA InterPacketDelayTimerEMA = new(0.045f);
    protected EMA ActualInterPacketDelayEMA = new(0.045f);

    public Statistics()
    {
        AvgInterPacketDelayProperty = AddCompileTimeProperty(nameof(AvgInterPacketDelay), 0.0);
        // Min starts at uint.MaxValue and Max at 0, so the first reported delay becomes both.
        // Reports of 40, 25 and 60 leave Min at 25 and Max at 60.
        MinInterPacketDelayProperty = AddCompileTimeProperty(nameof(MinInterPacketDelay), uint.MaxValue);
        MaxInterPacketDelayProperty = AddCompileTimeProperty(nameof(MaxInterPacketDelay), 0U);
        PacketsSendProperty = AddCompileTimeProperty(nameof(PacketsSend), 0U);
        PacketsAcknowledgedProperty = AddCompileTimeProperty(nameof(PacketsAcknowledged), 0U);
        RetriesProperty = AddCompileTimeProperty(nameof(Retries), 0U);
        TotalElapsedTimeProperty = AddCompileTimeProperty(nameof(TotalElapsedTime), 0U);
    }

    public void ReportInterPacketDelay(uint delta)
    {
        InterPacketDelayTimerEMA.Update(delta);

        // The average is cut to a whole number before it is stored, so its fractional part is
        // dropped.
        AvgInterPacketDelay = (uint)InterPacketDelayTimerEMA.Current;

        MinInterPacketDelay = Math.Min(MinInterPacketDelay, delta);

        MaxInterPacketDelay = Math.Max(MaxInterPacketDelay, delta);
    }
}
