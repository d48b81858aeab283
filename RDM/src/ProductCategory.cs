/*
 * 16-bit product categories with the group in the high byte and the subtype in the low byte. In
 * most groups a low byte of 0x00 is the generic entry and 0xFF is the catch-all. For example,
 * 0x0502 is group 0x05 (dimmers) with subtype 0x02 (AC fluorescent). To get the group base, mask
 * with 0xFF00: 0x0502 & 0xFF00 gives 0x0500, which is DIMMER.
 */
using Core;

namespace RDM;

public enum ProductCategory: ushort
{
    /// <summary>
    /// NOT_DECLARED, 0x0000, belongs to no group.
    /// </summary>
    NOT_DECLARED = 0x0000,

    //fixture category
    FIXTURE_FIXED = 0x0101,
    FIXTURE_MOVING_YOKE = 0x0102,
    FIXTURE_MOVING_MIRROR = 0x0103,
    FIXTURE_OTHER = 0x01FF,

    //fixture accessory
    FIXTURE_ACCESSORY = 0x0200,
    FIXTURE_ACCESSORY_COLOR = 0x0201,
    FIXTURE_ACCESSORY_YOKE = 0x0202,
    FIXTURE_ACCESSORY_MIRROR = 0x0203,
    FIXTURE_ACCESSORY_EFFECT = 0x0204,
    FIXTURE_ACCESSORY_BEAM = 0x0205,
    FIXTURE_ACCESSORY_OTHER = 0x02FF,

    //Proj
    PROJECTOR = 0x0300,
    PROJECTOR_FIXED = 0x0301,
    PROJECTOR_MOVING_YOKE = 0x0302,
    PROJECTOR_MOVING_MIRROR = 0x0303,
    PROJECTOR_OTHER = 0x03FF,

    //Atmospheric
    ATMOSPHERIC = 0x0400,
    ATMOSPHERIC_EFFECT = 0x0401,
    ATMOSPHERIC_PYRO = 0x0402,
    ATMOSPHERIC_OTHER = 0x04FF,

    //Dimmer category
    DIMMER = 0x0500,
    DIMMER_AC_INCANDESCENT = 0x0501,
    DIMMER_AC_FLUORESCENT = 0x0502,
    DIMMER_AC_COLDCATHODE = 0x0503,
    DIMMER_AC_NONDIM = 0x0504,
    DIMMER_AC_ELV = 0x0505,
    /// <summary>
    /// DIMMER_AC_OTHER is the numbered subtype 0x06, while DIMMER_OTHER at 0x05FF is the group-wide
    /// catch-all.
    /// </summary>
    DIMMER_AC_OTHER = 0x0506,
    DIMMER_DC_LEVEL = 0x0507,
    DIMMER_DC_PWM = 0x0508,
    DIMMER_CS_LED = 0x0509,
    DIMMER_OTHER = 0x05FF,

    //Power category
    POWER = 0x0600,
    POWER_CONTROL = 0x0601,
    POWER_SOURCE = 0x0602,
    POWER_OTHER = 0x06FF,

    //Scenic
    SCENIC = 0x0700,
    SCENIC_DRIVE = 0x0701,
    SCENIC_OTHER = 0x07FF,

    //Data
    DATA = 0x0800,
    DATA_DISTRIBUTION = 0x0801,
    DATA_CONVERSION = 0x0802,
    DATA_OTHER = 0x08FF,

    //av
    AV = 0x0900,
    AV_AUDIO = 0x0901,
    AV_VIDEO = 0x0902,
    AV_OTHER = 0x09FF,

    //Monitor
    MONITOR = 0x0A00,
    MONITOR_ACLINEPOWER = 0x0A01,
    MONITOR_DCPOWER = 0x0A02,
    MONITOR_ENVIRONMENTAL = 0x0A03,
    MONITOR_OTHER = 0x0AFF,

    //Control Category
    CONTROL = 0x7000,
    CONTROL_CONTROLLER = 0x7001,
    CONTROL_BACKUPDEVICE = 0x7002,
    CONTROL_OTHER = 0x70FF,

    //Test
    TEST = 0x7100,
    TEST_EQUIPMENT = 0x7101,
    TEST_EQUIPMENT_OTHER = 0x71FF,

    /// <summary>
    /// OTHER, 0x7FFF, stands outside the listed groups with high byte 0x7F.
    /// </summary>
    OTHER = 0x7FFF
}
