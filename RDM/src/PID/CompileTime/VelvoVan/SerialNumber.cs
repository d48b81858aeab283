/*
 * Defines the SERIAL_NUMBER parameter as a property-category PID. Its SET request and GET_RESPONSE
 * sections each carry one uint named SerialNumber that starts at 0. Only these two command classes
 * get a section type.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class SerialNumber : PIDDefinition
{
	public override PIDCategory Category => PIDCategory.PROPERTY;
	public override ParameterId Pid => ParameterId.SERIAL_NUMBER;

	public SerialNumber()
	{
		Register<SetRequest>(RDMCommandClass.SET);
		Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
	}

	public class SetRequest : PDSection
	{
		[Internal] public IProperty<uint> SerialNumberProperty;

		public uint SerialNumber
		{
			set => SerialNumberProperty.Value = value;
			get => SerialNumberProperty.Value;
		}

		public SetRequest()
		{
			// The property is registered as a uint, unlike the byte-valued sections of the
			// neighbouring PIDs.
			SerialNumberProperty = AddCompileTimeProperty<uint>(nameof(SerialNumber), 0);
		}
	}

	public class GetResponse : PDSection
	{
		[Internal] public IProperty<uint> SerialNumberProperty;

		public uint SerialNumber
		{
			set => SerialNumberProperty.Value = value;
			get => SerialNumberProperty.Value;
		}

		public GetResponse()
		{
			SerialNumberProperty = AddCompileTimeProperty<uint>(nameof(SerialNumber), 0);
		}
	}
}
