/*
 * Models one universe: a port, its list of devices, device counters and a lock flag, all exposed
 * through IRDMUniverse. Each constructor registers the same five properties, optionally links a
 * Port, and then calls Setup. Setup keeps DevicesFound equal to the device count and logs device
 * additions and removals. BusLock wraps the universe in a SharedResource whose two actions set and
 * clear IsLocked.
 */
using System;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using Core;
using Core.Misc;
using Core.Misc.DynamicData;
using DynamicData;
using Metalama.Patterns.Memoization;
using RDM;

namespace DeviceModel.Model
{
    #region Class Model

    public class Universe : CObject, IRDMUniverse
    {
        /// <summary>
        /// Every constructor assigns these fields through AddCompileTimeProperty; the public
        /// properties below read and write their Value.
        /// </summary>
        [Internal] public IProperty<uint>                     DevicesFoundProperty;
        [Internal] public IProperty<CSourceList<Device>>      DevicesProperty;
        [Internal] public IProperty<uint>                     DevicesReportedProperty;
        [Internal] public IProperty<bool>                     IsLockedProperty;
        [Internal] public IProperty<Port>                     PortProperty;


        /// <summary>
        /// Builds a standalone Port with the given ids and passes it to the Port constructor, which
        /// links the two both ways and names the universe after uniId.
        /// </summary>
        public static Universe CreateDummy(ushort portId, ushort uniId)
        {
            var port = new Port();
            port.PortId = portId;
            port.UniAddress = uniId;
            return Create<Universe>(port);
        }

        #region Constructors

        /// <summary>
        /// The empty name goes to the base constructor. The properties are registered once here and
        /// Setup then runs on them.
        /// </summary>
        public Universe() : base("")
        {
            // This registration is repeated in all three constructors; a new property must be
            // added to each of them before Setup, which subscribes to Devices.
            this.IsLockedProperty = AddCompileTimeProperty("IsLocked", false);
            this.PortProperty = AddCompileTimeProperty<Port>("Port", null);
            this.PortProperty.AddAttribute(new Internal());

            this.DevicesProperty = AddCompileTimeProperty("Devices", new CSourceList<Device>());
            this.DevicesProperty.AddAttribute(new Aggregate());
            this.DevicesProperty.AddAttribute(new Internal());
            this.DevicesReportedProperty = AddCompileTimeProperty<uint>("DevicesReported", 0);
            this.DevicesFoundProperty = AddCompileTimeProperty<uint>("DevicesFound", 0);

            this.Setup();
        }
        public Universe(Port p) : base ($"Universe {p.UniAddress}")
        {
            this.IsLockedProperty = AddCompileTimeProperty("IsLocked", false);

            this.PortProperty = AddCompileTimeProperty<Port>("Port", null);
            this.PortProperty.AddAttribute(new Internal());

            this.DevicesProperty = AddCompileTimeProperty("Devices", new CSourceList<Device>());
            this.DevicesProperty.AddAttribute(new Aggregate());
            this.DevicesProperty.AddAttribute(new Internal());
            this.DevicesReportedProperty = AddCompileTimeProperty<uint>("DevicesReported", 0);
            this.DevicesFoundProperty = AddCompileTimeProperty<uint>("DevicesFound", 0);

            // Links both directions, so p.Universe points back to this universe.
            this.Port = p;
            p.Universe = this;

            this.Setup();
        }
        public Universe(string name) : base(name)
        {
            this.IsLockedProperty = AddCompileTimeProperty("IsLocked", false);

            this.PortProperty = AddCompileTimeProperty<Port>("Port", null);
            this.PortProperty.AddAttribute(new Internal());

            this.DevicesProperty = AddCompileTimeProperty("Devices", new CSourceList<Device>());
            this.DevicesProperty.AddAttribute(new Aggregate());
            this.DevicesProperty.AddAttribute(new Internal());
            this.DevicesReportedProperty = AddCompileTimeProperty<uint>("DevicesReported", 0);
            this.DevicesFoundProperty = AddCompileTimeProperty<uint>("DevicesFound", 0);

            Log.Assert($"Universe " + name + " detected.");


            this.Setup();
        }

        #endregion
        #region Operation

        protected void Setup()
        {
            // QueryWhenChanged fires after each change set, so DevicesFound follows both additions
            // and removals.
            this.Devices.Connect()
                .QueryWhenChanged(query => DevicesFound = (uint)Devices.Items.Count())
                .Subscribe()
                .DisposeWith(Disposables);

            // Passing true to OnItemRemoved also runs OnDeviceRemoved for the remaining devices
            // when the subscription is disposed through Disposables.
            this.Devices.Connect()
                .OnItemAdded(OnDeviceAdded)
                .OnItemRemoved(OnDeviceRemoved, true)
                .Subscribe().DisposeWith(Disposables);
        }

        protected void OnDeviceAdded(Device device)
        {
            // Devices marked IsDummy are added without a log entry.
            if(!device.IsDummy)
                Log.Write($"Device {device.Name} added to universe {this.Name}. Device count {this.Devices.Count}.");
        }

        protected void OnDeviceRemoved(Device device)
        {
            if (!device.IsDummy)
                Log.Write($"Device {device.Name} removed from universe {this.Name}.");
        }

        #endregion

        /// <summary>
        /// Created on first access and cached; the first action sets IsLocked and the second clears
        /// it, each on the universe passed as the resource.
        /// </summary>
        [Memoize]
        public SharedResource<IRDMUniverse> BusLock => field ??= new SharedResource<IRDMUniverse>(
            this,
            (u) => {u.IsLocked = true; },
            (u) => {u.IsLocked = false;});

        #region IRDMUniverse

        public bool IsLocked { get => IsLockedProperty.Value; set => IsLockedProperty.Value = value; }
        [Internal]
        public Port Port { get => PortProperty.Value; set => PortProperty.Value = value; }
        /// <summary>
        /// Reads through Port, so it throws NullReferenceException while Port is null, as it is
        /// after the parameterless or name constructor until Port is set.
        /// </summary>
        public ushort PortId => Port.PortId;
        [Aggregate]
        [Internal]
        public CSourceList<Device> Devices { get => DevicesProperty.Value; set => DevicesProperty.Value = value; }
        public uint DevicesReported { get => DevicesReportedProperty.Value; set => DevicesReportedProperty.Value = value; }
        /// <summary>
        /// Kept in step with the Devices list by the subscription in Setup.
        /// </summary>
        public uint DevicesFound { get => DevicesFoundProperty.Value; set => DevicesFoundProperty.Value = value; }

        #endregion
    }

    #endregion
}
