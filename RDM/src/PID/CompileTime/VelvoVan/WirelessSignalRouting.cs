/*
 * Defines the WIRELESS_SIGNAL_ROUTING parameter as a property-category PID, carrying one
 * ENetworkSignalRouting value. Both the SET request and the GET_RESPONSE carry it. Only the
 * response maps that value to the WirelessModule of type WirelessDmxModule.
 */
using Core;
using RDM.DeviceMapper;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessSignalRouting : PIDDefinition
{
	public override ParameterId Pid => ParameterId.WIRELESS_SIGNAL_ROUTING;
	public override PIDCategory Category => PIDCategory.PROPERTY;

	public WirelessSignalRouting()
	{
		Register<SetRequest>(RDMCommandClass.SET);
		Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
	}

	public class SetRequest : PDSection
	{
		[Internal] public IProperty<ENetworkSignalRouting> WirelessSignalRoutingProperty;

		public ENetworkSignalRouting WirelessSignalRouting
		{
			set => WirelessSignalRoutingProperty.Value = value;
			get => WirelessSignalRoutingProperty.Value;
		}

		public SetRequest()
		{
			// The name is a literal that matches the C# property name. The initial value is the
			// enum's zero value.
			WirelessSignalRoutingProperty =
				AddCompileTimeProperty("WirelessSignalRouting", default(ENetworkSignalRouting));
		}
	}

	public class GetResponse : PDSection
	{
		[Internal] public IProperty<ENetworkSignalRouting> WirelessSignalRoutingProperty;

		/// <summary>
		/// The same mapping is attached here and, in the constructor, to the underlying IProperty,
		/// so the two attributes carry identical arguments.
		/// </summary>
		[MapTo("WirelessModule", typeof(WirelessDmxModule))]
		public ENetworkSignalRouting WirelessSignalRouting
		{
			set => WirelessSignalRoutingProperty.Value = value;
			get => WirelessSignalRoutingProperty.Value;
		}

		public GetResponse()
		{
			WirelessSignalRoutingProperty =
				AddCompileTimeProperty("WirelessSignalRouting", default(ENetworkSignalRouting));
			// Repeats the MapTo attribute on the IProperty itself. The SET request has no such
			// mapping.
			WirelessSignalRoutingProperty.AddAttribute(new MapToAttribute("WirelessModule",
				typeof(WirelessDmxModule)));
		}
	}
}
