/*
 * Holds a single mode byte that is written with SET and reported in GET_RESPONSE, with the same
 * layout both ways. Each nested section creates its IProperty in its constructor, so the field
 * exists before any caller reads or writes the wrapper property. Values pass through as 0 to 255
 * with no check against a set of modes.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

/// <summary>
/// VelvoVan PID for colour optimisation mode, a raw byte with no enum.
/// </summary>
public class ColorOptimizationMode : PIDDefinition
{
    public override ParameterId Pid => ParameterId.COLOR_OPTIMIZATION_MODE;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public ColorOptimizationMode()
    {
        // SET and GET_RESPONSE share the same single byte field.
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<byte> ColorOptimizationModeProperty;

        public byte ColorOptimizationMode
        {
            get => ColorOptimizationModeProperty.Value;
            set => ColorOptimizationModeProperty.Value = value;
        }

        public SetRequest()
        {
            ColorOptimizationModeProperty = AddCompileTimeProperty(nameof(ColorOptimizationMode), (byte)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<byte> ColorOptimizationModeProperty;

        public byte ColorOptimizationMode
        {
            get => ColorOptimizationModeProperty.Value;
            set => ColorOptimizationModeProperty.Value = value;
        }

        public GetResponse()
        {
            // The starting value is 0 until a reply sets it, and the name comes from nameof like
            // the SET side.
            ColorOptimizationModeProperty = AddCompileTimeProperty(nameof(ColorOptimizationMode), (byte)0);
        }
    }
}
