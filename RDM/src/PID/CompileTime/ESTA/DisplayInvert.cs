/*
 * Defines how the display-invert parameter is laid out: the constructor registers one section per
 * command class, and each section holds a single DisplayInvertMode field in its property bag, read
 * and written through a typed wrapper property.
 */
using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA
{
    /// <summary>
    /// Parameter definition for display inversion, with set and get response sections.
    /// </summary>
    public class DisplayInvert : PIDDefinition
    {
        public override ParameterId Pid => RDM.ParameterId.DISPLAY_INVERT;
        public override PIDCategory Category => PIDCategory.PROPERTY;

        public DisplayInvert()
        {
            // No section is registered for a plain get, so a get request carries no parameter data
            // defined here.
            this.Register<SetRequest>( RDMCommandClass.SET );
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

        public class SetRequest : PD.PDSection
        {
            [Internal]
            public IProperty<DisplayInvertMode> DisplayInvertProperty;


            public DisplayInvertMode DisplayInvert
            {
                get => DisplayInvertProperty.Value;
                set => DisplayInvertProperty.Value = value;
            }

            public SetRequest()
            {
                // The field starts at enum value zero, and because PDWriter writes enums as their
                // underlying integer type, DisplayInvertMode's declared base type fixes the width
                // of this field.
                DisplayInvertProperty = AddCompileTimeProperty( "DisplayInvert", ( DisplayInvertMode ) 0 );
            }
        }

        /// <summary>
        /// Same single field as the set request, so a value read back can be sent again unchanged.
        /// </summary>
        public class GetResponse : PD.PDSection
        {
            [Internal]
            public IProperty<DisplayInvertMode> DisplayInvertProperty;


            public DisplayInvertMode DisplayInvert
            {
                get => DisplayInvertProperty.Value;
                set => DisplayInvertProperty.Value = value;
            }

            public GetResponse()
            {
                DisplayInvertProperty = AddCompileTimeProperty( "DisplayInvert", ( DisplayInvertMode ) 0 );
            }
        }
    }
}
