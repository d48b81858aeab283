/*
 * Keeps the ArtNet module's settings and a remembered record for each network interface. Every
 * public property reads and writes through an IProperty field that the constructor registers with
 * a default. GetOrCreateInterfaceSetting matches a live UDP interface to a stored record by MAC
 * address and creates or refreshes that record. PurgeExpiredConfigurations later drops records
 * that are neither available nor recently seen.
 */
using Core;
using Core.Ext;
using Core.Misc.DynamicData;
using Core.Net.UDP;
using Core.Services;
using System.Net.NetworkInformation;
using Tasks = Core.Ext.TaskExt;
using System.Net;
using Core.Serializer;

namespace ArtNet;

public class InterfaceSetting : CObject
{
    /// <summary>
    /// Each accessor goes through its IProperty field, so the constructor must assign these fields
    /// before any property is read or set.
    /// </summary>
    public string Description
    {
        get => DescriptionProperty.Value;
        set => DescriptionProperty.Value = value;
    }
    public IPAddress IPAddress
    {
        get => IPAddressProperty.Value;
        set => IPAddressProperty.Value = value;
    }

    public PhysicalAddress Mac
    {
        get => MacProperty.Value;
        set => MacProperty.Value = value;
    }

    public bool IsEnabled
    {
        get => IsEnabledProperty.Value;
        set => IsEnabledProperty.Value = value;
    }

    public bool IsAvailable
    {
        get => IsAvailableProperty.Value;
        set => IsAvailableProperty.Value = value;
    }
    public DateTime LastSeenUtc
    {
        get => LastSeenUtcProperty.Value;
        set => LastSeenUtcProperty.Value = value;
    }

    public InterfaceSetting()
    {
        DescriptionProperty = AddCompileTimeProperty<string>(nameof(Description), string.Empty);
        IPAddressProperty = AddCompileTimeProperty<IPAddress>(nameof(IPAddress), IPAddress.Any);
        MacProperty = AddCompileTimeProperty<PhysicalAddress>(nameof(Mac), new PhysicalAddress(new byte[6]));
        IsEnabledProperty = AddCompileTimeProperty<bool>(nameof(IsEnabled), true);
        IsAvailableProperty = AddCompileTimeProperty<bool>(nameof(IsAvailable), false);
        // LastSeenUtc starts at construction time, so a fresh record survives
        // PurgeExpiredConfigurations for 24 hours even while IsAvailable stays false.
        LastSeenUtcProperty = AddCompileTimeProperty<DateTime>(nameof(LastSeenUtc), DateTime.UtcNow);
    }

    [Core.Internal] public IProperty<string> DescriptionProperty;
    [Core.Internal] public IProperty<IPAddress> IPAddressProperty;
    [Core.Internal] public IProperty<PhysicalAddress> MacProperty;
    [Core.Internal] public IProperty<bool> IsEnabledProperty;
    [Core.Internal] public IProperty<bool> IsAvailableProperty;
    [Core.Internal] public IProperty<DateTime> LastSeenUtcProperty;
}

public class ArtNetSettings : ModuleSettings
{
    /// <summary>
    /// Backing fields for the settings below, each registered with its default in the constructor.
    /// </summary>
    [Core.Internal] public IProperty<uint> ArtPollIntervalProperty;
    [Core.Internal] public IProperty<uint> ArtTodIntervalProperty;
    [Core.Internal] public IProperty<uint> ControllerTimeoutProperty;
    [Core.Internal] public IProperty<bool> DiscoverBelritoDevicesOnlyProperty;
    [Core.Internal] public IProperty<CSourceList<InterfaceSetting>> InterfacesProperty;
    [Core.Internal] public IProperty<CAction> NetworkInterfacesProperty;
    [Core.Internal] public IProperty<bool> UseArchetypesInRDMDiscoveryProperty;

    [UIHide]
    public CSourceList<InterfaceSetting> Interfaces
    {
        get => InterfacesProperty.Value;
        // The list can only be replaced during initialization. Callers change its contents in
        // place through Add or Edit.
        private init => InterfacesProperty.Value = value;
    }

    [Categories("USER")]
    [IconSet("SelectNetworkIcons")]
    [ActionName("Select")]
    [SerializerIgnore]
    public CAction NetworkInterfaces
    {
        get => NetworkInterfacesProperty.Value;
        set => NetworkInterfacesProperty.Value = value;
    }

    public bool DiscoverBelritoDevicesOnly
    {
        get => DiscoverBelritoDevicesOnlyProperty.Value;
        set => DiscoverBelritoDevicesOnlyProperty.Value = value;
    }

    [DisplayName("Use archetypes in discovery")]
    [Description("Instantiate device by copying a preloaded template and query only non-constant pids. Falls back to full discovery if no archetype is present.")]
    public bool UseArchetypesInRDMDiscovery
    {
        get => UseArchetypesInRDMDiscoveryProperty.Value;
        set => UseArchetypesInRDMDiscoveryProperty.Value = value;
    }

    [Description("Controller timeout after defined number of seconds.")]
    public uint ControllerTimeout
    {
        get => ControllerTimeoutProperty.Value;
        set => ControllerTimeoutProperty.Value = value;
    }

    [Description("Interval in milliseconds between ArtPoll messages.")]
    public uint ArtPollInterval
    {
        get => ArtPollIntervalProperty.Value;
        set => ArtPollIntervalProperty.Value = value;
    }

    public uint ArtTodInterval
    {
        get => ArtTodIntervalProperty.Value;
        set => ArtTodIntervalProperty.Value = value;
    }

    public ArtNetSettings() : base("ArtNet Settings")
    {
        // Each attribute declared on a C# property is also attached here to the matching
        // IProperty, so both places carry the same set.
        InterfacesProperty = AddCompileTimeProperty<CSourceList<InterfaceSetting>>(nameof(Interfaces), new CSourceList<InterfaceSetting>());
        InterfacesProperty.AddAttribute(new UIHide());
        NetworkInterfacesProperty = AddCompileTimeProperty<CAction>(nameof(NetworkInterfaces), new CAction());
        NetworkInterfacesProperty.AddAttribute(new Categories("USER"));
        NetworkInterfacesProperty.AddAttribute(new IconSetAttribute("SelectNetworkIcons"));
        NetworkInterfacesProperty.AddAttribute(new ActionName("Select"));
        NetworkInterfacesProperty.AddAttribute(new SerializerIgnore());
        // The property type is inferred as bool from the default value.
        DiscoverBelritoDevicesOnlyProperty = AddCompileTimeProperty(nameof(DiscoverBelritoDevicesOnly), true);
        UseArchetypesInRDMDiscoveryProperty = AddCompileTimeProperty(nameof(UseArchetypesInRDMDiscovery), true);
        UseArchetypesInRDMDiscoveryProperty.AddAttribute(new DisplayName("Use archetypes in discovery"));
        UseArchetypesInRDMDiscoveryProperty.AddAttribute(new Description("Instantiate device by copying a preloaded template and query only non-constant pids. Falls back to full discovery if no archetype is present."));
        // Defaults to 6, in seconds according to its description.
        ControllerTimeoutProperty = AddCompileTimeProperty<uint>(nameof(ControllerTimeout), 6);
        ControllerTimeoutProperty.AddAttribute(new Description("Controller timeout after defined number of seconds."));
        ArtPollIntervalProperty = AddCompileTimeProperty<uint>(nameof(ArtPollInterval), 3000);
        ArtPollIntervalProperty.AddAttribute(new Description("Interval in milliseconds between ArtPoll messages."));
        // ArtNetController.TodPollTask casts this value to int and waits that many milliseconds
        // between rounds of ArtTodRequest, so the default of 5000 means one round every 5 seconds.
        ArtTodIntervalProperty = AddCompileTimeProperty<uint>(nameof(ArtTodInterval), 5000);

    }

    public void PurgeExpiredConfigurations()
    {
        // Example: a record with IsAvailable false that was last seen 25 hours ago fails both
        // tests and is dropped. One seen 2 hours ago is kept. Any available record is kept
        // whatever its age.
        var cutoff = DateTime.UtcNow.AddHours(-24);
        // The survivors are copied to a list before Edit, so the filter is not evaluated while the
        // same collection is being cleared.
        var valid = Interfaces.Items.Where(s => s.IsAvailable || s.LastSeenUtc > cutoff).ToList();
        // Clearing and re-adding happen inside one Edit call, so the list changes as a single
        // batch.
        Interfaces.Edit(l =>
        {
            l.Clear();
            l.AddRange(valid);
        });
    }

    public InterfaceSetting? GetOrCreateInterfaceSetting(IUDPInterface i)
    {
        // Records are matched only by MAC address. An interface whose name or IP changed still
        // updates its existing record and does not add a second one.
        InterfaceSetting? iSetting = Interfaces.Items.FirstOrDefault(s => s.Mac.Equals(i.PhysicalAddress));

        if(iSetting is null)
        {
            // A new record starts enabled but not available. The caller has to set IsAvailable, or
            // the record becomes eligible for purging once 24 hours have passed.
            iSetting = new InterfaceSetting()
            {
                Name = i.Name,
                Description = i.Description.ToStringSafe()!,
                IPAddress = i.IPAddress,
                Mac = i.PhysicalAddress,
                IsEnabled = true,
                IsAvailable = false,
                LastSeenUtc = DateTime.UtcNow
            };
            Interfaces.Add(iSetting);
        }
        else
        {
            // Refreshing leaves Mac, IsEnabled and IsAvailable as stored, so a user's enable
            // choice persists across rediscovery.
            iSetting.Name = i.Name;
            iSetting.Description = i.Description.ToStringSafe()!;
            iSetting.IPAddress = i.IPAddress;
            iSetting.LastSeenUtc = DateTime.UtcNow;
        }

        return iSetting;
    }
}
