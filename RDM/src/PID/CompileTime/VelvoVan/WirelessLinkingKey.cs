/*
 * Describes WIRELESS_LINKING_KEY as a property carrying one unsigned 32-bit key, registering
 * SetRequest for SET and GetResponse for GET_RESPONSE. The response property is linked to
 * WirelessModule on DeviceMapper.WirelessDmxModule, and the request property carries no such
 * mapping.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessLinkingKey : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_LINKING_KEY; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public WirelessLinkingKey()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<uint> WirelessLinkingKeyProperty;

        /// <summary>
        /// Forwards to WirelessLinkingKeyProperty; a uint holds 0 to 4294967295, and this class
        /// does not restrict it further.
        /// </summary>
        public uint WirelessLinkingKey
        {
            get { return WirelessLinkingKeyProperty.Value; }
            set { WirelessLinkingKeyProperty.Value = value; }
        }

        public SetRequest()
        {
            WirelessLinkingKeyProperty = AddCompileTimeProperty<uint>("WirelessLinkingKey", 0u);
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<uint> WirelessLinkingKeyProperty;

        [MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
        public uint WirelessLinkingKey
        {
            get { return WirelessLinkingKeyProperty.Value; }
            set { WirelessLinkingKeyProperty.Value = value; }
        }

        public GetResponse()
        {
            WirelessLinkingKeyProperty = AddCompileTimeProperty<uint>("WirelessLinkingKey", 0u);
            // Puts the mapping declared on the wrapper property onto the property object as well,
            // so keep both in step when editing.
            WirelessLinkingKeyProperty.AddAttribute(new MapToAttribute("WirelessModule", typeof(DeviceMapper.WirelessDmxModule)));
        }
    }
}
