/*
 * Models the modulation frequency PID: a SET request carries the chosen setting as a byte, and the
 * GET response carries that setting plus a byte count of available settings. DescriptionPid points
 * to the modulation frequency description PID, whose BasePid points back here, so the two
 * definitions are linked both ways.
 */
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

public class ModulationFrequency : PIDDefinition
{
    public override ParameterId Pid => ParameterId.MODULATION_FREQUENCY;
    public override ParameterId DescriptionPid => ParameterId.MODULATION_FREQUENCY_DESCRIPTION;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public ModulationFrequency()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<byte> ModulationFrequencyProperty;

        public byte ModulationFrequency
        {
            get => ModulationFrequencyProperty.Value;
            set => ModulationFrequencyProperty.Value = value;
        }

        public SetRequest()
        {
            ModulationFrequencyProperty = AddCompileTimeProperty(nameof(ModulationFrequency), (byte)0);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<byte> ModulationFrequencyProperty;
        [Internal] public IProperty<byte> SettingCountProperty;

        public byte ModulationFrequency
        {
            get => ModulationFrequencyProperty.Value;
            set => ModulationFrequencyProperty.Value = value;
        }

        public byte SettingCount
        {
            get => SettingCountProperty.Value;
            set => SettingCountProperty.Value = value;
        }

        public GetResponse()
        {
            ModulationFrequencyProperty = AddCompileTimeProperty(nameof(ModulationFrequency), (byte)0);
            // Added after the current setting, so the count follows it in the section's property
            // order; both start at 0.
            SettingCountProperty = AddCompileTimeProperty(nameof(SettingCount), (byte)0);
        }
    }
}
