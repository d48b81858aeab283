/*
 * Describes SACN_UNIVERSE as a property with one unsigned 16-bit value, registering SetRequest for
 * SET and GetResponse for GET_RESPONSE. The two sections are laid out the same, each with one
 * property starting at 0.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class SACNUniverse : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.SACN_UNIVERSE; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public SACNUniverse()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ushort> SACNUniverseProperty;

        /// <summary>
        /// Forwards to SACNUniverseProperty; the ushort type allows 0 to 65535, and no narrower
        /// range is enforced here.
        /// </summary>
        public ushort SACNUniverse
        {
            get { return SACNUniverseProperty.Value; }
            set { SACNUniverseProperty.Value = value; }
        }

        public SetRequest()
        {
            SACNUniverseProperty = AddCompileTimeProperty<ushort>("SACNUniverse", 0);
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ushort> SACNUniverseProperty;

        public ushort SACNUniverse
        {
            get { return SACNUniverseProperty.Value; }
            set { SACNUniverseProperty.Value = value; }
        }

        public GetResponse()
        {
            // Same as the SetRequest property.
            SACNUniverseProperty = AddCompileTimeProperty<ushort>("SACNUniverse", 0);
        }
    }
}
