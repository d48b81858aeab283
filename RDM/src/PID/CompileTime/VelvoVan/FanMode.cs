/*
 * Describes FAN_MODE as a property with a single byte value, tying SetRequest to SET commands and
 * GetResponse to GET_RESPONSE commands. Each section holds one property named FanMode that starts
 * at 0.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class FanMode : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.FAN_MODE; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public FanMode()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<byte> FanModeProperty;

        /// <summary>
        /// Passes through to FanModeProperty; values are raw bytes from 0 to 255 rather than an
        /// enum, so nothing here limits which modes are accepted.
        /// </summary>
        public byte FanMode
        {
            get { return FanModeProperty.Value; }
            set { FanModeProperty.Value = value; }
        }

        public SetRequest()
        {
            FanModeProperty = AddCompileTimeProperty<byte>("FanMode", 0);
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<byte> FanModeProperty;

        public byte FanMode
        {
            get { return FanModeProperty.Value; }
            set { FanModeProperty.Value = value; }
        }

        public GetResponse()
        {
            FanModeProperty = AddCompileTimeProperty<byte>("FanMode", 0);
        }
    }
}
