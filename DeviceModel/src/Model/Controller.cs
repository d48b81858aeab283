using System.Net;
using System.Net.NetworkInformation;
using Core;
using Core.Misc.DynamicData;
using RDM;

namespace DeviceModel.Model;

/// <summary>
/// Represents a physical RDM controller instance.
/// </summary>
public class Controller : CObject, IController, ITypeEquatable<CObject>
{
    /// <summary>
    /// Whether or not DiscoveryDisable command is supported by this device.
    /// </summary>
    [ReadOnly]
    public IProperty<bool> DiscoveryDisableSupportedProperty;

    /// <summary>
    /// The ip endpoint property.
    /// </summary>
    [Internal]

// ReSharper disable once DebuggerTypeProxy
    public IProperty<IPEndPoint> IPEndPointProperty;

    /// <summary>
    /// The ip address property.
    /// </summary>
    public IProperty<IPAddress> IPAddressProperty;

    /// <summary>
    /// Whether or not our device is connected.
    /// </summary>
    [Internal]
    public IProperty<bool> IsConnectedProperty;

/// <summary>
/// The is locked property.
/// </summary>
    [Internal]
    public IProperty<bool> IsLockedProperty;

    /// <summary>
    /// The long name property.
    /// </summary>
    [Internal]
    public IProperty<string?> LongNameProperty;

    /// <summary>
    /// The mac address property.
    /// </summary>
    public IProperty<PhysicalAddress> MacProperty;

    /// <summary>
    /// The manufacturer label property.
    /// </summary>
    public IProperty<string?> ManufacturerLabelProperty;

    /// <summary>
    /// The ports property.
    /// </summary>
    public IProperty<int> PortsProperty;

    /// <summary>
    /// The short name property.
    /// </summary>
    [Internal]
    public IProperty<string?> ShortNameProperty;

    /// <summary>
    /// The software version property.
    /// </summary>
    public IProperty<Version> SoftwareVersionProperty;

    /// <summary>
    /// The universes property.
    /// </summary>
    [Aggregate]
    [Internal]
    public IProperty<CSourceList<Universe>> UniversesProperty;

    /// <summary>
    /// The parameterless constructor chains to the named one with an empty name, so both
    /// constructors keep IPAddress in step with IPEndPoint.
    /// </summary>
    public Controller() : this("")
    {
    }

    /// <summary>
    /// Gets a value indicating whether this instance is locked.
    /// </summary>
    /// <value><c>true</c> if this instance is locked; otherwise, <c>false</c>.</value>
    [Internal]
    public bool IsLocked
    {
        get => IsLockedProperty.Value;
        set => IsLockedProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets the long name.
    /// </summary>
    /// <value>The name of the long.</value>
    [Internal]
    public string? LongName
    {
        get => LongNameProperty.Value;
        set => LongNameProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets the name of the short.
    /// </summary>
    /// <value>The name of the short.</value>
    [Internal]
    public string? ShortName
    {
        get => ShortNameProperty.Value;
        set => ShortNameProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets the name of the manufacturer.
    /// </summary>
    /// <value>The name of the manufacturer.</value>
    public string? ManufacturerLabel
    {
        get => ManufacturerLabelProperty.Value;
        set => ManufacturerLabelProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets the version.
    /// </summary>
    /// <value>The version.</value>
    public Version SoftwareVersion
    {
        get => SoftwareVersionProperty.Value;
        set => SoftwareVersionProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets a value indicating whether [discovery disable supported].
    /// </summary>
    /// <value><c>true</c> if [discovery disable supported]; otherwise, <c>false</c>.</value>
    [ReadOnly]
    public bool DiscoveryDisableSupported
    {
        get => DiscoveryDisableSupportedProperty.Value;
        set => DiscoveryDisableSupportedProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets the ip endpoint.
    /// </summary>
    /// <value>The ip endpoint.</value>
    [Internal]
    public IPEndPoint? IPEndPoint
    {
        get => IPEndPointProperty.Value;
        set => IPEndPointProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets the ip address.
    /// </summary>
    /// <value>The ip address.</value>
    public IPAddress? IPAddress
    {
        get => IPAddressProperty.Value;
        set => IPAddressProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets the mac.
    /// </summary>
    /// <value>The mac.</value>
    public PhysicalAddress? Mac
    {
        get => MacProperty.Value;
        set => MacProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets the ports.
    /// </summary>
    /// <value>The ports.</value>
    public int Ports
    {
        get => PortsProperty.Value;
        set => PortsProperty.Value = value;
    }

    /// <summary>
    /// Gets a value indicating whether this instance is connected.
    /// </summary>
    /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
    [Internal]
    public bool IsConnected
    {
        get => IsConnectedProperty.Value;
        set => IsConnectedProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets the universes.
    /// </summary>
    /// <value>The universes.</value>
    [Aggregate]
    [Internal]
    public CSourceList<Universe> Universes
    {
        get => UniversesProperty.Value;
        set => UniversesProperty.Value = value;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Controller"/> class.
    /// </summary>
    /// <param name="name">The name.</param>
    public Controller(string name) : base(name)
    {
        DiscoveryDisableSupportedProperty = AddCompileTimeProperty(nameof(DiscoveryDisableSupported), false);
        IPEndPointProperty = AddCompileTimeProperty(nameof(IPEndPoint), (IPEndPoint?)null);
        IPAddressProperty = AddCompileTimeProperty(nameof(IPAddress), (IPAddress?)null);
        IsConnectedProperty = AddCompileTimeProperty(nameof(IsConnected), false);
        IsLockedProperty = AddCompileTimeProperty(nameof(IsLocked), false);
        LongNameProperty = AddCompileTimeProperty(nameof(LongName), (string?)null);
        MacProperty = AddCompileTimeProperty(nameof(Mac), (PhysicalAddress?)null);
        ManufacturerLabelProperty = AddCompileTimeProperty(nameof(ManufacturerLabel), (string?)null);
        PortsProperty = AddCompileTimeProperty(nameof(Ports), 0);
        ShortNameProperty = AddCompileTimeProperty(nameof(ShortName), (string?)null);
        SoftwareVersionProperty = AddCompileTimeProperty(nameof(SoftwareVersion), new Version(0, 0, 0));
        UniversesProperty = AddCompileTimeProperty(nameof(Universes), new CSourceList<Universe>());
        // Any change to IPEndPoint also sets IPAddress to the endpoint's address. Setting
        // IPAddress directly does not update the endpoint.
        IPEndPointProperty.Changed.Subscribe(Changed);
    }

    /// <summary>
    /// Updates the ip address from a changed ip endpoint.
    /// </summary>
    /// <param name="p">The changed property.</param>
    protected void Changed(IProperty p)
    {
        IPAddress = (p.Value as IPEndPoint)?.Address;
    }

    /// <summary>
    /// Gets a value indicating whether this instance is equivalent.
    /// </summary>
    /// <param name="other">The other.</param>
    /// <returns><c>true</c> if this instance is equivalent; otherwise, <c>false</c>.</returns>
    public bool IsEquivalent(CObject other)
    {
        if (other is Controller)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Creates a Controller through the shared Create factory rather than by calling a constructor
    /// directly.
    /// </summary>
    public static Controller CreateDemoNode(string name)
    {
        return Create<Controller>(name);
    }
}
