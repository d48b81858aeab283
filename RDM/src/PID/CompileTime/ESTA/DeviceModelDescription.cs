/*
 * Declares the read-only DEVICE_MODEL_DESCRIPTION definition, whose only section is a GET response
 * carrying a nullable model description string.
 */
using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA
{
    public class DeviceModelDescription : PIDDefinition
    {
        public override ParameterId Pid => RDM.ParameterId.DEVICE_MODEL_DESCRIPTION;
        public override PIDCategory Category => PIDCategory.READONLY_PROPERTY;

        public DeviceModelDescription()
        {
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

        public class GetResponse : PD.PDSection
        {
            [Internal]
            public IProperty<string?> DeviceModelDescriptionProperty;


            [LengthHint( 32 )]
            public string? DeviceModelDescription
            {
                get => DeviceModelDescriptionProperty.Value;
                set => DeviceModelDescriptionProperty.Value = value;
            }

            public GetResponse()
            {
                DeviceModelDescriptionProperty = AddCompileTimeProperty( "DeviceModelDescription", ( string? ) null );
                // The 32 hint is placed on the property object as well as on the C# property
                // above, so code that reads attributes from the bag's IProperty sees the same
                // limit. Keep the two values equal.
                this.DeviceModelDescriptionProperty.AddAttribute( new LengthHint( 32 ) );
            }
        }
    }
}
