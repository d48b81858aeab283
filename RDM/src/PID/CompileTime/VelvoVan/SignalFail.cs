/*
 * Defines the SIGNAL_FAIL parameter as a property-category PID. A SET request carries one
 * SignalFail byte, and the GET_RESPONSE carries that byte plus a SignalFailCount byte. Every value
 * defaults to 0.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class SignalFail : PIDDefinition
{
	public override ParameterId Pid => ParameterId.SIGNAL_FAIL;
	public override PIDCategory Category => PIDCategory.PROPERTY;

	public SignalFail()
	{
		Register<SetRequest>(RDMCommandClass.SET);
		Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
	}

	public class SetRequest : PDSection
	{
		[Internal] public IProperty<byte> SignalFailProperty;

		public byte SignalFail
		{
			set => SignalFailProperty.Value = value;
			get => SignalFailProperty.Value;
		}

		public SetRequest()
		{
			SignalFailProperty = AddCompileTimeProperty<byte>(nameof(SignalFail), 0);
		}
	}

	public class GetResponse : PDSection
	{
		/// <summary>
		/// This field is declared before SignalFailProperty, but the constructor registers it
		/// second.
		/// </summary>
		[Internal] public IProperty<byte> SignalFailCountProperty;
		[Internal] public IProperty<byte> SignalFailProperty;

		public byte SignalFail
		{
			set => SignalFailProperty.Value = value;
			get => SignalFailProperty.Value;
		}

		public byte SignalFailCount
		{
			set => SignalFailCountProperty.Value = value;
			get => SignalFailCountProperty.Value;
		}

		public GetResponse()
		{
			// The properties are added with SignalFail first and SignalFailCount second. This
			// order differs from the order the fields are declared in.
			SignalFailProperty = AddCompileTimeProperty<byte>(nameof(SignalFail), 0);
			SignalFailCountProperty = AddCompileTimeProperty<byte>(nameof(SignalFailCount), 0);
		}
	}
}
