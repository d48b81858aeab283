/*
 * Declares the DEVICE_LABEL definition as a settable property: the SET request and the GET
 * response each carry one nullable label string.
 */
using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA
{
    public class DeviceLabel : PIDDefinition
    {
        public override ParameterId Pid => RDM.ParameterId.DEVICE_LABEL;
        public override PIDCategory Category => PIDCategory.PROPERTY;


        public DeviceLabel()
        {
            this.Register<SetRequest>( RDMCommandClass.SET );
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

        public class SetRequest : PD.PDSection
        {
            [Internal]
            public IProperty<string?> DeviceLabelProperty;


            public string? DeviceLabel
            {
                get => DeviceLabelProperty.Value;
                set => DeviceLabelProperty.Value = value;
            }

            public SetRequest()
            {
                // The label starts as null. PDWriter.WriteObject matches no branch for null and
                // then throws a NullReferenceException from v.GetType(), so a label must be
                // assigned before the section is written.
                DeviceLabelProperty = AddCompileTimeProperty( "DeviceLabel", ( string? ) null );
            }
        }

        public class GetResponse : PD.PDSection
        {
            [Internal]
            public IProperty<string?> DeviceLabelProperty;


            public string? DeviceLabel
            {
                get => DeviceLabelProperty.Value;
                set => DeviceLabelProperty.Value = value;
            }

            public GetResponse()
            {
                // Same name, type and null default as the SET request's label.
                DeviceLabelProperty = AddCompileTimeProperty( "DeviceLabel", ( string? ) null );
            }
        }
    }
}
