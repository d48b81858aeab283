using System;
using ExtendedXmlSerializer;
using MoreLinq;
using Core;
using PropertyBag = Core.PropertyBag;
using DeviceModel.Caching;
using ACN_Lib.PacketsV4;
using System.Text.Json.Serialization;
using NetworkLib;
using DeviceModel.Collections;
using System.Reactive.Disposables;
using Metalama.Patterns.Observability;
using System.Reactive.Concurrency;

namespace DeviceModel.Model
{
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
}
