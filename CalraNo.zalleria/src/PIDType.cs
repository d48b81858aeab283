/*
 * Defines the 16-bit identifiers that GenericPID reads big-endian from a record's first two bytes
 * and writes back as (ushort)PID. PIDMap is keyed on these members to pick each record's data
 * layout, so every value must fit in a ushort.
 */
namespace CalraNo.zalleria
{
    /// <summary>
    /// This enum defines the Product IDs (PIDs) for the CalraNo NFC .NET library.
    /// </summary>
    public enum PIDType
    {
        DEVICE_INFO = 0x0060,
        DEVICE_LABEL = 0x0082,
        SOFTWARE_VERSION_LABEL = 0x00c0,
        DMX_PERSONALITY = 0x00e0,
        DMX_START_ADDRESS = 0x00f0,
        /// <summary>
        /// FACTORY_DEFAULTS has no PIDMap entry. GenericPID.FromBytes therefore throws for it as an
        /// unknown PID, and the one-argument constructor gives it no data elements, for a
        /// TotalLength of 3.
        /// </summary>
        FACTORY_DEFAULTS = 0x0090,
        CURVE = 0x0343,
        OUTPUT_RESPONSE_TIME = 0x0345,
        MODULATION_FREQUENCY = 0x0347,
        DEVICE_HOURS = 0x0400,
        DISPLAY_INVERT = 0x0500,
        PAN_INVERT = 0x0600,
        TILT_INVERT = 0x0601,
        IPV4_STATIC_ADDRESS = 0x0706,
        NETWORK_PROTOCOL = 0x8131,
        ARTNET_UNIVERSE = 0x8132,
        SACN_UNIVERSE = 0x8133,
        NETWORK_SIGNAL_ROUTING = 0x8136,
        WIRELESS_STATE = 0x8211,
        WIRELESS_OPERATING_MODE = 0x8212,
        WIRELESS_LINKING_KEY = 0x8216,
        WIRELESS_LINKING_KEY_MODE = 0x8217,
        WIRELESS_LINKING_KEY_UNIT_CRMX = 0x8218,
        WIRELESS_LINKING_KEY_UNIT_CRMX2 = 0x8219,
        WIRELESS_UNI_META_CCODE = 0x821a,
        WIRELESS_UNI_META_NAME = 0x821b,
        WIRELESS_SIGNAL_ROUTING = 0x821f,
        DISPLAY_OFF_TIMER = 0x82a2,
        DISPLAY_AUTOLOCK = 0x82a3,
        REDSHIFT = 0x8224,
        COLOR_OPTIMIZATION_MODE = 0x8231,
        COLOR_COLOR_SPACE = 0x8232,
        COLOR_WHITEPOINT = 0x8233,
        COLOR_CCT_BRIGHTNESS = 0x8234,
        PAN_ANGLE = 0x8253,
        PAN_TILT_FEEDBACK = 0x8254,
        PAN_TILT_BLACKOUT = 0x8255,
        SILENT_MOVEMENT = 0x8256,
        PAN_TILT_RESET_MODE = 0x8257,
        GOBOW_POSITION = 0x8261,
        GOBOW_MOVEMENT = 0x8262,
        GOBOW_COLORCORRECTION = 0x8263,
        COLORW_POSITION = 0x8264,
        COLORW_MOVEMENT = 0x8265,
        WHEEL_BLACKOUT = 0x8266,
        FRAMING_CONTROL = 0x8267,
        SUNPROTECTION = 0x8271,
        FAN_MODE = 0x8241,
        SIGNAL_FAIL = 0x8281,
        PIXEL_MIRROR = 0x8291,
        CLEAR_ERROR_LOG = 0x8363,
        /// <summary>
        /// This maps to a PIDDataElementStringList16, so its data length must be a multiple of 16;
        /// for example, 48 data bytes read as three version strings.
        /// </summary>
        FIRMWARE_VERSIONS = 0x8411,
        WIRELESS_MODULE = 0x8421,
        RUNTIME_COUNTERS = 0x8441,
        SERIAL_NUMBER = 0x8451,
        /// <summary>
        /// RDM_UID and the FTC_ members below also lack a PIDMap entry and behave in GenericPID as
        /// FACTORY_DEFAULTS does.
        /// </summary>
        RDM_UID = 0x8471,
        FTC_INITIATE = 0x1200,
        FTC_TRANSFER_UPLOAD = 0x1201,
        FTC_COMMIT = 0x1202,
        FTC_CANCEL = 0x1203,
        FTC_FILELIST = 0x1204,
        FTC_TRANSFER_DOWNLOAD = 0x1205

    }
}
