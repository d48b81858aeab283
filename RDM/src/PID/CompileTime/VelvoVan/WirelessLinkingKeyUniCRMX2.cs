/*
 * Describes WIRELESS_LINKING_KEY_UNI_CRMX2 as a property holding one EWirelessLinkingKeyUniCRMX2
 * value, registering SetRequest for SET and GetResponse for GET_RESPONSE. The property is named
 * UniversumCRMX2 in both sections and starts at the enum's zero value, and only the response
 * property is mapped to WirelessModule on DeviceMapper.WirelessDmxModule.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessLinkingKeyUniCRMX2 : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_LINKING_KEY_UNI_CRMX2; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public WirelessLinkingKeyUniCRMX2()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<EWirelessLinkingKeyUniCRMX2> UniversumCRMX2Property;

        /// <summary>
        /// Forwards to UniversumCRMX2Property without checking the value against the enum's named
        /// members, and keeps no copy of its own.
        /// </summary>
        public EWirelessLinkingKeyUniCRMX2 UniversumCRMX2
        {
            get { return UniversumCRMX2Property.Value; }
            set { UniversumCRMX2Property.Value = value; }
        }

        public SetRequest()
        {
            UniversumCRMX2Property = AddCompileTimeProperty<EWirelessLinkingKeyUniCRMX2>("UniversumCRMX2", default(EWirelessLinkingKeyUniCRMX2));
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<EWirelessLinkingKeyUniCRMX2> UniversumCRMX2Property;

        [MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
        public EWirelessLinkingKeyUniCRMX2 UniversumCRMX2
        {
            get { return UniversumCRMX2Property.Value; }
            set { UniversumCRMX2Property.Value = value; }
        }

        public GetResponse()
        {
            UniversumCRMX2Property = AddCompileTimeProperty<EWirelessLinkingKeyUniCRMX2>("UniversumCRMX2", default(EWirelessLinkingKeyUniCRMX2));
            // Attaches to the property object the mapping that the attribute on UniversumCRMX2
            // declares, so the two must be edited together.
            UniversumCRMX2Property.AddAttribute(new MapToAttribute("WirelessModule", typeof(DeviceMapper.WirelessDmxModule)));
        }
    }
}
