/*
 * Maps one colour parameter to a single byte that a host writes with SET and reads back in
 * GET_RESPONSE. The constructor registers one section class per command class. Each section keeps
 * its byte in an IProperty created by AddCompileTimeProperty, and its public property only
 * forwards to that field's Value.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

/// <summary>
/// VelvoVan PID for CCT brightness, one byte each way.
/// </summary>
public class ColorCCTBrightness : PIDDefinition
{
    public override ParameterId Pid => ParameterId.COLOR_CCT_BRIGHTNESS;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public ColorCCTBrightness()
    {
        // SET and GET_RESPONSE share the same single byte field.
        Register<SetRequest>(RDMCommandClass.SET);
        // No GET request section is registered, so a GET carries no fields from this class.
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<byte> ColorCCTBrightnessProperty;

        public byte ColorCCTBrightness
        {
            get => ColorCCTBrightnessProperty.Value;
            set => ColorCCTBrightnessProperty.Value = value;
        }

        public SetRequest()
        {
            // nameof ties the registered name to the property name, so renaming the property also
            // renames the field.
            ColorCCTBrightnessProperty = AddCompileTimeProperty(nameof(ColorCCTBrightness), (byte)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<byte> ColorCCTBrightnessProperty;

        public byte ColorCCTBrightness
        {
            get => ColorCCTBrightnessProperty.Value;
            set => ColorCCTBrightnessProperty.Value = value;
        }

        public GetResponse()
        {
            ColorCCTBrightnessProperty = AddCompileTimeProperty(nameof(ColorCCTBrightness), (byte)0);
        }
    }
}
