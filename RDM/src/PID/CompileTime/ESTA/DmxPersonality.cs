/*
 * Declares the DMX_PERSONALITY definition: a SET request selects a personality number, and a GET
 * response reports the current one together with the total count. DescriptionPid points at
 * DMX_PERSONALITY_DESCRIPTION, in the same way Curve points at CURVE_DESCRIPTION.
 */
using Core;

using RDM.PID;

namespace RDM.PID.CompileTime.ESTA
{
    public class DmxPersonality : PIDDefinition
    {
        public override ParameterId Pid => RDM.ParameterId.DMX_PERSONALITY;
        public override ParameterId DescriptionPid => RDM.ParameterId.DMX_PERSONALITY_DESCRIPTION;
        public override PIDCategory Category => PIDCategory.PROPERTY;


        /// <summary>
        /// Only SET and GET_RESPONSE are registered; no GET request section is defined.
        /// </summary>
        public DmxPersonality()
        {
            this.Register<SetRequest>( RDMCommandClass.SET );
            this.Register<GetResponse>( RDMCommandClass.GET_RESPONSE );
        }

        public class SetRequest : PD.PDSection
        {
            [Internal]
            public IProperty<byte> DmxPersonalityProperty;


            public byte DmxPersonality
            {
                get => DmxPersonalityProperty.Value;
                set => DmxPersonalityProperty.Value = value;
            }

            public SetRequest()
            {
                // A single byte defaulting to 0, so the requested personality is 0–255.
                DmxPersonalityProperty = AddCompileTimeProperty( "DmxPersonality", ( byte ) 0 );
            }
        }

        public class GetResponse : PD.PDSection
        {
            [Internal]
            public IProperty<byte> DmxPersonalityProperty;
            [Internal]
            public IProperty<byte> PersonalityCountProperty;


            public byte DmxPersonality
            {
                get => DmxPersonalityProperty.Value;
                set => DmxPersonalityProperty.Value = value;
            }

            public byte PersonalityCount
            {
                get => PersonalityCountProperty.Value;
                set => PersonalityCountProperty.Value = value;
            }

            public GetResponse()
            {
                DmxPersonalityProperty = AddCompileTimeProperty( "DmxPersonality", ( byte ) 0 );
                // Both start at 0 and are bytes, so the personality number and the count each stay
                // within 0–255. Nothing here checks that DmxPersonality is no larger than
                // PersonalityCount.
                PersonalityCountProperty = AddCompileTimeProperty( "PersonalityCount", ( byte ) 0 );
            }
        }
    }
}
