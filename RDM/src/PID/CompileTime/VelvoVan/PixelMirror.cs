/*
 * Defines the PIXEL_MIRROR parameter as a property-category PID. It registers a SET request
 * section and a GET_RESPONSE section, and each section holds one byte named PixelMirror that
 * starts at 0.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class PixelMirror : PIDDefinition
{
	public override ParameterId Pid => ParameterId.PIXEL_MIRROR;
	public override PIDCategory Category => PIDCategory.PROPERTY;

	/// <summary>
	/// Only SET and GET_RESPONSE get section types here. Each Register call pairs one section class
	/// with one command class.
	/// </summary>
	public PixelMirror()
	{
		Register<SetRequest>(RDMCommandClass.SET);
		Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
	}

	public class SetRequest : PDSection
	{
		[Internal] public IProperty<byte> PixelMirrorProperty;

		public byte PixelMirror
		{
			set => PixelMirrorProperty.Value = value;
			get => PixelMirrorProperty.Value;
		}

		public SetRequest()
		{
			PixelMirrorProperty = AddCompileTimeProperty<byte>(nameof(PixelMirror), 0);
		}
	}

	public class GetResponse : PDSection
	{
		[Internal] public IProperty<byte> PixelMirrorProperty;

		public byte PixelMirror
		{
			set => PixelMirrorProperty.Value = value;
			get => PixelMirrorProperty.Value;
		}

		public GetResponse()
		{
			PixelMirrorProperty = AddCompileTimeProperty<byte>(nameof(PixelMirror), 0);
		}
	}
}
