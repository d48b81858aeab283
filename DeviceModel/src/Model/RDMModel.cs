/*
 * Holds the network interfaces, derives live views of what they contain, and seeds a demo project.
 * EnabledInterfaces filters Interfaces on Enabled. Controllers merges the controller lists of the
 * enabled interfaces. CableStrands makes one CableStrand per universe of those controllers, and
 * CableStrandView binds those strands into an observable collection. Each view is built on first
 * access and cached in its backing field, so later changes flow through the same pipeline. The
 * constructor builds two demo interfaces and ties their Enabled flag to the EnableDemoDevices
 * setting, so toggling it adds or removes the demo controllers and strands downstream.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using Core;
using Core.Misc.DynamicData;
using Core.Services;
using DynamicData;
using DynamicData.Binding;
using Metalama.Patterns.Memoization;
using ReactiveUI;
using RDM;
using RDM.DeviceMapper;

namespace DeviceModel.Model
{
    #region Class Model

    public class RDMModel : CObject
    {
        /// <summary>
        /// Backing property for Interfaces; the constructor creates it with an empty list and marks
        /// it Aggregate.
        /// </summary>
        [Internal] public IProperty<CSourceList<NetworkInterface>> InterfacesProperty;

        [Aggregate]
        public CSourceList<NetworkInterface> Interfaces { get => InterfacesProperty.Value; set => InterfacesProperty.Value = value; }

        /// <summary>
        /// AutoRefresh re-evaluates the filter when an interface's Enabled changes; without it an
        /// interface would stay in or out according to its value when it was added.
        /// </summary>
        [Memoize]
        public IObservableList<NetworkInterface> EnabledInterfaces => 
            field ??= Interfaces.Connect().AutoRefresh(ni => ni.Enabled).Filter(ni => ni.Enabled).AsObservableList();

        /// <summary>
        /// MergeManyChangeSets follows the Controllers list of each enabled interface, so
        /// controllers appear when added to an enabled interface and drop out when their interface
        /// is disabled or removed.
        /// </summary>
        [Memoize]
        public IObservableList<Controller> Controllers => 
            field ??= EnabledInterfaces.Connect()
                             .MergeManyChangeSets(i => i.Controllers.Connect()).AsObservableList();

        /// <summary>
        /// Each strand is created from a universe and the Controller found as its parent;
        /// DisposeMany disposes a strand when its universe leaves the set.
        /// </summary>
        [Memoize]
        public IObservableList<CableStrand> CableStrands =>
            field ??= Controllers
                .Connect()
                .MergeManyChangeSets(c => c.Universes.Connect())
                .Transform(u => Create<CableStrand>(u.FindParent<Controller>(), u))
                .DisposeMany()
                .AsObservableList();

        /// <summary>
        /// The 25 passed to Bind is DynamicData's reset threshold: a change set larger than that
        /// resets the collection instead of applying item-by-item changes.
        /// </summary>
        [Memoize]
        public IObservableCollection<CableStrand> CableStrandView
        {
            get
            {
                if (field is not null)
                    return field;
                var collection = new ObservableCollectionExtended<CableStrand>();

                CableStrands.Connect()
                            .Bind(collection, 25)
                            .Subscribe();

                return field = collection;
            }
        }
        #region Constructors

        public RDMModel() : base("RDMModel")
        {
            // Must run before CreateExampleProject, which adds to Interfaces through this
            // property.
            this.InterfacesProperty = AddCompileTimeProperty("Interfaces", new CSourceList<NetworkInterface>());
            this.InterfacesProperty.AddAttribute(new Aggregate());

            try
            {
                // If CreateExampleProject throws, the subscription below is skipped as well, and
                // the error is only logged.
                this.CreateExampleProject();
                CModules.Get<DeviceModelModule>().Settings.EnableDemoDevicesProperty.Changed.Subscribe(OnEnableDemoDevicesChanged);
            }
            catch (Exception e)
            {
                Log.Exception(new Exception($"Creation of demo project finally failed.", e));
            }
        }

        protected NetworkInterface DemoInterface0;
        protected NetworkInterface DemoInterface1;
        /// <summary>
        /// Depends on the demo fields set in CreateExampleProject, which runs before the
        /// subscription that calls this method.
        /// </summary>
        protected void OnEnableDemoDevicesChanged(IProperty<bool> p)
        {
            DemoInterface0.Enabled = p.Value;
            DemoInterface1.Enabled = p.Value;
        }
        /// <summary>
        /// Builds two dummy interfaces with one controller each, and only DemoNode0 gets universes
        /// and devices; both interfaces start enabled or disabled according to the current setting.
        /// </summary>
        public void CreateExampleProject()
        {
            DemoInterface0 = Create<NetworkInterface>(new UDPInterfaceDummy("eth0", "Ethernet-Demo", IPAddress.Parse("192.168.1.100"), IPAddress.Parse("255.255.255.0"), new PhysicalAddress(new byte[]{0xAA, 0xBB, 0xCC, 0x00, 1, 1})));
            DemoInterface1 = Create<NetworkInterface>(new UDPInterfaceDummy("wlan0", "WLAN-Demo", IPAddress.Parse("192.168.2.100"), IPAddress.Parse("255.255.255.0"), new PhysicalAddress(new byte[]{ 0xAA, 0xBB, 0xCC, 0x00, 2, 1 })));
            Interfaces.Add(DemoInterface0);
            Interfaces.Add(DemoInterface1);

            var enabled = CModules.Get<DeviceModelModule>().Settings.EnableDemoDevices;

            DemoInterface0.Enabled = enabled;
            DemoInterface1.Enabled = enabled;

            Controller c1 = Create<Controller>("DemoNode0");
            Controller c2 = Create<Controller>("DemoNode1");

            DemoInterface0.Controllers.Add(c1);
            DemoInterface1.Controllers.Add(c2);

            // CreateDummy takes the port id first and the universe address second, so these four
            // universes sit on ports 1 to 4 with addresses 1, 2, 4 and 12.
            Universe u1 = Universe.CreateDummy(1, 1);
            Universe u2 = Universe.CreateDummy(2, 2);
            Universe u3 = Universe.CreateDummy(3, 4);
            Universe u4 = Universe.CreateDummy(4, 12);

            c1.Universes.Add(u1);
            c1.Universes.Add(u2);
            c1.Universes.Add(u3);
            c1.Universes.Add(u4);

            // Most dummy devices get a SoftwareVersion value, with several sharing a value; d04,
            // d06, d10 and d11 get none, so the demo holds devices both with and without version
            // data.
            Device d00 = Device.CreateDummy("Zenit W600 G2");
            d00["SoftwareVersion"] = new FirmwareVersion(0x01010000);
            Device d01 = Device.CreateDummy("Zenit W600 G2");
            d01["SoftwareVersion"] = new FirmwareVersion(0x01020000);
            Device d02 = Device.CreateDummy("Zenit W600 G2");
            d02["SoftwareVersion"] = new FirmwareVersion(0x00080001);
            Device d03 = Device.CreateDummy("Zenit W600 G2");
            d03["SoftwareVersion"] = new FirmwareVersion(0x01020000);
            Device d04 = Device.CreateDummy("Opus X4");
            Device d05 = Device.CreateDummy("Zenit W600 G2");
            d05["SoftwareVersion"] = new FirmwareVersion(0x01010000);
            Device d06 = Device.CreateDummy("H1 FC");
            // The first universe gets seven devices, the second six, and the third and fourth four
            // each, 21 in all.
            u1.Devices.Add(d00);
            u1.Devices.Add(d01);
            u1.Devices.Add(d02);
            u1.Devices.Add(d03);
            u1.Devices.Add(d04);
            u1.Devices.Add(d05);
            u1.Devices.Add(d06);

            Device d10 = Device.CreateDummy("H1 FC");
            Device d11 = Device.CreateDummy("H1 FC");
            Device d12 = Device.CreateDummy("Zenit W600 G2");
            d12["SoftwareVersion"] = new FirmwareVersion(0x00000001);
            Device d13 = Device.CreateDummy("Zenit W600 G2");
            d13["SoftwareVersion"] = new FirmwareVersion(0x01010000);
            Device d14 = Device.CreateDummy("Zenit W600 G2");
            d14["SoftwareVersion"] = new FirmwareVersion(0x00080001);
            Device d15 = Device.CreateDummy("Zenit W600 G2");
            d15["SoftwareVersion"] = new FirmwareVersion(0x00000001);

            u2.Devices.Add(d10);
            u2.Devices.Add(d11);
            u2.Devices.Add(d12);
            u2.Devices.Add(d13);
            u2.Devices.Add(d14);
            u2.Devices.Add(d15);

            Device d20 = Device.CreateDummy("Opus X4");
            d20["SoftwareVersion"] = new FirmwareVersion(0x01010000);
            Device d21 = Device.CreateDummy("Opus X4");
            d21["SoftwareVersion"] = new FirmwareVersion(0x01010000);
            Device d22 = Device.CreateDummy("Zenit W600 G2");
            d22["SoftwareVersion"] = new FirmwareVersion(0x01010000);
            Device d23 = Device.CreateDummy("Zenit W600 G2");
            d23["SoftwareVersion"] = new FirmwareVersion(0x00080001);
            u3.Devices.Add(d20);
            u3.Devices.Add(d21);
            u3.Devices.Add(d22);
            u3.Devices.Add(d23);

            Device d30 = Device.CreateDummy("Zenit W600 G2");
            d30["SoftwareVersion"] = new FirmwareVersion(0x01020000);
            Device d31 = Device.CreateDummy("Zenit W600 G2");
            d31["SoftwareVersion"] = new FirmwareVersion(0x01010000);
            Device d32 = Device.CreateDummy("Zenit W600 G2");
            d32["SoftwareVersion"] = new FirmwareVersion(0x00080001);
            Device d33 = Device.CreateDummy("Zenit W600 G2");
            d33["SoftwareVersion"] = new FirmwareVersion(0x01020000);
            u4.Devices.Add(d30);
            u4.Devices.Add(d31);
            u4.Devices.Add(d32);
            u4.Devices.Add(d33);
        }

        #endregion
    }

    #endregion
}
