/*
 * Describes NETWORK_SIGNAL_ROUTING as a property holding one ENetworkSignalRouting value.
 * SetRequest is registered for SET commands and GetResponse for GET_RESPONSE commands, and both
 * add one property named NetworkSignalRouting.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class NetworkSignalRouting : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.NETWORK_SIGNAL_ROUTING; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public NetworkSignalRouting()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ENetworkSignalRouting> NetworkSignalRoutingProperty;

        /// <summary>
        /// Forwards to NetworkSignalRoutingProperty; because C# enums accept any value of their
        /// underlying type, this setter does not limit input to named members.
        /// </summary>
        public ENetworkSignalRouting NetworkSignalRouting
        {
            get { return NetworkSignalRoutingProperty.Value; }
            set { NetworkSignalRoutingProperty.Value = value; }
        }

        public SetRequest()
        {
            // default(ENetworkSignalRouting) gives the enum's zero value as the starting value.
            NetworkSignalRoutingProperty = AddCompileTimeProperty<ENetworkSignalRouting>("NetworkSignalRouting", default(ENetworkSignalRouting));
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ENetworkSignalRouting> NetworkSignalRoutingProperty;

        public ENetworkSignalRouting NetworkSignalRouting
        {
            get { return NetworkSignalRoutingProperty.Value; }
            set { NetworkSignalRoutingProperty.Value = value; }
        }

        public GetResponse()
        {
            // Matches the SetRequest layout.
            NetworkSignalRoutingProperty = AddCompileTimeProperty<ENetworkSignalRouting>("NetworkSignalRouting", default(ENetworkSignalRouting));
        }
    }
}
