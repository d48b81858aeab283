/*
 * Describes the ARTNET_UNIVERSE parameter as a settable property carrying one unsigned 16-bit
 * number. It ties the SetRequest layout to SET commands and the GetResponse layout to GET_RESPONSE
 * commands, and both layouts hold the same single property.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class ArtNetUniverse : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.ARTNET_UNIVERSE; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public ArtNetUniverse()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ushort> ArtNetUniverseProperty;

        /// <summary>
        /// Reads and writes go straight to ArtNetUniverseProperty, so this wrapper keeps no copy of
        /// the value; values range from 0 to 65535.
        /// </summary>
        public ushort ArtNetUniverse
        {
            get { return ArtNetUniverseProperty.Value; }
            set { ArtNetUniverseProperty.Value = value; }
        }

        public SetRequest()
        {
            ArtNetUniverseProperty = AddCompileTimeProperty<ushort>("ArtNetUniverse", 0);
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<ushort> ArtNetUniverseProperty;

        public ushort ArtNetUniverse
        {
            get { return ArtNetUniverseProperty.Value; }
            set { ArtNetUniverseProperty.Value = value; }
        }

        public GetResponse()
        {
            // Uses the same name and starting value 0 as in SetRequest, so both layouts describe
            // one field.
            ArtNetUniverseProperty = AddCompileTimeProperty<ushort>("ArtNetUniverse", 0);
        }
    }
}
