/*
 * Describes WIRELESS_BLE_PIN as a property made of three separate bytes named Hi, Mid and Lo,
 * registering SetRequest for SET and GetResponse for GET_RESPONSE. Both sections add the three
 * byte properties in the same order, each starting at 0. The class does not join the three bytes
 * into one number, so callers handle each part on its own.
 */
using RDM.PID.PD;

namespace RDM.PID.CompileTime.VelvoVan;

public class WirelessBlePin : PIDDefinition
{
    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_BLE_PIN; }
    }

    public override PIDCategory Category
    {
        get { return PIDCategory.PROPERTY; }
    }

    public WirelessBlePin()
    {
        Register<SetRequest>(RDMCommandClass.SET);
        Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
    }

    public class SetRequest : PDSection
    {
        [Core.Internal]
        public Core.IProperty<byte> WirelessBlePinHiProperty;

        [Core.Internal]
        public Core.IProperty<byte> WirelessBlePinLoProperty;

        [Core.Internal]
        public Core.IProperty<byte> WirelessBlePinMidProperty;

        /// <summary>
        /// Each of the three wrappers forwards to its own property object and holds a value from 0
        /// to 255; none of them validates or combines values.
        /// </summary>
        public byte WirelessBlePinHi
        {
            get { return WirelessBlePinHiProperty.Value; }
            set { WirelessBlePinHiProperty.Value = value; }
        }

        public byte WirelessBlePinMid
        {
            get { return WirelessBlePinMidProperty.Value; }
            set { WirelessBlePinMidProperty.Value = value; }
        }

        public byte WirelessBlePinLo
        {
            get { return WirelessBlePinLoProperty.Value; }
            set { WirelessBlePinLoProperty.Value = value; }
        }

        public SetRequest()
        {
            // Properties are added Hi, then Mid, then Lo. The field declarations above list Lo
            // before Mid, but only these calls decide what is added and in what sequence, and
            // GetResponse adds them in the same order.
            WirelessBlePinHiProperty = AddCompileTimeProperty<byte>("WirelessBlePinHi", 0);
            WirelessBlePinMidProperty = AddCompileTimeProperty<byte>("WirelessBlePinMid", 0);
            WirelessBlePinLoProperty = AddCompileTimeProperty<byte>("WirelessBlePinLo", 0);
        }
    }

    public class GetResponse : PDSection
    {
        [Core.Internal]
        public Core.IProperty<byte> WirelessBlePinHiProperty;

        [Core.Internal]
        public Core.IProperty<byte> WirelessBlePinLoProperty;

        [Core.Internal]
        public Core.IProperty<byte> WirelessBlePinMidProperty;

        public byte WirelessBlePinHi
        {
            get { return WirelessBlePinHiProperty.Value; }
            set { WirelessBlePinHiProperty.Value = value; }
        }

        public byte WirelessBlePinMid
        {
            get { return WirelessBlePinMidProperty.Value; }
            set { WirelessBlePinMidProperty.Value = value; }
        }

        public byte WirelessBlePinLo
        {
            get { return WirelessBlePinLoProperty.Value; }
            set { WirelessBlePinLoProperty.Value = value; }
        }

        public GetResponse()
        {
            // Uses the same three names in the same Hi, Mid, Lo order as SetRequest.
            WirelessBlePinHiProperty = AddCompileTimeProperty<byte>("WirelessBlePinHi", 0);
            WirelessBlePinMidProperty = AddCompileTimeProperty<byte>("WirelessBlePinMid", 0);
            WirelessBlePinLoProperty = AddCompileTimeProperty<byte>("WirelessBlePinLo", 0);
        }
    }
}
