using System;
using Core;
using PropertyBag = Core.PropertyBag;
using System.Text.Json.Serialization;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using RDM;

namespace DeviceModel.Model;

/// <summary>
/// Port instance
/// </summary>
public class Port : CObject
{
    /// <summary>
    ///     The bind index of this port.
    /// </summary>
    public byte BindIndex;

    /// <summary>
    ///     Whether background discovery is enabled on this port.
    /// </summary>
    [ReadOnly]
    public IProperty<bool> BackgroundDiscoveryProperty;

    /// <summary>
    ///     Whether this port outputs continuously.
    /// </summary>
    [ReadOnly]
    public IProperty<bool> ContinuousOutputProperty;

    /// <summary>
    ///     The numeric identifier (PortId) of this port.
    /// </summary>
    [ReadOnly]
    public IProperty<ushort> PortIdProperty;

    /// <summary>
    ///     The <see cref="PortType" /> of this port.
    /// </summary>
    [ReadOnly]
    public IProperty<PortType> PortTypeProperty;

    /// <summary>
    ///     Whether RDM is enabled on this port.
    /// </summary>
    [ReadOnly]
    public IProperty<bool> RdmEnabledProperty;

    /// <summary>
    ///     The Universe in which this port resides.
    /// </summary>
    public Universe Universe;

    /// <summary>
    ///     The numeric identifier of the universe into which this port outputs.
    /// </summary>
    [ReadOnly]
    public IProperty<ushort> UniAddressProperty;

    public Port()
    {
        BackgroundDiscoveryProperty = AddCompileTimeProperty(nameof(BackgroundDiscovery), false);
        ContinuousOutputProperty = AddCompileTimeProperty(nameof(ContinuousOutput), false);
        PortIdProperty = AddCompileTimeProperty(nameof(PortId), (ushort)0);
        PortTypeProperty = AddCompileTimeProperty(nameof(PortType), DeviceModel.Model.PortType.DMX);
        RdmEnabledProperty = AddCompileTimeProperty(nameof(RdmEnabled), false);
        UniAddressProperty = AddCompileTimeProperty(nameof(UniAddress), (ushort)0);
    }

    /// <summary>
    ///     The <see cref="PortType" /> of this port.
    /// </summary>
    [ReadOnly]
    public PortType PortType
    {
        get => PortTypeProperty.Value;
        set => PortTypeProperty.Value = value;
    }

    /// <summary>
    ///     The numeric identifier (PortId) of this port.
    /// </summary>
    [ReadOnly]
    public ushort PortId
    {
        get => PortIdProperty.Value;
        set => PortIdProperty.Value = value;
    }

    /// <summary>
    ///     The numeric identifier of the universe into which this port outputs.
    /// </summary>
    [ReadOnly]
    public ushort UniAddress
    {
        get => UniAddressProperty.Value;
        set => UniAddressProperty.Value = value;
    }

    /// <summary>
    ///     Whether RDM is enabled on this port.
    /// </summary>
    [ReadOnly]
    public bool RdmEnabled
    {
        get => RdmEnabledProperty.Value;
        set => RdmEnabledProperty.Value = value;
    }

    /// <summary>
    ///     Whether background discovery is enabled on this port.
    /// </summary>
    [ReadOnly]
    public bool BackgroundDiscovery
    {
        get => BackgroundDiscoveryProperty.Value;
        set => BackgroundDiscoveryProperty.Value = value;
    }

    /// <summary>
    ///     Whether this port outputs continuously.
    /// </summary>
    [ReadOnly]
    public bool ContinuousOutput
    {
        get => ContinuousOutputProperty.Value;
        set => ContinuousOutputProperty.Value = value;
    }

    /// <summary>
    ///     The Net network address.
    /// </summary>
    public byte NetAddress => (byte)((UniAddress >> 8) & 0x7F);

    /// <summary>
    ///     The Sub network address.
    /// </summary>
    public byte SubnetAddress => (byte)((UniAddress >> 4) & 0x0F);

    /// <summary>
    ///     The universe address lower nibble.
    /// </summary>
    public byte UniverseAddressLower => (byte)(UniAddress & 0x0F);

    /// <summary>
    ///     The universe address high byte.
    /// </summary>
    public byte UniverseAddressByteHigh => (byte)((UniAddress >> 8) & 0xFF);

    /// <summary>
    ///     The universe address lower byte.
    /// </summary>
    public byte UniverseAddressByteLow => (byte)(UniAddress & 0xFF);

    /// <summary>
    ///     Determines whether the specified <see cref="Port" /> is equal to this instance.
    /// </summary>
    /// <param name="p">The <see cref="Port" /> to compare with this instance.</param>
    /// <returns>
    ///     <c>true</c> if the specified <see cref="Port" /> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    public bool Equals(Port p)
    {
        return p is not null && PortId == p.PortId && BindIndex == p.BindIndex && UniAddress == p.UniAddress;
    }

    /// <summary>
    ///     Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    ///     A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
    /// </returns>
    public override int GetHashCode()
    {
        return PortId.GetHashCode() ^ BindIndex.GetHashCode() ^ UniAddress.GetHashCode();
    }
}

// Interface defining when two objects are considered equal regarding the fundamental type (which determines physical layout and other functions).
public interface ITypeEquatable<T>
{
    bool IsEquivalent(T other);
}

/// <summary>
/// The low values are sequential, not single bits, so combining them with | is not meaningful.
/// Only the two values shifted by 6 sit in separate higher bits.
/// </summary>
[Flags]
public enum PortType
{
    DMX = 0,
    MIDI = 1,
    AVAB = 2,
    COLORTRAN = 3,
    ADB = 4,
    ARTNET = 5,
    ARTNET_INPUT = 1 << 6,
    ARTNET_OUTPUT = 2 << 6
}
