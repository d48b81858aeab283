/*
 * Describes WIRELESS_OPERATING_MODE as a property holding one EWirelessOperationMode value,
 * registering SetRequest for SET commands and GetResponse for GET_RESPONSE commands. Both sections
 * name the property WirelessOperationMode, not WirelessOperatingMode, and start it at the enum's
 * zero value. Only the response property is mapped to WirelessModule on
 * DeviceMapper.WirelessDmxModule.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessOperatingMode : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_OPERATING_MODE; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public WirelessOperatingMode()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<EWirelessOperationMode> WirelessOperationModeProperty;

        /// <summary>
        /// Forwards to WirelessOperationModeProperty and keeps no copy of its own.
        /// </summary>
        public EWirelessOperationMode WirelessOperationMode
        {
            get { return WirelessOperationModeProperty.Value; }
            set { WirelessOperationModeProperty.Value = value; }
        }

        public SetRequest()
        {
            WirelessOperationModeProperty = AddCompileTimeProperty<EWirelessOperationMode>("WirelessOperationMode", default(EWirelessOperationMode));
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<EWirelessOperationMode> WirelessOperationModeProperty;

        [MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
        public EWirelessOperationMode WirelessOperationMode
        {
            get { return WirelessOperationModeProperty.Value; }
            set { WirelessOperationModeProperty.Value = value; }
        }

        public GetResponse()
        {
            WirelessOperationModeProperty = AddCompileTimeProperty<EWirelessOperationMode>("WirelessOperationMode", default(EWirelessOperationMode));
            // Repeats on the property object the mapping that the attribute on
            // WirelessOperationMode declares, so the two must be changed together.
            WirelessOperationModeProperty.AddAttribute(new MapToAttribute("WirelessModule", typeof(DeviceMapper.WirelessDmxModule)));
        }
    }
}
