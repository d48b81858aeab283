/*
 * Models the read-only manufacturer label PID with only a GET response section, which holds one
 * string label.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class ManufacturerLabel : PIDDefinition
{
    public override ParameterId Pid => ParameterId.MANUFACTURER_LABEL;

    public override PIDCategory Category => PIDCategory.READONLY_PROPERTY;

    public ManufacturerLabel()
    {
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<string> ManufacturerLabelProperty;

        public string ManufacturerLabel
        {
            get => ManufacturerLabelProperty.Value;
            set => ManufacturerLabelProperty.Value = value;
        }

        public GetResponse()
        {
            // The label starts as null; the ! cast only satisfies nullable checks, so readers see
            // null until a value is set.
            ManufacturerLabelProperty = AddCompileTimeProperty(nameof(ManufacturerLabel), (string)null!);
        }
    }
}
