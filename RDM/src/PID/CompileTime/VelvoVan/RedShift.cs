/*
 * Defines the REDSHIFT parameter as a property-category PID. It has a SET request section and a
 * GET_RESPONSE section, and each holds a single byte named RedShift that defaults to 0.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class RedShift : PIDDefinition
{
	public override ParameterId Pid => ParameterId.REDSHIFT;
	public override PIDCategory Category => PIDCategory.PROPERTY;

	/// <summary>
	/// Registers only the SET and GET_RESPONSE command classes, one section class for each.
	/// </summary>
	public RedShift()
	{
		Register<SetRequest>(RDMCommandClass.SET);
		Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
	}

	public class SetRequest : PDSection
	{
		[Internal] public IProperty<byte> RedShiftProperty;

		public byte RedShift
		{
			set => RedShiftProperty.Value = value;
			get => RedShiftProperty.Value;
		}

		public SetRequest()
		{
			RedShiftProperty = AddCompileTimeProperty<byte>(nameof(RedShift), 0);
		}
	}

	public class GetResponse : PDSection
	{
		[Internal] public IProperty<byte> RedShiftProperty;

		public byte RedShift
		{
			set => RedShiftProperty.Value = value;
			get => RedShiftProperty.Value;
		}

		public GetResponse()
		{
			RedShiftProperty = AddCompileTimeProperty<byte>(nameof(RedShift), 0);
		}
	}
}
