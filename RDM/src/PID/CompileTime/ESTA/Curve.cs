/*
 * Declares the parameter definition for CURVE: a SET request carrying the chosen dimmer curve, and
 * a GET response carrying that curve plus the number of curves. DescriptionPid points at
 * CURVE_DESCRIPTION, whose definition returns a curve's text by index.
 */
using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA
{
    public class Curve : PIDDefinition
    {
        public override ParameterId Pid => RDM.ParameterId.CURVE;
        public override ParameterId DescriptionPid => RDM.ParameterId.CURVE_DESCRIPTION;
        public override PIDCategory Category => PIDCategory.PROPERTY;

        /// <summary>
        /// Only the SET and GET_RESPONSE sections are registered. Each Register call pairs a nested
        /// section type with the command class it is used for.
        /// </summary>
        public Curve()
        {
            this.Register<SetRequest>( RDMCommandClass.SET );
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

        public class SetRequest : PD.PDSection
        {
            [Internal]
            public IProperty<byte> DimmerCurveProperty;


            public byte DimmerCurve
            {
                get => DimmerCurveProperty.Value;
                set => DimmerCurveProperty.Value = value;
            }

            public SetRequest()
            {
                // The string is the property's name, and the byte cast fixes its type, so the
                // curve number stays within 0–255. It starts at 0.
                DimmerCurveProperty = AddCompileTimeProperty( "DimmerCurve", ( byte ) 0 );
            }
        }

        public class GetResponse : PD.PDSection
        {
            [Internal]
            public IProperty<byte> DimmerCurveProperty;
            [Internal]
            public IProperty<byte> CurveCountProperty;


            public byte DimmerCurve
            {
                get => DimmerCurveProperty.Value;
                set => DimmerCurveProperty.Value = value;
            }

            public byte CurveCount
            {
                get => CurveCountProperty.Value;
                set => CurveCountProperty.Value = value;
            }

            public GetResponse()
            {
                DimmerCurveProperty = AddCompileTimeProperty( "DimmerCurve", ( byte ) 0 );
                // Both fields start at 0 and are single bytes, so neither the current curve nor
                // the count can exceed 255.
                CurveCountProperty = AddCompileTimeProperty( "CurveCount", ( byte ) 0 );
            }
        }
    }
}
