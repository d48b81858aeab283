using System;
using System.Threading.Tasks;

namespace CalraNo.zalleria
{
    /// <summary>
    /// This interface defines the methods and events for the NFC service.
    /// </summary>
    public interface INFCService
    {
        /// <summary>
        /// Event that is raised when a log message is received from the NFC service.
        /// </summary>
        public event EventHandler<string> OnLog;

        /// <summary>
        /// Event that is raised when the NFC session is started. This is raised by the NFC service.
        /// </summary>
        public event EventHandler? OnSessionStarted;

        /// <summary>
        /// Event that is raised when the NFC service is connected to a tag. This is raised by the NFC service.
        /// </summary>
        public event EventHandler<INFCService> OnConnection;

        /// <summary>
        /// Event that is raised when the NFC session is closed. This is raised by the NFC service.
        /// </summary>
        public event EventHandler? OnSessionClosed;

        /// <summary>
        /// Gets or sets the message displayed when scanning for NFC tags. This is used on mobile platforms.
        /// </summary>
        public string NFCScanMessage { get; set; }

        /// <summary>
        /// Gets a value indicating whether NFC is available on the device. This is defined by the NFC service.
        /// </summary>
        public bool IsNfcAvailable { get; }

        /// <summary>
        /// Starts an NFC session to communicate with the NFC tag.
        /// </summary>
        public void StartSession();

        /// <summary>
        /// Closes the current NFC session.
        /// </summary>
        public void CloseSession();

        /// <summary>
        /// Reads data from the NFC tag starting at the specified address.
        /// </summary>
        /// <param name="startAddress">The start address to read from.</param>
        /// <param name="length">The length of the data to read.</param>
        /// <returns>The data read from the NFC tag.</returns>
        public Task<byte[]> Read(UInt16 startAddress, UInt16 length);

        /// <summary>
        /// Writes data to the NFC tag starting at the specified address.
        /// </summary>
        /// <param name="startAddress">The start address to write to.</param>
        /// <param name="payload">The data to write.</param>
        public Task Write(UInt16 startAddress, byte[] payload);

        /// <summary>
        /// This method sends a custom command to the NFC tag.
        /// </summary>
        /// <param name="commandCode">The custom command code.</param>
        /// <param name="commandData">The command data.</param>
        /// <param name="flags">Flags for the NFC command.</param>
        /// <param name="minimumResponseLength">Fewest bytes the reply must hold, status word included; a shorter reply throws an IOException.</param>
        /// <returns>The response from the NFC tag.</returns>
        public Task<byte[]> CustomCommand(byte commandCode, byte[] commandData, byte flags = 0x02, int minimumResponseLength = 0);

        /// <summary>
        /// Sends a raw command to the NFC tag.
        /// </summary>
        /// <param name="commandData">The raw command data.</param>
        /// <returns>The response from the NFC tag.</returns>
        public Task<byte[]> RawCommand(byte[] commandData);

        /// <summary>
        /// Gets the RF power setting of the NFC reader.
        /// </summary>
        /// <returns>The RF power setting.</returns>
        public byte GetRfPowerSetting();

        /// <summary>
        /// Sets the RF power setting of the NFC reader.
        /// </summary>
        /// <param name="rfPower">The RF power setting to set.</param>
        public void SetRfPowerSetting(byte rfPower);

        /// <summary>
        /// Sends the last command to prevent NFC timeout.
        /// </summary>
        public void LastCommand();
    }
}
