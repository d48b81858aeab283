// Stands in for the PCSC package (pcsc-sharp): the NFC tag lying on the stand-in reader, an ISO15693
// ST25DV-like tag with 2048 blocks of 4 bytes. Its memory starts empty, or is loaded from the file named
// by PCSC_STUB_TAG_FILE and saved back to it after each write.
namespace PCSC
{
    internal static class StandInTag
    {
        /// <summary>The tag was placed on the reader once and stays there.</summary>
        public const int EventCount = 1;

        /// <summary>UID as sent on air, least significant byte first (E0: ISO15693, 02: STMicroelectronics).</summary>
        public static readonly byte[] Uid = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x26, 0x02, 0xE0 };

        private const int BlockCount = 2048;
        private const byte IcMfgCode = 0x02, IcReference = 0x26, Dsfid = 0x00;
        private static readonly object TagLock = new();
        private static readonly byte[] Memory = new byte[BlockCount * 4];
        private static readonly string FilePath = Environment.GetEnvironmentVariable("PCSC_STUB_TAG_FILE");

        // System configuration by pointer: GPO, IT_TIME, EH_MODE, RF_MNGT, RFA1SS, ENDA1, RFA2SS, ENDA2,
        // RFA3SS, ENDA3, RFA4SS, I2CSS, LOCK_CCFILE, MB_MODE, MB_WDG, LOCK_CFG.
        private static readonly byte[] Config = { 0x88, 0x03, 0x01, 0x00, 0x03, 0xFF, 0x03, 0xFF, 0x03, 0xFF, 0x03, 0x00, 0x00, 0x00, 0x07, 0x00 };
        private static readonly byte[][] Passwords = { new byte[8], new byte[8], new byte[8], new byte[8] };
        private static int openSession = -1;
        private static byte afi;
        private static bool afiLocked;
        private static byte[] mailbox = [];

        static StandInTag()
        {
            if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
            {
                var saved = File.ReadAllBytes(FilePath);
                Array.Copy(saved, Memory, Math.Min(saved.Length, Memory.Length));
            }
        }

        /// <summary>Answers one ISO15693 request (command code and parameters) with the tag's reply:
        /// response flags 0x00 and data, or flags 0x01 and an error code.</summary>
        public static byte[] Request(byte command, byte[] data)
        {
            lock (TagLock)
            {
                // ST custom commands carry the IC manufacturer code first.
                if (command >= 0xA0)
                {
                    if (data.Length == 0 || data[0] != IcMfgCode) return Error(0x02);
                    data = data[1..];
                }

                switch (command)
                {
                    case 0x33 when data.Length == 4: // Extended Read Multiple Blocks
                    {
                        int first = data[0] | data[1] << 8, count = (data[2] | data[3] << 8) + 1;
                        if (first + count > BlockCount) return Error(0x10);
                        return [0x00, .. Memory.AsSpan(first * 4, count * 4)];
                    }
                    case 0x34 when data.Length >= 4: // Extended Write Multiple Blocks (up to 4)
                    {
                        int first = data[0] | data[1] << 8, count = (data[2] | data[3] << 8) + 1;
                        if (count > 4 || data.Length != 4 + count * 4) return Error(0x0F);
                        if (first + count > BlockCount) return Error(0x10);
                        data.AsSpan(4).CopyTo(Memory.AsSpan(first * 4));
                        if (!string.IsNullOrEmpty(FilePath)) File.WriteAllBytes(FilePath, Memory);
                        return [0x00];
                    }
                    case 0x2B when data.Length == 0: // Get System Info: DSFID, AFI and IC reference present
                        return [0x00, 0x0B, .. Uid, Dsfid, afi, IcReference];
                    case 0x27 when data.Length == 1: // Write AFI
                        if (afiLocked) return Error(0x12);
                        afi = data[0];
                        return [0x00];
                    case 0x28 when data.Length == 0: // Lock AFI
                        if (afiLocked) return Error(0x11);
                        afiLocked = true;
                        return [0x00];
                    case 0xA0 when data.Length == 1: // Read Configuration
                        return data[0] < Config.Length ? [0x00, Config[data[0]]] : Error(0x10);
                    case 0xA1 when data.Length == 2: // Write Configuration: needs the session of password 0
                        if (data[0] >= Config.Length) return Error(0x10);
                        if (openSession != 0 || (Config[0x0F] & 0x01) != 0) return Error(0x0F);
                        Config[data[0]] = data[1];
                        return [0x00];
                    case 0xAA or 0xCA when data.Length >= 2 && data[0] + 1 == data.Length - 1: // (Fast) Write Message
                        mailbox = data[1..];
                        return [0x00];
                    case 0xB3 when data.Length == 9 && data[0] < 4: // Present Password
                        bool match = data.AsSpan(1).SequenceEqual(Passwords[data[0]]);
                        openSession = match ? data[0] : -1;
                        return match ? [0x00] : Error(0x0F);
                    case 0xB1 when data.Length == 9 && data[0] < 4: // Write Password: needs that password's session
                        if (openSession != data[0]) return Error(0x0F);
                        Passwords[data[0]] = data[1..];
                        return [0x00];
                    default:
                        return Error(0x01);
                }
            }
        }

        private static byte[] Error(byte code) => [0x01, code];
    }
}
