/*
 * Defines the WIRELESS_UNI_META_NAME parameter as a property-category PID. It has a GET_RESPONSE
 * section only, holding one string that starts as null. That string maps to the WirelessModule of
 * type WirelessDmxModule.
 */
using Core;
using RDM.DeviceMapper;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessUniMetaName : PIDDefinition
{
	public override ParameterId Pid => ParameterId.WIRELESS_UNI_META_NAME;
	public override PIDCategory Category => PIDCategory.PROPERTY;

	public WirelessUniMetaName()
	{
		Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
	}

	public class GetResponse : PDSection
	{
		[Internal] public IProperty<string> WirelessUniMetaNameProperty;

		/// <summary>
		/// The length hint of 16 and the mapping are also added to the IProperty in the
		/// constructor, with matching arguments.
		/// </summary>
		[LengthHint(16)]
		[MapTo("WirelessModule", typeof(WirelessDmxModule))]
		public string WirelessUniMetaName
		{
			set => WirelessUniMetaNameProperty.Value = value;
			get => WirelessUniMetaNameProperty.Value;
		}

		public GetResponse()
		{
			// The type argument is given explicitly because a null default cannot infer string.
			WirelessUniMetaNameProperty = AddCompileTimeProperty<string>(nameof(WirelessUniMetaName), null);
			WirelessUniMetaNameProperty.AddAttribute(new LengthHint(16));
			WirelessUniMetaNameProperty.AddAttribute(new MapToAttribute("WirelessModule",
				typeof(WirelessDmxModule)));
		}
	}
}
