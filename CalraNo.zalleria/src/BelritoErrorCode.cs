/*
 * Defines error codes stored as 16-bit unsigned values, from 0x0000 to 0x0005 and then in decimal
 * groups.
 */
namespace CalraNo.zalleria
{
    /// <summary>
    /// This enum defines the Belrito error codes.
    /// </summary>
    public enum BelritoErrorCode : ushort
    {
        Unknown = 0x0000,
        ArtNetCommunicationError = 0x0001,
        DMXRDMCommunicationError = 0x0002,
        NFCCommunicationError = 0x0003,
        LEDTemperatureReadError = 0x0004,
        LEDTemperatureThresholdReached = 0x0005,
        /// <summary>
        /// The values switch to decimal notation here, so 831 is 0x033F and 1001 is 0x03E9.
        /// </summary>
        ControllerUnknownProductId = 831,
        ControllerPowerCycle = 832,
        PremoteActive = 1001,
        ConferoSecondaryWrite = 1002,
        MasterRegionChange = 1003
    }
}
