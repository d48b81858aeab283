/*
 * Models the output response time PID: a SET request carries the chosen setting as a byte, and the
 * GET response carries that setting together with a byte count of settings. Each section owns its
 * own compile-time properties, all starting at 0.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class OutputResponseTime : PIDDefinition
{
    public override ParameterId Pid => ParameterId.OUTPUT_RESPONSE_TIME;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public OutputResponseTime()
    {
        // Only SET and GET_RESPONSE get a section type. The request and response are separate
        // instances with separate values.
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<byte> OutputResponseTimeProperty;

        public byte OutputResponseTime
        {
            get => OutputResponseTimeProperty.Value;
            set => OutputResponseTimeProperty.Value = value;
        }

        public SetRequest()
        {
            OutputResponseTimeProperty = AddCompileTimeProperty(nameof(OutputResponseTime), (byte)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<byte> OutputResponseTimeProperty;
        [Internal] public IProperty<byte> OutputResponseTimeCountProperty;

        public byte OutputResponseTime
        {
            get => OutputResponseTimeProperty.Value;
            set => OutputResponseTimeProperty.Value = value;
        }

        public byte OutputResponseTimeCount
        {
            get => OutputResponseTimeCountProperty.Value;
            set => OutputResponseTimeCountProperty.Value = value;
        }

        public GetResponse()
        {
            OutputResponseTimeProperty = AddCompileTimeProperty(nameof(OutputResponseTime), (byte)0);
            // Added after the current setting, so the count follows it in the section's property
            // order; as a byte it can hold at most 255.
            OutputResponseTimeCountProperty = AddCompileTimeProperty(nameof(OutputResponseTimeCount), (byte)0);
        }
    }
}
