/*
 * Represents one controller port carrying a universe, as a CObject whose values are stored in
 * named compile-time properties. The two-argument constructor copies controller data and the
 * universe's port numbers into those properties. It then keeps Name in step with the universe's
 * found and reported device counts. IsEquivalent treats any two cable strands as equivalent,
 * leaving finer distinction to type checks.
 */
using Core;
using Core.Ext;
using System;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace DeviceModel.Model
{
    public class CableStrand : CObject, ITypeEquatable<CObject>
    {
        [Internal] public Controller Controller;

        [Internal] public Universe Universe;

        [Internal] public uint DevicesReported { get => DevicesReportedProperty.Value; set => DevicesReportedProperty.Value = value; }

        [Internal] public uint DevicesFound { get => DevicesFoundProperty.Value; set => DevicesFoundProperty.Value = value; }

        protected string NamePart;

        [Internal] public IProperty<uint> DevicesFoundProperty;

        [Internal] public IProperty<uint> DevicesReportedProperty;

        [Internal] public IProperty<IPAddress> IPAddressProperty;

        [Internal] public IProperty<string> ManufacturerLabelProperty;

        [Internal] public IProperty<int> PortIdProperty;

        [Internal] public IProperty<int> PortsProperty;

        [Internal] public IProperty<Version> SoftwareVersionProperty;

        [Internal] public IProperty<int> UniverseIdProperty;

        public string ManufacturerLabel { get => ManufacturerLabelProperty.Value; set => ManufacturerLabelProperty.Value = value; }

        public Version SoftwareVersion { get => SoftwareVersionProperty.Value; set => SoftwareVersionProperty.Value = value; }

        public IPAddress IPAddress { get => IPAddressProperty.Value; set => IPAddressProperty.Value = value; }

        public int Ports { get => PortsProperty.Value; set => PortsProperty.Value = value; }

        public int PortId { get => PortIdProperty.Value; set => PortIdProperty.Value = value; }

        public int UniverseId { get => UniverseIdProperty.Value; set => UniverseIdProperty.Value = value; }

        /// <summary>
        /// Only registers the properties with their defaults; Controller, Universe and NamePart
        /// stay unset.
        /// </summary>
        public CableStrand()
        {
            this.ManufacturerLabelProperty = base.AddCompileTimeProperty<string>("ManufacturerLabel", null);
            this.SoftwareVersionProperty = base.AddCompileTimeProperty<Version>("SoftwareVersion", null);
            this.IPAddressProperty = base.AddCompileTimeProperty<IPAddress>("IPAddress", null);
            this.PortsProperty = base.AddCompileTimeProperty<int>("Ports", 0);
            this.PortIdProperty = base.AddCompileTimeProperty<int>("PortId", 0);
            this.UniverseIdProperty = base.AddCompileTimeProperty<int>("UniverseId", 0);
            // Device counters are also marked Internal at runtime, matching the attribute on their
            // wrapper members.
            this.DevicesReportedProperty = base.AddCompileTimeProperty<uint>("DevicesReported", 0u);
            this.DevicesReportedProperty.AddAttribute(new Internal());
            this.DevicesFoundProperty = base.AddCompileTimeProperty<uint>("DevicesFound", 0u);
            this.DevicesFoundProperty.AddAttribute(new Internal());
        }

        /// <summary>
        /// Registers the same properties as the parameterless constructor before assigning them,
        /// since the wrappers write through those property objects.
        /// </summary>
        public CableStrand(Controller controller, Universe universe)
        {
            this.ManufacturerLabelProperty = base.AddCompileTimeProperty<string>("ManufacturerLabel", null);
            this.SoftwareVersionProperty = base.AddCompileTimeProperty<Version>("SoftwareVersion", null);
            this.IPAddressProperty = base.AddCompileTimeProperty<IPAddress>("IPAddress", null);
            this.PortsProperty = base.AddCompileTimeProperty<int>("Ports", 0);
            this.PortIdProperty = base.AddCompileTimeProperty<int>("PortId", 0);
            this.UniverseIdProperty = base.AddCompileTimeProperty<int>("UniverseId", 0);
            this.DevicesReportedProperty = base.AddCompileTimeProperty<uint>("DevicesReported", 0u);
            this.DevicesReportedProperty.AddAttribute(new Internal());
            this.DevicesFoundProperty = base.AddCompileTimeProperty<uint>("DevicesFound", 0u);
            this.DevicesFoundProperty.AddAttribute(new Internal());

            this.Controller = controller;
            this.Universe = universe;

            // Label, version, address and port count are copied once at construction rather than
            // bound to the controller.
            this.ManufacturerLabel = controller.ManufacturerLabel;
            this.SoftwareVersion = controller.SoftwareVersion;
            this.IPAddress = controller.IPAddress;
            this.Ports = controller.Ports;
            // A universe without a Port gives 0 for both PortId and UniverseId.
            this.PortId = universe.Port?.PortId ?? 0;
            this.UniverseId = universe.Port?.UniAddress ?? 0;

            // NamePart is fixed at construction; for example, controller name "Node" and port id 2
            // give "Node Port 2", and the counts are prefixed later.
            this.NamePart = $"{this.Controller?.Name.ToStringSafe()} Port {this.Universe?.Port?.PortId.ToStringSafe()}";

            // CombineLatest emits only after each Changed stream has emitted at least once, then
            // on every later change of either; found 3 and reported 5 set Name to "(3/5) Node Port
            // 2".
            this.Universe.DevicesFoundProperty.Changed
                .CombineLatest(this.Universe.DevicesReportedProperty.Changed, (found, reported) => new { found = found.Value, reported = reported.Value })
                .Subscribe(t =>
                {
                    this.Name = $"({t.found}/{t.reported}) {this.NamePart}";
                });
        }

        /// <summary>
        /// CableStrand are equivalent if both are cable strand to not mess with equality testing of the core.
        /// But to be precisely in business logic we have to check via is operatior.
        /// </summary>
        public bool IsEquivalent(CObject? other)
        {
            return other is CableStrand;
        }
    }
}
