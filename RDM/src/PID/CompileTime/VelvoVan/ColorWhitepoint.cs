/*
 * Describes the COLOR_WHITEPOINT parameter as a property holding one byte, pairing the SetRequest
 * section with SET and the GetResponse section with GET_RESPONSE. Each section adds one property
 * of that name, starting at 0.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class ColorWhitepoint : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.COLOR_WHITEPOINT; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public ColorWhitepoint()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<byte> ColorWhitepointProperty;

        /// <summary>
        /// Forwards to ColorWhitepointProperty; the byte limits values to 0 to 255, and nothing
        /// here defines what each number means.
        /// </summary>
        public byte ColorWhitepoint
        {
            get { return ColorWhitepointProperty.Value; }
            set { ColorWhitepointProperty.Value = value; }
        }

        public SetRequest()
        {
            ColorWhitepointProperty = AddCompileTimeProperty<byte>("ColorWhitepoint", 0);
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<byte> ColorWhitepointProperty;

        public byte ColorWhitepoint
        {
            get { return ColorWhitepointProperty.Value; }
            set { ColorWhitepointProperty.Value = value; }
        }

        public GetResponse()
        {
            // Identical to the SetRequest property, so both sections share one layout.
            ColorWhitepointProperty = AddCompileTimeProperty<byte>("ColorWhitepoint", 0);
        }
    }
}
