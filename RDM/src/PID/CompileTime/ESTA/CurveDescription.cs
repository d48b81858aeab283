/*
 * Declares the CURVE_DESCRIPTION definition, which looks up the text for one curve. The GET
 * request carries a curve index, and the GET response repeats that index alongside its description
 * string. BasePid links back to CURVE, whose DescriptionPid names this PID in return, and the
 * category is DESCRIPTION.
 */
using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA
{
    public class CurveDescription : PIDDefinition
    {
        public override PIDCategory Category => PIDCategory.DESCRIPTION;
        public override ParameterId BasePid => RDM.ParameterId.CURVE;
        public override ParameterId Pid => RDM.ParameterId.CURVE_DESCRIPTION;

        public CurveDescription()
        {
            this.Register<GetRequest>( RDMCommandClass.GET );
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

        public class GetRequest : PD.PDSection
        {
            [Internal]
            public IProperty<byte> CurveIndexProperty;


            public byte CurveIndex
            {
                get => CurveIndexProperty.Value;
                set => CurveIndexProperty.Value = value;
            }

            public GetRequest()
            {
                CurveIndexProperty = AddCompileTimeProperty( "CurveIndex", ( byte ) 0 );
            }
        }

        public class GetResponse : PD.PDSection
        {
            [Internal]
            public IProperty<byte> CurveIndexProperty;
            [Internal]
            public IProperty<string?> CurveDescriptionProperty;


            public byte CurveIndex
            {
                get => CurveIndexProperty.Value;
                set => CurveIndexProperty.Value = value;
            }

            public string? CurveDescription
            {
                get => CurveDescriptionProperty.Value;
                set => CurveDescriptionProperty.Value = value;
            }

            /// <summary>
            /// Overrides the base GetDescription, which throws, so that a response can be
            /// summarised. The SemanticDescription's Name is the description string, which is null
            /// until it is set.
            /// </summary>
            public override SemanticDescription? GetDescription() => new()
            {
                Name = this.CurveDescription
            };

            public GetResponse()
            {
                CurveIndexProperty = AddCompileTimeProperty( "CurveIndex", ( byte ) 0 );
                // The description defaults to null rather than an empty string, so a response that
                // was never filled in gives a null Name from GetDescription.
                CurveDescriptionProperty = AddCompileTimeProperty( "CurveDescription", ( string? ) null );
            }
        }
    }
}
