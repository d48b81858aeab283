/*
 * Models the start address PID with a SET request and a GET response, each holding one ushort
 * start address in its own compile-time property that defaults to 0.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class DmxStartAdress : PIDDefinition
{
    public override ParameterId Pid => ParameterId.DMX_START_ADDRESS;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public DmxStartAdress()
    {
        // SET and GET_RESPONSE are the only command classes given a section type. The request and
        // response hold separate properties, so setting one does not change the other.
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<ushort> DmxStartAddressProperty;

        public ushort DmxStartAddress
        {
            get => DmxStartAddressProperty.Value;
            set => DmxStartAddressProperty.Value = value;
        }

        public SetRequest()
        {
            DmxStartAddressProperty = AddCompileTimeProperty(nameof(DmxStartAddress), (ushort)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<ushort> DmxStartAddressProperty;

        public ushort DmxStartAddress
        {
            get => DmxStartAddressProperty.Value;
            set => DmxStartAddressProperty.Value = value;
        }

        public GetResponse()
        {
            // The property starts at 0 until a value is set.
            DmxStartAddressProperty = AddCompileTimeProperty(nameof(DmxStartAddress), (ushort)0);
        }
    }
}
