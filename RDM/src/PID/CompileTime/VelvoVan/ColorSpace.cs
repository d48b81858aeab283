/*
 * Carries one colour space byte for SET and GET_RESPONSE, with both sections built alike, so a
 * value read back has the same type as the one sent.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

/// <summary>
/// VelvoVan PID for colour space, a raw byte with no enum.
/// </summary>
public class ColorSpace : PIDDefinition
{
    public override ParameterId Pid => ParameterId.COLOR_COLOR_SPACE;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public ColorSpace()
    {
        // SET and GET_RESPONSE share the same single byte field.
        Register<SetRequest>(RDMCommandClass.SET);
        // Unlike the read only labels, which register only GET_RESPONSE, this also registers a SET
        // section.
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<byte> ColorSpaceProperty;

        public byte ColorSpace
        {
            get => ColorSpaceProperty.Value;
            // The setter does no range or meaning check, so any byte is stored as given.
            set => ColorSpaceProperty.Value = value;
        }

        public SetRequest()
        {
            ColorSpaceProperty = AddCompileTimeProperty(nameof(ColorSpace), (byte)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<byte> ColorSpaceProperty;

        public byte ColorSpace
        {
            get => ColorSpaceProperty.Value;
            set => ColorSpaceProperty.Value = value;
        }

        public GetResponse()
        {
            ColorSpaceProperty = AddCompileTimeProperty(nameof(ColorSpace), (byte)0);
        }
    }
}
