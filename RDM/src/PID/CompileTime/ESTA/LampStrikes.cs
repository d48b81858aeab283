/*
 * Models the lamp strikes PID with a SET request and a GET response, each holding one uint strike
 * count in its own compile-time property that starts at 0u.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class LampStrikes : PIDDefinition
{
    public override ParameterId Pid => ParameterId.LAMP_STRIKES;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public LampStrikes()
    {
        // Only SET and GET_RESPONSE get section types from this constructor.
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<uint> LampStrikesProperty;

        public uint LampStrikes
        {
            get => LampStrikesProperty.Value;
            set => LampStrikesProperty.Value = value;
        }

        public SetRequest()
        {
            // nameof keeps the registered property name in step with the public property, so
            // renaming LampStrikes renames the property too.
            LampStrikesProperty = AddCompileTimeProperty(nameof(LampStrikes), 0u);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<uint> LampStrikesProperty;

        public uint LampStrikes
        {
            get => LampStrikesProperty.Value;
            set => LampStrikesProperty.Value = value;
        }

        public GetResponse()
        {
            LampStrikesProperty = AddCompileTimeProperty(nameof(LampStrikes), 0u);
        }
    }
}
