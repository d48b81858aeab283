/*
 * Declares the read-only DEVICE_HOURS definition, whose only registered section is a GET response
 * holding the hours count.
 */
using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA
{
    public class DeviceHours : PIDDefinition
    {
        public override ParameterId Pid => RDM.ParameterId.DEVICE_HOURS;
        public override PIDCategory Category => PIDCategory.READONLY_PROPERTY;

        public DeviceHours()
        {
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

        public class GetResponse : PD.PDSection
        {
            [Internal]
            public IProperty<uint> DeviceHoursProperty;


            public uint DeviceHours
            {
                get => DeviceHoursProperty.Value;
                set => DeviceHoursProperty.Value = value;
            }

            public GetResponse()
            {
                // Typed as uint, so the count runs from 0 to 4,294,967,295; it starts at 0.
                DeviceHoursProperty = AddCompileTimeProperty( "DeviceHours", ( uint ) 0 );
            }
        }
    }
}
