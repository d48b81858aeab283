/*
 * Models the lamp hours PID with a SET request and a GET response, each carrying one uint count in
 * a compile-time property that starts at 0u.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class LampHours : PIDDefinition
{
    public override ParameterId Pid => ParameterId.LAMP_HOURS;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public LampHours()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<uint> LampHoursProperty;

        public uint LampHours
        {
            get => LampHoursProperty.Value;
            set => LampHoursProperty.Value = value;
        }

        public SetRequest()
        {
            // Each section builds its own property here, so a count set on a request is not seen
            // by a response instance; a uint allows counts up to 4,294,967,295.
            LampHoursProperty = AddCompileTimeProperty(nameof(LampHours), 0u);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<uint> LampHoursProperty;

        public uint LampHours
        {
            get => LampHoursProperty.Value;
            set => LampHoursProperty.Value = value;
        }

        public GetResponse()
        {
            LampHoursProperty = AddCompileTimeProperty(nameof(LampHours), 0u);
        }
    }
}
