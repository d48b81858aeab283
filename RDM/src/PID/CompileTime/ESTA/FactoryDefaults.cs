/*
 * Models the factory defaults PID, categorised as a method call, with a GET response section whose
 * single bool status starts false.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class FactoryDefaults : PIDDefinition
{
    public override ParameterId Pid => ParameterId.FACTORY_DEFAULTS;

    public override PIDCategory Category => PIDCategory.METHOD_CALL;

    public FactoryDefaults()
    {
        // Only GET_RESPONSE gets a section type; this constructor registers no request section.
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<bool> StatusProperty;

        public bool Status
        {
            get => StatusProperty.Value;
            set => StatusProperty.Value = value;
        }

        public GetResponse()
        {
            StatusProperty = AddCompileTimeProperty(nameof(Status), false);
        }
    }
}
