/*
 * Describes the personality description PID as two payload sections: a GET request that carries
 * the personality number, and a GET response that carries that number, its slot count and its
 * name. Each section wraps named compile-time properties created in its constructor, and the
 * public properties only read and write those handles. BasePid ties this description back to the
 * personality PID. The response's GetDescription turns a response into a name and value pair.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class DmxPersonalityDescription : PIDDefinition
{
    public override ParameterId Pid => ParameterId.DMX_PERSONALITY_DESCRIPTION;

    public override ParameterId BasePid => ParameterId.DMX_PERSONALITY;

    public override PIDCategory Category => PIDCategory.DESCRIPTION;

    public DmxPersonalityDescription()
    {
        // Maps each command class to the section type that models its payload; only GET and
        // GET_RESPONSE get one here.
        Register<GetRequest>(RDMCommandClass.GET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class GetRequest : PDSection
    {
        [Internal] public IProperty<byte> RequestedPersonalityProperty;

        public byte RequestedPersonality
        {
            get => RequestedPersonalityProperty.Value;
            set => RequestedPersonalityProperty.Value = value;
        }

        public GetRequest()
        {
            RequestedPersonalityProperty = AddCompileTimeProperty(nameof(RequestedPersonality), (byte)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<byte> RequestedPersonalityProperty;
        [Internal] public IProperty<ushort> SlotCountProperty;
        [Internal] public IProperty<string> PersonalityNameProperty;

        public byte RequestedPersonality
        {
            get => RequestedPersonalityProperty.Value;
            set => RequestedPersonalityProperty.Value = value;
        }

        public ushort SlotCount
        {
            get => SlotCountProperty.Value;
            set => SlotCountProperty.Value = value;
        }

        public string? PersonalityName
        {
            get => PersonalityNameProperty.Value;
            set => PersonalityNameProperty.Value = value;
        }

        /// <summary>
        /// Pairs the personality name with its slot count, so a response with SlotCount 12 gives
        /// Value 12. The ! only quiets the nullable warning, so an unset name still passes null
        /// into Name.
        /// </summary>
        public override SemanticDescription GetDescription()
        {
            return new SemanticDescription
            {
                Name = PersonalityName!,
                Value = SlotCount
            };
        }

        public GetResponse()
        {
            // Each response builds its own properties, separate from any request instance; the
            // personality number starts at 0 and the name at null until set.
            RequestedPersonalityProperty = AddCompileTimeProperty(nameof(RequestedPersonality), (byte)0);
            SlotCountProperty = AddCompileTimeProperty(nameof(SlotCount), (ushort)0);
            PersonalityNameProperty = AddCompileTimeProperty(nameof(PersonalityName), (string)null!);
        }
    }
}
