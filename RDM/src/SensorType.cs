/*
 * Byte sensor kinds numbered 0x00 to 0x0F without gaps. Any byte from 0x10 upward casts to an
 * unnamed value.
 */
namespace RDM;

public enum SensorType : byte
{
    TEMPERATURE = 0x00,
    VOLTAGE = 0x01,
    CURRENT = 0x02,
    FREQUENCY = 0x03,
    RESISTANCE = 0x04,
    POWER = 0x05,
    MASS = 0x06,
    LENGTH = 0x07,
    AREA = 0x08,
    VOLUME = 0x09,
    DENSITY = 0x0A,
    VELOCITY = 0x0B,
    ACCELERATION = 0x0C,
    FORCE = 0x0D,
    ENERGY = 0x0E,
    PRESSURE = 0x0F
}
