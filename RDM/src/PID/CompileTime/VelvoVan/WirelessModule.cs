/*
 * Describes WIRELESS_MODULE with the category READONLY_PROPERTY and one EWirelessModuleType value.
 * It registers a SetRequest for SET and a GetResponse for GET_RESPONSE with the same layout, and
 * the response property is mapped to WirelessModule on DeviceMapper.WirelessDmxModule.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessModule : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_MODULE; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.READONLY_PROPERTY; }
    }

    public WirelessModule()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<EWirelessModuleType> WirelessModuleProperty;

        /// <summary>
        /// Forwards to WirelessModuleProperty, which starts at the enum's zero value.
        /// </summary>
        public EWirelessModuleType WirelessModule
        {
            get { return WirelessModuleProperty.Value; }
            set { WirelessModuleProperty.Value = value; }
        }

        public SetRequest()
        {
            WirelessModuleProperty = AddCompileTimeProperty<EWirelessModuleType>("WirelessModule", default(EWirelessModuleType));
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<EWirelessModuleType> WirelessModuleProperty;

        [MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
        public EWirelessModuleType WirelessModule
        {
            get { return WirelessModuleProperty.Value; }
            set { WirelessModuleProperty.Value = value; }
        }

        public GetResponse()
        {
            WirelessModuleProperty = AddCompileTimeProperty<EWirelessModuleType>("WirelessModule", default(EWirelessModuleType));
            // Gives the property object the same mapping that the attribute on WirelessModule
            // declares, so both should carry the same name and type.
            WirelessModuleProperty.AddAttribute(new MapToAttribute("WirelessModule", typeof(DeviceMapper.WirelessDmxModule)));
        }
    }
}
