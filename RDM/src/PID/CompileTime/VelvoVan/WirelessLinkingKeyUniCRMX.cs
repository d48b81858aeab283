/*
 * Describes WIRELESS_LINKING_KEY_UNI_CRMX as a property holding one EWirelessLinkingKeyUniCRMX
 * value, with SetRequest registered for SET and GetResponse for GET_RESPONSE. Each section stores
 * the value under the name UniversumCRMX rather than the class name, and only the response is
 * mapped to WirelessModule on DeviceMapper.WirelessDmxModule.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessLinkingKeyUniCRMX : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_LINKING_KEY_UNI_CRMX; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public WirelessLinkingKeyUniCRMX()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<EWirelessLinkingKeyUniCRMX> UniversumCRMXProperty;

        public EWirelessLinkingKeyUniCRMX UniversumCRMX
        {
            get { return UniversumCRMXProperty.Value; }
            set { UniversumCRMXProperty.Value = value; }
        }

        public SetRequest()
        {
            // UniversumCRMX is also the name used by the wrapper and by the GetResponse section,
            // and the value starts at the enum's zero value.
            UniversumCRMXProperty = AddCompileTimeProperty<EWirelessLinkingKeyUniCRMX>("UniversumCRMX", default(EWirelessLinkingKeyUniCRMX));
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<EWirelessLinkingKeyUniCRMX> UniversumCRMXProperty;

        [MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
        public EWirelessLinkingKeyUniCRMX UniversumCRMX
        {
            get { return UniversumCRMXProperty.Value; }
            set { UniversumCRMXProperty.Value = value; }
        }

        public GetResponse()
        {
            UniversumCRMXProperty = AddCompileTimeProperty<EWirelessLinkingKeyUniCRMX>("UniversumCRMX", default(EWirelessLinkingKeyUniCRMX));
            // Attaches the mapping from the attribute on UniversumCRMX to the property object as
            // well, so both need the same arguments.
            UniversumCRMXProperty.AddAttribute(new MapToAttribute("WirelessModule", typeof(DeviceMapper.WirelessDmxModule)));
        }
    }
}
