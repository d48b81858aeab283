// Stands in for the PCSC package (pcsc-sharp): the contactless reader device behind ICardReader.
// Card APDUs go to the tag lying on it (StandInTag); escape commands set and report the reader's own settings.
namespace PCSC
{
    using PCSC.Exceptions;

    internal sealed class StandInReader : ICardReader
    {
        public const string Name = "Stand-in Contactless Reader PICC 0";

        // Windows SCARD_CTL_CODE(3500) and the pcsc-lite value of the same CCID escape code.
        private const long EscapeWindows = 0x003136B0, EscapeLinux = 0x42000DAC;

        private static readonly object DeviceLock = new();
        private static byte rfPower = 0x05;

        private readonly SCardShareMode mode;
        private bool connected = true;

        public StandInReader(SCardShareMode mode) => this.mode = mode;

        /// <summary>Passes a command APDU to the tag and writes its reply plus SW1 SW2 into the buffer.</summary>
        public int Transmit(byte[] sendBuffer, byte[] receiveBuffer)
        {
            if (!connected || mode == SCardShareMode.Direct) throw new PCSCException(SCardError.InvalidHandle);
            byte[] reply;
            if (sendBuffer.Length < 4 || sendBuffer[0] != 0xFF) reply = new byte[] { 0x6E, 0x00 };
            else if (sendBuffer[1] == 0xFB && sendBuffer.Length >= 6)
            {
                // FF FB 00 <request flags> <Lc> <command code> <data>: an ISO15693 request sent transparently.
                // The tag's reply comes back with 90 00; a reply with the error flag set as 63 00 (operation failed).
                var answer = sendBuffer[4] == sendBuffer.Length - 5 ? StandInTag.Request(sendBuffer[5], sendBuffer[6..]) : null;
                reply = answer == null ? new byte[] { 0x67, 0x00 }
                    : (answer[0] & 0x01) != 0 ? new byte[] { 0x63, 0x00 } : [.. answer, 0x90, 0x00];
            }
            else if (sendBuffer[1] == 0xCA && sendBuffer[2] == 0x00) reply = [.. StandInTag.Uid, 0x90, 0x00];
            else reply = new byte[] { 0x6D, 0x00 };
            reply.CopyTo(receiveBuffer, 0);
            return reply.Length;
        }

        /// <summary>Reader escape commands E0 00 00 &lt;cmd&gt; &lt;len&gt; &lt;data&gt;; replies E1 00 00 00 &lt;len&gt; &lt;data&gt;.</summary>
        public int Control(IntPtr controlCode, byte[] sendBuffer, byte[] receiveBuffer)
        {
            if (!connected) throw new PCSCException(SCardError.InvalidHandle);
            if (((long)controlCode != EscapeWindows && (long)controlCode != EscapeLinux)
                || sendBuffer.Length < 5 || sendBuffer[0] != 0xE0 || sendBuffer[4] != sendBuffer.Length - 5)
            {
                throw new PCSCException(SCardError.InvalidParameter);
            }

            byte value;
            lock (DeviceLock)
            {
                switch (sendBuffer[3], sendBuffer[4])
                {
                    case (0x25, 1): // RF field on/off
                    case (0x21, 1): // buzzer and LED behaviour
                        value = sendBuffer[5];
                        break;
                    case (0x50, 0):
                        value = rfPower;
                        break;
                    case (0x50, 1) when sendBuffer[5] <= 0x05:
                        value = rfPower = sendBuffer[5];
                        break;
                    default:
                        throw new PCSCException(SCardError.InvalidParameter);
                }
            }

            byte[] reply = { 0xE1, 0x00, 0x00, 0x00, 0x01, value };
            reply.CopyTo(receiveBuffer, 0);
            return reply.Length;
        }

        public void Disconnect(SCardReaderDisposition disposition) => connected = false;

        public void Dispose() => connected = false;
    }
}
