/*
 * Defines the WIRELESS_STATE parameter as a property-category PID, holding one ToggleState value.
 * The SET request and the GET_RESPONSE both carry it. Only the response maps it to the
 * WirelessModule of type WirelessDmxModule.
 */
using Core;
using RDM.DeviceMapper;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessState : PIDDefinition
{
	public override ParameterId Pid => ParameterId.WIRELESS_STATE;
	public override PIDCategory Category => PIDCategory.PROPERTY;

	public WirelessState()
	{
		Register<SetRequest>(RDMCommandClass.SET);
		Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
	}

	public class SetRequest : PDSection
	{
		[Internal] public IProperty<ToggleState> WirelessStateProperty;

		public ToggleState WirelessState
		{
			set => WirelessStateProperty.Value = value;
			get => WirelessStateProperty.Value;
		}

		public SetRequest()
		{
			// The property name is a literal that matches the C# property. It starts at
			// ToggleState's zero value.
			WirelessStateProperty = AddCompileTimeProperty("WirelessState", default(ToggleState));
		}
	}

	public class GetResponse : PDSection
	{
		[Internal] public IProperty<ToggleState> WirelessStateProperty;

		[MapTo("WirelessModule", typeof(WirelessDmxModule))]
		public ToggleState WirelessState
		{
			set => WirelessStateProperty.Value = value;
			get => WirelessStateProperty.Value;
		}

		public GetResponse()
		{
			// The mapping is placed on the IProperty as well as on the C# property above, with the
			// same arguments.
			WirelessStateProperty = AddCompileTimeProperty("WirelessState", default(ToggleState));
			WirelessStateProperty.AddAttribute(new MapToAttribute("WirelessModule",
				typeof(WirelessDmxModule)));
		}
	}
}
