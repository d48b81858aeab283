/*
 * Describes NETWORK_PROTOCOL as a property whose value is an ENetworkProtocol, with SetRequest
 * registered for SET and GetResponse for GET_RESPONSE. Both sections add one property of that enum
 * type under the name NetworkProtocol.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class NetworkProtocol : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.NETWORK_PROTOCOL; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public NetworkProtocol()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ENetworkProtocol> NetworkProtocolProperty;

        public ENetworkProtocol NetworkProtocol
        {
            get { return NetworkProtocolProperty.Value; }
            set { NetworkProtocolProperty.Value = value; }
        }

        public SetRequest()
        {
            // default(ENetworkProtocol) is the enum value 0, whether or not a named member has
            // that value, so a new request holds 0 until NetworkProtocol is set.
            NetworkProtocolProperty = AddCompileTimeProperty<ENetworkProtocol>("NetworkProtocol", default(ENetworkProtocol));
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ENetworkProtocol> NetworkProtocolProperty;

        public ENetworkProtocol NetworkProtocol
        {
            get { return NetworkProtocolProperty.Value; }
            set { NetworkProtocolProperty.Value = value; }
        }

        public GetResponse()
        {
            // Uses the same name, type and default as SetRequest.
            NetworkProtocolProperty = AddCompileTimeProperty<ENetworkProtocol>("NetworkProtocol", default(ENetworkProtocol));
        }
    }
}
