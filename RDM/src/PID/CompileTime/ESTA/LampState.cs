/*
 * Models the lamp state PID: ELampState gives named byte values with display text, and the SET
 * request and GET response sections each hold one ELampState that starts at 0 (Off).
 */
using Description = System.ComponentModel.DescriptionAttribute;
using Core;
using RDM.PID.PD;

namespace RDM.PID.CompileTime.ESTA;

/// <summary>
/// Byte backed with explicit values (ESTA E1.20) so the order of members cannot shift them.
/// </summary>
public enum ELampState : byte
{
    [Description("Off")]
    Off = 0,
    [Description("On")]
    On = 1,
    [Description("Strike")]
    Strike = 2,
    [Description("Standby")]
    Standby = 3,
    [Description("Not present")]
    NotPresent = 4,
    /// <summary>
    /// Error sits at 0x7F (127), apart from the run 0 to 4. A byte that matches no member can still
    /// be held, since a C# enum accepts any value of its base type.
    /// </summary>
    [Description("Error")]
    Error = 0x7F
}
public class LampState : PIDDefinition
{
    public override ParameterId Pid => ParameterId.LAMP_STATE;

    public override PIDCategory Category => PIDCategory.PROPERTY;

    public LampState()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Internal] public IProperty<ELampState> LampStateProperty;

        public ELampState LampState
        {
            get => LampStateProperty.Value;
            set => LampStateProperty.Value = value;
        }

        public SetRequest()
        {
            // (ELampState)0 is the Off member.
            LampStateProperty = AddCompileTimeProperty(nameof(LampState), (ELampState)0);
        }
    }

    public class GetResponse : PDSection
    {
        /// <summary>
        /// The response names its member LampSate, and nameof passes that spelling as the property
        /// name, so it differs from the request's LampState.
        /// </summary>
        [Internal] public IProperty<ELampState> LampSateProperty;

        public ELampState LampSate
        {
            get => LampSateProperty.Value;
            set => LampSateProperty.Value = value;
        }

        public GetResponse()
        {
            LampSateProperty = AddCompileTimeProperty(nameof(LampSate), (ELampState)0);
        }
    }
}
