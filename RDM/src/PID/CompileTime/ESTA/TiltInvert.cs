/*
 * Models the tilt invert PID with a SET request and a GET response, each holding one byte flag in
 * its own compile-time property that starts at 0.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class TiltInvert : PIDDefinition
{
    public override ParameterId Pid => ParameterId.TILT_INVERT;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public TiltInvert()
    {
        // Only SET and GET_RESPONSE get section types from this constructor.
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<byte> TiltInvertProperty;

        public byte TiltInvert
        {
            get => TiltInvertProperty.Value;
            set => TiltInvertProperty.Value = value;
        }

        public SetRequest()
        {
            // The value stays a raw byte, so every value from 0 to 255 is stored as given; nameof
            // ties the property name to TiltInvert.
            TiltInvertProperty = AddCompileTimeProperty(nameof(TiltInvert), (byte)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<byte> TiltInvertProperty;

        public byte TiltInvert
        {
            get => TiltInvertProperty.Value;
            set => TiltInvertProperty.Value = value;
        }

        public GetResponse()
        {
            TiltInvertProperty = AddCompileTimeProperty(nameof(TiltInvert), (byte)0);
        }
    }
}
