/*
 * Models the lamp on mode PID: the byte-backed LampMode enum names the modes, and the SET request
 * and GET response sections each hold one LampMode in a compile-time property that defaults to
 * Off.
 */
using Description = System.ComponentModel.DescriptionAttribute;
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

/// <summary>
/// Byte backed so each member maps to one byte; the values are the ESTA E1.20 lamp on modes.
/// </summary>
public enum LampMode : byte
{
    /// <summary>
    /// Description attributes give each member its display text. The members are listed out of
    /// numeric order, so Dmx is 1 and On is 2; code must go by the assigned values, not by
    /// position.
    /// </summary>
    [Description("Off")]
    LampOnModeOff = 0,
    [Description("On")]
    LampOnModeOn = 2,
    [Description("DMX")]
    LampOnModeDmx = 1,
    [Description("On at Max")]
    LampOnModeOnAtMax = 3,
}

public class LampOnMode : PIDDefinition
{
    public override ParameterId Pid => ParameterId.LAMP_ON_MODE;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public LampOnMode()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<LampMode> LampModeProperty;

        public LampMode LampMode
        {
            get => LampModeProperty.Value;
            set => LampModeProperty.Value = value;
        }

        public SetRequest()
        {
            // The default is the enum member Off (0), which stays until a value is set.
            LampModeProperty = AddCompileTimeProperty(nameof(LampMode), LampMode.LampOnModeOff);
        }
    }

    public class GetResponse : PDSection
    {
        [Internal] public IProperty<LampMode> LampModeProperty;

        public LampMode LampMode
        {
            get => LampModeProperty.Value;
            set => LampModeProperty.Value = value;
        }

        public GetResponse()
        {
            LampModeProperty = AddCompileTimeProperty(nameof(LampMode),LampMode.LampOnModeOff);
        }
    }
}
