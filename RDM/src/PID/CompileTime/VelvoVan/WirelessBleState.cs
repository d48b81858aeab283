/*
 * Describes WIRELESS_BLE_STATE as a property holding a ToggleState, with SetRequest registered for
 * SET commands and GetResponse for GET_RESPONSE commands. The response property is linked to
 * WirelessModule on DeviceMapper.WirelessDmxModule, while the request property is not.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessBleState : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_BLE_STATE; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public WirelessBleState()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ToggleState> WirelessBleStateProperty;

        /// <summary>
        /// Forwards to WirelessBleStateProperty, which starts at ToggleState's zero value.
        /// </summary>
        public ToggleState WirelessBleState
        {
            get { return WirelessBleStateProperty.Value; }
            set { WirelessBleStateProperty.Value = value; }
        }

        public SetRequest()
        {
            WirelessBleStateProperty = AddCompileTimeProperty<ToggleState>("WirelessBleState", default(ToggleState));
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ToggleState> WirelessBleStateProperty;

        [MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
        public ToggleState WirelessBleState
        {
            get { return WirelessBleStateProperty.Value; }
            set { WirelessBleStateProperty.Value = value; }
        }

        public GetResponse()
        {
            WirelessBleStateProperty = AddCompileTimeProperty<ToggleState>("WirelessBleState", default(ToggleState));
            // Attaches to the property object the same mapping that the attribute on
            // WirelessBleState declares, so the two should be edited together to stay alike.
            WirelessBleStateProperty.AddAttribute(new MapToAttribute("WirelessModule", typeof(DeviceMapper.WirelessDmxModule)));
        }
    }
}
