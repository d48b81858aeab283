/*
 * Declares the device model module and its settings. The settings object holds two boolean flags
 * as runtime properties with wrapper accessors. The module registers itself the first time its
 * type is used. On Initialize it adds an RdmUid serializer handler, and it owns one
 * UpdateScheduler instance.
 */
using Core;
using RDM;
using RDM.Components;
using RDM.Serialisation;
using System.Threading.Tasks;

namespace DeviceModel
{
    /// <summary>
    /// Each flag is stored in an IProperty built in the constructor, and the bool wrapper reads and
    /// writes that property's Value, so the property and the wrapper always agree.
    /// </summary>
    public class DeviceModelSettings : Core.ModuleSettings
    {
        [Internal]
        public Core.IProperty<bool> EnableDemoDevicesProperty;

        [Internal]
        public Core.IProperty<bool> ShowFTCDirectoryProperty;

        [Description("Show some devices in device tab, even if no device has been discovered to showcase the ui. Demo device have no functionality behind.")]
        [Categories("USER")]
        public bool EnableDemoDevices
        {
            get => this.EnableDemoDevicesProperty.Value;
            set => this.EnableDemoDevicesProperty.Value = value;
        }

        [DisplayName("Show FTC directory")]
        [Description("The FTC directory is the frontend to a devices FTC capability. However full functionality shall only be accessible for development purposes.")]
        public bool ShowFTCDirectory
        {
            get => this.ShowFTCDirectoryProperty.Value;
            set => this.ShowFTCDirectoryProperty.Value = value;
        }

        public DeviceModelSettings() : base("Device Settings")
        {
            // Attributes are attached to the runtime property as well as to the wrapper member, so
            // both carry them; both flags default to false.
            this.EnableDemoDevicesProperty = base.AddCompileTimeProperty<bool>("EnableDemoDevices", false);
            this.EnableDemoDevicesProperty.AddAttribute(new Description("Show some devices in device tab, even if no device has been discovered to showcase the ui. Demo device have no functionality behind."));
            this.EnableDemoDevicesProperty.AddAttribute(new Categories("USER"));

            this.ShowFTCDirectoryProperty = base.AddCompileTimeProperty<bool>("ShowFTCDirectory", false);
            this.ShowFTCDirectoryProperty.AddAttribute(new DisplayName("Show FTC directory"));
            this.ShowFTCDirectoryProperty.AddAttribute(new Description("The FTC directory is the frontend to a devices FTC capability. However full functionality shall only be accessible for development purposes."));
        }
    }

    [Core.Generator.BuildShortNameMeta]
    [Core.Generator.BuildInheritanceMeta]
    public class DeviceModelModule : Core.CModule<DeviceModelSettings>
    {
        /// <summary>
        /// The static constructor runs once, before the first instance is created or a static
        /// member is used, and registers an instance made through CObject.Create with CModules.
        /// </summary>
        static DeviceModelModule()
        {
            Core.CModules.RegisterModule(CObject.Create<DeviceModelModule>());
        }

        public DeviceModelModule() : base("")
        {
        }

        public override async Task Initialize()
        {
            Log.Write("Intializing DeviceModel");
            // Adds an RdmUidHandler to the shared serializer config during initialization.
            CObject.SerializerConfig.Register(new RdmUidHandler());
        }

        public DeviceModel.Components.UpdateScheduler UpdateScheduler = new Components.UpdateScheduler();
    }
}
