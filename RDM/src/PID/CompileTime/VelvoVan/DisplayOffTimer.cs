/*
 * Describes DISPLAY_OFF_TIMER as a property carrying one byte, registering SetRequest for SET and
 * GetResponse for GET_RESPONSE. Both sections add a single property, DisplayOffTimer, defaulting
 * to 0.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class DisplayOffTimer : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.DISPLAY_OFF_TIMER; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public DisplayOffTimer()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<byte> DisplayOffTimerProperty;

        /// <summary>
        /// Forwards to DisplayOffTimerProperty; a byte limits values to 0 to 255, and this class
        /// defines no unit for the number.
        /// </summary>
        public byte DisplayOffTimer
        {
            get { return DisplayOffTimerProperty.Value; }
            set { DisplayOffTimerProperty.Value = value; }
        }

        public SetRequest()
        {
            DisplayOffTimerProperty = AddCompileTimeProperty<byte>("DisplayOffTimer", 0);
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<byte> DisplayOffTimerProperty;

        public byte DisplayOffTimer
        {
            get { return DisplayOffTimerProperty.Value; }
            set { DisplayOffTimerProperty.Value = value; }
        }

        public GetResponse()
        {
            // Mirrors SetRequest, so the byte is read back in the same form it is written.
            DisplayOffTimerProperty = AddCompileTimeProperty<byte>("DisplayOffTimer", 0);
        }
    }
}
