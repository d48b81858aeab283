/*
 * Describes WIRELESS_LINKING_KEY_MODE as a property holding one EWirelessLinkingKeyMode value,
 * with SetRequest registered for SET commands and GetResponse for GET_RESPONSE commands. Both
 * sections add one property of that enum type starting at its zero value, and only the response
 * side is mapped to WirelessModule on DeviceMapper.WirelessDmxModule.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessLinkingKeyMode : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_LINKING_KEY_MODE; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public WirelessLinkingKeyMode()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<EWirelessLinkingKeyMode> WirelessLinkingKeyModeProperty;

        /// <summary>
        /// Forwards to WirelessLinkingKeyModeProperty; the enum type does not stop a value outside
        /// its named members from being stored.
        /// </summary>
        public EWirelessLinkingKeyMode WirelessLinkingKeyMode
        {
            get { return WirelessLinkingKeyModeProperty.Value; }
            set { WirelessLinkingKeyModeProperty.Value = value; }
        }

        public SetRequest()
        {
            WirelessLinkingKeyModeProperty = AddCompileTimeProperty<EWirelessLinkingKeyMode>("WirelessLinkingKeyMode", default(EWirelessLinkingKeyMode));
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<EWirelessLinkingKeyMode> WirelessLinkingKeyModeProperty;

        [MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
        public EWirelessLinkingKeyMode WirelessLinkingKeyMode
        {
            get { return WirelessLinkingKeyModeProperty.Value; }
            set { WirelessLinkingKeyModeProperty.Value = value; }
        }

        public GetResponse()
        {
            WirelessLinkingKeyModeProperty = AddCompileTimeProperty<EWirelessLinkingKeyMode>("WirelessLinkingKeyMode", default(EWirelessLinkingKeyMode));
            // Copies the attribute declared on WirelessLinkingKeyMode onto the property object, so
            // the mapping exists in two places that must stay alike.
            WirelessLinkingKeyModeProperty.AddAttribute(new MapToAttribute("WirelessModule", typeof(DeviceMapper.WirelessDmxModule)));
        }
    }
}
