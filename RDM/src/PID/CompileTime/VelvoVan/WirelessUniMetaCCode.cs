/*
 * Defines the WIRELESS_UNI_META_CCODE parameter as a struct-category PID. It has a GET_RESPONSE
 * section only, holding three bytes named r, g and b, each starting at 0.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessUniMetaCCode : PIDDefinition
{
	public override ParameterId Pid => ParameterId.WIRELESS_UNI_META_CCODE;
	public override PIDCategory Category => PIDCategory.STRUCT;

	public WirelessUniMetaCCode()
	{
		Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
	}

	public class GetResponse : PDSection
	{
		/// <summary>
		/// Fields are declared in b, g, r order, but the constructor registers them as r, g, b.
		/// </summary>
		[Internal] public IProperty<byte> bProperty;
		[Internal] public IProperty<byte> gProperty;

		[Internal] public IProperty<byte> rProperty;

		public byte r
		{
			set => rProperty.Value = value;
			get => rProperty.Value;
		}

		public byte g
		{
			set => gProperty.Value = value;
			get => gProperty.Value;
		}

		public byte b
		{
			set => bProperty.Value = value;
			get => bProperty.Value;
		}

		public GetResponse()
		{
			// The properties are added in the order r, g, b. The (byte) casts make
			// AddCompileTimeProperty infer byte rather than int.
			rProperty = AddCompileTimeProperty("r", (byte)(0));
			gProperty = AddCompileTimeProperty("g", (byte)(0));
			bProperty = AddCompileTimeProperty("b", (byte)(0));
		}
	}
}
