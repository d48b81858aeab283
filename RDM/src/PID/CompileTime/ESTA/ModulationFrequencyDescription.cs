/*
 * Models the description PID for modulation frequency: a GET request names a setting index, and
 * the GET response returns that index, its frequency as a uint and a text description. BasePid
 * links back to the modulation frequency PID. No Category override is given, so the inherited one
 * applies. GetDescription turns a response into a name and value pair.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class ModulationFrequencyDescription : PIDDefinition
{
    public override ParameterId Pid => ParameterId.MODULATION_FREQUENCY_DESCRIPTION;
    public override ParameterId BasePid => ParameterId.MODULATION_FREQUENCY;

    public ModulationFrequencyDescription()
    {
        Register<GetRequest>(RDMCommandClass.GET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class GetRequest : PDSection
    {
        [Internal] public IProperty<byte> ModulationSettingIndexProperty;

        public byte ModulationSettingIndex
        {
            get => ModulationSettingIndexProperty.Value;
            set => ModulationSettingIndexProperty.Value = value;
        }

        public GetRequest()
        {
            ModulationSettingIndexProperty = AddCompileTimeProperty(nameof(ModulationSettingIndex), (byte)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<byte> ModulationSettingIndexProperty;
        [Internal] public IProperty<uint> FrequencyProperty;
        [Internal] public IProperty<string> SettingDescriptionProperty;

        public byte ModulationSettingIndex
        {
            get => ModulationSettingIndexProperty.Value;
            set => ModulationSettingIndexProperty.Value = value;
        }

        public uint Frequency
        {
            get => FrequencyProperty.Value;
            set => FrequencyProperty.Value = value;
        }

        public string SettingDescription
        {
            get => SettingDescriptionProperty.Value;
            set => SettingDescriptionProperty.Value = value;
        }

        /// <summary>
        /// Uses the description text as Name and the frequency as Value, so a response with
        /// Frequency 1000 gives Value 1000. The ! does not guard against null, so an unset
        /// description passes null.
        /// </summary>
        public override SemanticDescription GetDescription()
        {
            return new SemanticDescription
            {
                Name = SettingDescription!,
                Value = Frequency
            };
        }

        public GetResponse()
        {
            // Properties are added in call order: index, frequency, then description. The index
            // starts at 0 and the description at null.
            ModulationSettingIndexProperty = AddCompileTimeProperty(nameof(ModulationSettingIndex), (byte)0);
            FrequencyProperty = AddCompileTimeProperty(nameof(Frequency), 0u);
            SettingDescriptionProperty = AddCompileTimeProperty(nameof(SettingDescription), (string)null!);
        }
    }
}
