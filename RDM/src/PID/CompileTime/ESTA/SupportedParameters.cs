/*
 * Models the supported parameters PID with an empty GET request section and a GET response that
 * holds a list of parameter ids.
 */
using System.Collections.Generic;
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class SupportedParameters : PIDDefinition
{
    public SupportedParameters()
    {
        Register<GetRequest>(RDMCommandClass.GET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public override ParameterId Pid => ParameterId.SUPPORTED_PARAMETERS;

    /// <summary>
    /// The request section has no properties, so it carries no values.
    /// </summary>
    public class GetRequest : PDSection;

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<List<ParameterId>> SupportedParametersProperty;

        public List<ParameterId>? SupportedParameters
        {
            get => SupportedParametersProperty.Value;
            // The ! lets a null list pass into the property.
            set => SupportedParametersProperty.Value = value!;
        }

        public GetResponse()
        {
            // Each response instance gets a new list, so responses never share one list; it starts
            // empty.
            SupportedParametersProperty = AddCompileTimeProperty(nameof(SupportedParameters), new List<ParameterId>());
        }
    }
}
