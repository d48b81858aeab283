/*
 * Describes the DISPLAY_AUTOLOCK parameter as a settable one-byte property, with SetRequest
 * registered for SET commands and GetResponse for GET_RESPONSE commands. Each section adds one
 * property named DisplayAutoLock with value 0.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class DisplayAutoLock : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.DISPLAY_AUTOLOCK; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public DisplayAutoLock()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<byte> DisplayAutoLockProperty;

        /// <summary>
        /// Holds no state of its own: the getter and setter pass through to
        /// DisplayAutoLockProperty, which the constructor assigns, so a fresh section reads 0.
        /// </summary>
        public byte DisplayAutoLock
        {
            get { return DisplayAutoLockProperty.Value; }
            set { DisplayAutoLockProperty.Value = value; }
        }

        public SetRequest()
        {
            DisplayAutoLockProperty = AddCompileTimeProperty<byte>("DisplayAutoLock", 0);
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<byte> DisplayAutoLockProperty;

        public byte DisplayAutoLock
        {
            get { return DisplayAutoLockProperty.Value; }
            set { DisplayAutoLockProperty.Value = value; }
        }

        public GetResponse()
        {
            // Kept the same as the SetRequest property, so both sections carry one byte.
            DisplayAutoLockProperty = AddCompileTimeProperty<byte>("DisplayAutoLock", 0);
        }
    }
}
