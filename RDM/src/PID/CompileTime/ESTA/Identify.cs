/*
 * Models the identify PID with a SET request and a GET response, each holding one byte value in
 * its own compile-time property that starts at 0.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class Identify : PIDDefinition
{
    public override ParameterId Pid => ParameterId.IDENTIFY_DEVICE;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public Identify()
    {
        // Registers the request type under SET and the response type under GET_RESPONSE; this
        // constructor gives no other command class a section.
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<byte> IdentifyProperty;

        public byte Identify
        {
            get => IdentifyProperty.Value;
            set => IdentifyProperty.Value = value;
        }

        public SetRequest()
        {
            // The value is kept as a raw byte, so any value from 0 to 255 is stored as given;
            // nothing here checks it.
            IdentifyProperty = AddCompileTimeProperty(nameof(Identify), (byte)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<byte> IdentifyProperty;

        public byte Identify
        {
            get => IdentifyProperty.Value;
            set => IdentifyProperty.Value = value;
        }

        public GetResponse()
        {
            IdentifyProperty = AddCompileTimeProperty(nameof(Identify), (byte)0);
        }
    }
}
