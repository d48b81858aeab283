/*
 * Describes WIRELESS_BLE_PIN_STATE as a property holding a ToggleState, with SetRequest registered
 * for SET and GetResponse for GET_RESPONSE. Only the GetResponse property carries a MapTo link to
 * WirelessModule on DeviceMapper.WirelessDmxModule; the SetRequest property has none.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessBlePinState : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_BLE_PIN_STATE; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public WirelessBlePinState()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ToggleState> WirelessBlePinStateProperty;

        public ToggleState WirelessBlePinState
        {
            get { return WirelessBlePinStateProperty.Value; }
            set { WirelessBlePinStateProperty.Value = value; }
        }

        public SetRequest()
        {
            // default(ToggleState) is ToggleState's zero value, which a new request holds until it
            // is assigned.
            WirelessBlePinStateProperty = AddCompileTimeProperty<ToggleState>("WirelessBlePinState", default(ToggleState));
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ToggleState> WirelessBlePinStateProperty;

        [MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
        public ToggleState WirelessBlePinState
        {
            get { return WirelessBlePinStateProperty.Value; }
            set { WirelessBlePinStateProperty.Value = value; }
        }

        public GetResponse()
        {
            WirelessBlePinStateProperty = AddCompileTimeProperty<ToggleState>("WirelessBlePinState", default(ToggleState));
            // The same MapToAttribute is given to the wrapper property by the attribute above and
            // to the property object here, so changing the mapping means changing both places.
            WirelessBlePinStateProperty.AddAttribute(new MapToAttribute("WirelessModule", typeof(DeviceMapper.WirelessDmxModule)));
        }
    }
}
