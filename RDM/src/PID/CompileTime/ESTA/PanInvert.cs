/*
 * Models the pan invert PID with a SET request and a GET response, each holding one byte flag in
 * its own compile-time property that starts at 0.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class PanInvert : PIDDefinition
{

    public override ParameterId Pid => ParameterId.PAN_INVERT;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public PanInvert()
    {
        // SET and GET_RESPONSE are the only command classes given a section type here.
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<byte> PanInvertProperty;

        public byte PanInvert
        {
            get => PanInvertProperty.Value;
            set => PanInvertProperty.Value = value;
        }

        public SetRequest()
        {
            // Kept as a raw byte, not a bool, so any value from 0 to 255 is stored as given.
            PanInvertProperty = AddCompileTimeProperty(nameof(PanInvert), (byte)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<byte> PanInvertProperty;

        public byte PanInvert
        {
            get => PanInvertProperty.Value;
            set => PanInvertProperty.Value = value;
        }

        public GetResponse()
        {
            PanInvertProperty = AddCompileTimeProperty(nameof(PanInvert), (byte)0);
        }
    }

}
