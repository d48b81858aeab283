namespace RDM.PID.CompileTime.VelvoVan
{
    /// <summary>
    /// This message command allows a controller to change the operational mode of a device with built-in wireless module.
    /// </summary>
    public enum EWirelessOperationMode : byte
    {
        /// <summary>
        /// RECEIVE = 0 is the default; the others set the transmit format.
        /// </summary>
        RECEIVE = 0x00,
        TRANSMIT_CRMX = 0x01,
        TRANSMIT_G4S = 0x02,
        TRANSMIT_G3 = 0x03,
    }
}
