/*
 * Reads and writes tag memory through INFCService. ReadHeader pulls 32 bytes from address 0,
 * checks fixed marker bytes and decodes the area table. ReadFixture uses that table to fetch the
 * config, change and log areas, either from the tag or from a full memory image, and hands them to
 * Fixture. Config and log reads are rounded up to a multiple of four and trimmed afterwards. Other
 * helpers send custom commands for configuration registers, system information, the AFI byte,
 * mailbox writes and passwords. Writing changes concatenates PID bytes, pads them and re-reads the
 * header to find the change area.
 */
using System.Buffers.Binary;

namespace CalraNo.zalleria;

/// <summary>
/// Holds one byte per system configuration register. ReadSystemConfiguration fills it from register
/// addresses 0x00 to 0x0A, 0x0E and 0x0F.
/// </summary>
public class ST25DVSystemConfiguration
{
    public byte GPO { get; set; }
    public byte IT_TIME { get; set; }
    public byte EH_MODE { get; set; }
    public byte RF_MNGT { get; set; }
    public byte RFA1SS { get; set; }
    public byte ENDA1 { get; set; }
    public byte RFA2SS { get; set; }
    public byte ENDA2 { get; set; }
    public byte RFA3SS { get; set; }
    public byte ENDA3 { get; set; }
    public byte RFA4SS { get; set; }
    public byte LOCK_CFG { get; set; }
    public byte MB_WDG { get; set; }
}

/// <summary>
/// Holds the fields that ReadSystemInfo decodes from the 13-byte system information reply.
/// </summary>
public class ST25DVSystemInfo
{
    public ulong UID { get; set; }
    public byte  DSFID { get; set; }
    public byte  AFI { get; set; }
}

public static class BelritoNFC
{
    /// <summary>
    /// Rounds up to the next multiple of four and leaves exact multiples unchanged. For example, 5
    /// gives 5 + (4 - 1) = 8, 8 gives 8, and 0 gives 0.
    /// </summary>
    public static int NextMultipleOfFour(int number)
    {
        if (number % 4 == 0)
        {
            return number;
        }
        return number + (4 - (number % 4));
    }

    /// <summary>
    /// Decodes big-endian fields at fixed offsets of the 32-byte header: the config area at 8 to
    /// 14, the change area at 16 to 19 and the log area at 24 to 31. Bytes 7, 15 and 20 to 23 are
    /// not read. The array must already be checked for length, since a shorter one makes Slice
    /// throw.
    /// </summary>
    private static void FillBelritoHeader(BelritoHeader header, byte[] headerBytes)
    {
        var span = new ReadOnlySpan<byte>(headerBytes);

        header.AreaConfigStart = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(8, 2));
        header.AreaConfigLength = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(10, 2));
        header.AreaConfigCRC = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(12, 2));
        header.AreaConfigVersionCounter = span[14];

        header.AreaChangeStart = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(16, 2));
        header.AreaChangeLength = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(18, 2));

        header.AreaLogStart = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(24, 2));
        header.AreaLogLength = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(26, 2));
        header.AreaLogCRC = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(28, 2));
        header.AreaLogNextWritePositionStartAddress = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(30, 2));
    }

    /// <summary>
    /// Always reads exactly 32 bytes from address 0, then leaves all validation to the byte-array
    /// overload.
    /// </summary>
    public static async Task<BelritoHeader> ReadHeader(INFCService nfcTag)
    {
        return ReadHeader(await nfcTag.Read(0, 32));
    }

    /// <summary>
    /// Checks run in this order: non-null, exactly 32 bytes, four capability container bytes, two
    /// magic bytes at offsets 4 and 5, then version 1 at offset 6. Each failure throws
    /// ArgumentException, and only a header that passes every check is decoded.
    /// </summary>
    public static BelritoHeader ReadHeader(byte[] headerBytes)
    {
        var res = new BelritoHeader();

        try {
            res.RawData = headerBytes;
        } catch (Exception e) {
            throw new ArgumentException("Error during read", e);
        }

        if (headerBytes == null)
        {
            throw new ArgumentException("Header bytes are null");
        }
        if (headerBytes.Length != 32)
        {
            throw new ArgumentException($"Header bytes too short {headerBytes.Length} instead of 32");
        }
        if (headerBytes[0] != 0xE1 || headerBytes[1] != 0x40 || headerBytes[2] != 0x40 || headerBytes[3] != 0x05)
        {
            throw new ArgumentException($"Unexpected Capability Container. Should be 0xE1 0x40 0x40 0x05 but is {headerBytes[0]:X2} {headerBytes[1]:X2} {headerBytes[2]:X2} {headerBytes[3]:X2}");
        }
        if (headerBytes[4] != 0x41 || headerBytes[5] != 0x48)
        {
            throw new ArgumentException($"Unexpected Magic Number. Should be 0x41 0x48 but is {headerBytes[4]} {headerBytes[5]}");
        }
        if (headerBytes[6] != 0x01)
        {
            throw new ArgumentException($"Unexpected Version Number. Should be 0x01 but is {headerBytes[6]}");
        }
        // Payload
        FillBelritoHeader(res, headerBytes);
        return res;
    }

    /// <summary>
    /// Builds a Fixture from a full memory image instead of the tag. Every area is bounds-checked
    /// before it is copied. A zero-length change or log area becomes an empty array here, while the
    /// tag overload passes null.
    /// </summary>
    public static Fixture ReadFixture(BelritoHeader belritoHeader, byte[] nfcBinary) {
        EnsureAreaInRange(nfcBinary, belritoHeader.AreaConfigStart, belritoHeader.AreaConfigLength, "BELRITO/CONFIG");
        EnsureAreaInRange(nfcBinary, belritoHeader.AreaChangeStart, belritoHeader.AreaChangeLength, "BELRITO/CHANGE");
        EnsureAreaInRange(nfcBinary, belritoHeader.AreaLogStart, belritoHeader.AreaLogLength, "BELRITO/LOG");
        var belritoConfigBytes = new byte[(int)belritoHeader.AreaConfigLength];
        Array.Copy(nfcBinary, (int)belritoHeader.AreaConfigStart, belritoConfigBytes, 0, (int)belritoHeader.AreaConfigLength);
        var belritoChangesBytes = new byte[(int)belritoHeader.AreaChangeLength];
        Array.Copy(nfcBinary, (int)belritoHeader.AreaChangeStart, belritoChangesBytes, 0, (int)belritoHeader.AreaChangeLength);
        var belritoLogBytes = new byte[(int)belritoHeader.AreaLogLength];
        Array.Copy(nfcBinary, (int)belritoHeader.AreaLogStart, belritoLogBytes, 0, (int)belritoHeader.AreaLogLength);
        return new Fixture(
                belritoHeader,
                belritoConfigBytes,
                belritoChangesBytes,
                belritoLogBytes,
                belritoHeader.AreaConfigCRC,
                belritoHeader.AreaLogCRC
            );
    }
    /// <summary>
    /// Start and length are added as int, so two large ushort values cannot wrap. For example,
    /// start 500 with length 40 needs an image of at least 540 bytes.
    /// </summary>
    private static void EnsureAreaInRange(byte[] nfcBinary, ushort start, ushort length, string areaName)
    {
        if (nfcBinary == null)
        {
            throw new ArgumentException("NFC binary is null");
        }
        if ((int)start + (int)length > nfcBinary.Length)
        {
            throw new ArgumentException($"{areaName} area {start}+{length} exceeds NFC binary length {nfcBinary.Length}");
        }
    }

    /// <summary>
    /// Fetches each area separately at the addresses given in the header. Every read is checked for
    /// null and for its exact expected length before trimming, so a short reply throws instead of
    /// producing a truncated area.
    /// </summary>
    public static async Task<Fixture> ReadFixture(BelritoHeader belritoHeader, INFCService nfcTag)
    {
        // BELRITO/CONFIG

        // Read requested bytes plus possible padding to make length multiple of 4
        var configBytesToRead = (ushort)NextMultipleOfFour(belritoHeader.AreaConfigLength);
        // A config length of 13 reads 16 bytes, and the Take below drops the three extra bytes.
        // The config area is read even when its length is zero; that case then fails in Fixture,
        // which needs at least six bytes.
        var belritoConfigBytes = await nfcTag.Read(belritoHeader.AreaConfigStart, configBytesToRead);
        if (belritoConfigBytes == null)
        {
            throw new ArgumentException("BELRITO/CONFIG bytes are null");
        }
        if (belritoConfigBytes.Length != configBytesToRead)
        {
            throw new ArgumentException($"BELRITO/CONFIG bytes too short {belritoConfigBytes.Length} instead of {configBytesToRead}");
        }

        // Get rid of padding
        belritoConfigBytes = belritoConfigBytes.Take(belritoHeader.AreaConfigLength).ToArray();

        // BELRITO/CHANGE
        // Read 4*10=40 bytes if length>0 else 0
        ushort changeBytesToRead = 40;

        // Stays null when the header reports no change area, and Fixture then receives null.
        // Otherwise a fixed 40 bytes are read regardless of the header length and then cut to that
        // length with Take.
        byte[]? belritoChangesBytes = null;
        if (belritoHeader.AreaChangeLength > 0)
        {
            belritoChangesBytes = await nfcTag.Read(belritoHeader.AreaChangeStart, changeBytesToRead);
            if (belritoChangesBytes == null)
            {
                throw new ArgumentException("BELRITO/CHANGE bytes are null");
            }
            if (belritoChangesBytes.Length != changeBytesToRead)
            {
                throw new ArgumentException($"BELRITO/CHANGE bytes too short {belritoChangesBytes.Length} instead of {changeBytesToRead}");
            }
            belritoChangesBytes = belritoChangesBytes.Take(belritoHeader.AreaChangeLength).ToArray();
        }

        // BELRITO/LOG

        // Read requested bytes plus possible padding to make length multiple of 4
        // If log length is zero, skip reading
        byte[]? belritoLogBytes = null;
        // A zero log length leaves null, which Fixture treats as having no log messages and a
        // valid log CRC. A length of 20 reads exactly 20 bytes, because 20 is already a multiple
        // of four.
        if(belritoHeader.AreaLogLength > 0)
        {
            var logBytesToRead = (ushort)NextMultipleOfFour(belritoHeader.AreaLogLength);
            belritoLogBytes = await nfcTag.Read(belritoHeader.AreaLogStart, logBytesToRead);
            if (belritoLogBytes == null)
            {
                throw new ArgumentException("BELRITO/LOG bytes are null");
            }
            if (belritoLogBytes.Length != logBytesToRead)
            {
                throw new ArgumentException($"BELRITO/LOG bytes too short {belritoLogBytes.Length} instead of {logBytesToRead}");
            }
            // Get rid of padding
            belritoLogBytes = belritoLogBytes.Take(belritoHeader.AreaLogLength).ToArray();
        }

        return new Fixture(
                belritoHeader,
                belritoConfigBytes,
                belritoChangesBytes,
                belritoLogBytes,
                belritoHeader.AreaConfigCRC,
                belritoHeader.AreaLogCRC
            );
    }
    /// <summary>
    /// Reads in two steps: the header supplies the area addresses, then the areas are fetched. The
    /// header is read from the tag again on every call.
    /// </summary>
    public static async Task<Fixture> ReadFixture(INFCService nfcTag)
    {
        // Read Header to Get Locations
        var belritoHeader = await ReadHeader(nfcTag);
        return await ReadFixture(belritoHeader, nfcTag);
    }

    public static async Task<ST25DVSystemConfiguration> ReadSystemConfiguration(INFCService nfcTag)
    {
        // Reads one register with custom command 0xA0 and parameters 0x02 and the address. Only a
        // reply of exactly two bytes that starts with 0x00 is accepted, and its second byte is the
        // value. Any other reply throws InvalidDataException.
        async Task<byte> RS(byte addr) {
            var readResponse = await nfcTag.CustomCommand(0xA0, new byte[] { 0x02, addr }, minimumResponseLength: 2);
            if(readResponse.Length == 2 && readResponse[0]== 0x00)
            {
                return readResponse[1];
            }
            throw new InvalidDataException($"Error reading System Configuration Byte at address {addr}");
        }

        // Registers are read one at a time, each awaited before the next. The first failing
        // register stops the sequence, and no partially filled object is returned.
        var res = new ST25DVSystemConfiguration();
        res.GPO = await RS(0x00);
        res.IT_TIME = await RS(0x01);
        res.EH_MODE = await RS(0x02);
        res.RF_MNGT = await RS(0x03);
        res.RFA1SS = await RS(0x04);
        res.ENDA1 = await RS(0x05);
        res.RFA2SS = await RS(0x06);
        res.ENDA2 = await RS(0x07);
        res.RFA3SS = await RS(0x08);
        res.ENDA3 = await RS(0x09);
        res.RFA4SS = await RS(0x0A);
        res.LOCK_CFG = await RS(0x0F);
        res.MB_WDG = await RS(0x0E);
        return res;
    }

    /// <summary>
    /// Sends custom command 0x2B with no parameters and requires a 13-byte reply. The 8-byte UID is
    /// read big-endian from offset 2, DSFID from 10 and AFI from 11; bytes 0, 1 and 12 are ignored.
    /// </summary>
    public static async Task<ST25DVSystemInfo> ReadSystemInfo(INFCService nfcTag)
    {
        var readResponse = await nfcTag.CustomCommand(0x2B, [], minimumResponseLength: 2);
        var res = new ST25DVSystemInfo();
        if (readResponse.Length != 13)
        {
            throw new InvalidDataException($"Unexpected System Information response length: {readResponse.Length}");
        }
        res.UID = BinaryPrimitives.ReadUInt64BigEndian(readResponse.AsSpan(2, 8));
        res.DSFID = readResponse[10];
        res.AFI = readResponse[11];
        return res;
    }

    /// <summary>
    /// The reply is awaited but discarded, so success is judged only by whether CustomCommand
    /// throws. LockAFI below follows the same rule with command 0x28 and no data.
    /// </summary>
    public static async Task WriteAFI(INFCService nfcTag, byte AFI)
    { 
        await nfcTag.CustomCommand(0x27, [AFI], minimumResponseLength: 2);
    }

    public static async Task LockAFI(INFCService nfcTag)
    {
        await nfcTag.CustomCommand(0x28, [], minimumResponseLength: 2);
    }

    /// <summary>
    /// Writes a single FACTORY_DEFAULTS PID with empty data into the change area, using the PID
    /// overload of WriteBelritoChanges.
    /// </summary>
    public static async Task WriteFactoryDefault(INFCService nfcTag)
    {
        await WriteBelritoChanges([new GenericPID(PIDType.FACTORY_DEFAULTS, [])], nfcTag);
    }

    /// <summary>
    /// Returns the raw reply of the same command that ReadSystemConfiguration sends per register.
    /// The status byte and length are not checked here, so the caller must interpret the reply.
    /// </summary>
    public static async Task<byte[]> ReadConfiguration(INFCService nfcTag, byte configurationAddress)
    {
        return await nfcTag.CustomCommand(0xA0, new byte[] { 0x02, configurationAddress }, minimumResponseLength: 2);
    }

    /// <summary>
    /// Sends command 0xA1 with 0x02, the address and the value, and returns the reply unchecked.
    /// </summary>
    public static async Task<byte[]> WriteConfiguration(INFCService nfcTag, byte configurationAddress, byte configurationValue)
    {
        return await nfcTag.CustomCommand(0xA1, new byte[] { 0x02, configurationAddress, configurationValue }, minimumResponseLength: 2);
    }



    /// <summary>
    /// Prefixes the payload with 0x02 and with the payload length minus one, so 1 to 256 bytes fit
    /// in one byte. A 256-byte payload is encoded as 255 and a 1-byte payload as 0. Both mailbox
    /// commands share this layout.
    /// </summary>
    private static byte[] BuildMailboxWriteCommandData(byte[] payload)
    {
        if (payload == null)
        {
            throw new ArgumentNullException(nameof(payload));
        }
        if (payload.Length < 1 || payload.Length > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), $"Mailbox payload must be between 1 and 256 bytes but is {payload.Length}");
        }

        var commandData = new byte[2 + payload.Length];
        commandData[0] = 0x02;
        commandData[1] = (byte)(payload.Length - 1);
        Array.Copy(payload, 0, commandData, 2, payload.Length);
        return commandData;
    }

    public static async Task<byte[]> MailboxWrite(INFCService nfcTag, byte[] payload)
    {
        return await nfcTag.CustomCommand(0xAA, BuildMailboxWriteCommandData(payload), minimumResponseLength: 2);
    }

    /// <summary>
    /// Builds the same data as MailboxWrite but sends it with command 0xCA instead of 0xAA.
    /// </summary>
    public static async Task<byte[]> MailboxWriteFast(INFCService nfcTag, byte[] payload)
    {
        return await nfcTag.CustomCommand(0xCA, BuildMailboxWriteCommandData(payload), minimumResponseLength: 2);
    }

    /// <summary>
    /// Sends 0x02, 0x00 and the password bytes with command 0xB3. Any exception returns false,
    /// including the one Concat throws on a null password. Any reply that does not throw counts as
    /// success.
    /// </summary>
    public static async Task<bool> PresentPassword(INFCService nfcTag, byte[] password)
    {
        try
        {
            byte[] payload = [0x02, 0x00];
            payload = payload.Concat(password).ToArray();
            await nfcTag.CustomCommand(0xB3, payload, minimumResponseLength: 2);
        }
        catch(Exception)
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Uses the same payload layout as PresentPassword but with command 0xB1. As there, only a
    /// thrown exception yields false.
    /// </summary>
    public static async Task<bool> ChangePassword(INFCService nfcTag, byte[] password)
    {
        try
        {
            byte[] payload = [0x02, 0x00];
            payload = payload.Concat(password).ToArray();
            await nfcTag.CustomCommand(0xB1, payload, minimumResponseLength: 2);
        }
        catch(Exception)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Concatenates each PID's GetNFCWriteBytes output, in enumeration order, into one buffer. The
    /// bytes gathered so far are copied into a new array for every PID. A null or empty sequence
    /// throws before anything is written.
    /// </summary>
    public static async Task WriteBelritoChanges(IEnumerable<GenericPID> PIDs, INFCService nfcTag)
    {
        if (PIDs == null || !PIDs.Any())
        {
            throw new ArgumentException("No PIDs to write");
        }
        var filledContent = new byte[] {};
        foreach (var entry in PIDs)
        {
            var original = filledContent;
            var modification = entry.GetNFCWriteBytes();
            int offset = 0;
            var result = new byte[original.Length + modification.Length];
            new ReadOnlySpan<byte>(original).CopyTo(new Span<byte>(result).Slice(offset, original.Length));
            offset += original.Length;
            new ReadOnlySpan<byte>(modification).CopyTo(new Span<byte>(result).Slice(offset, modification.Length));
            offset += modification.Length;
            filledContent = result;
        }
        await WriteBelritoChanges(filledContent, nfcTag);
    }

    /// <summary>
    /// Pads the content with zero bytes to a multiple of four, so 10 bytes become 12. It then reads
    /// the header again to find the change area start and writes the whole buffer there. The tag
    /// must therefore carry a valid header before changes can be written.
    /// </summary>
    public static async Task WriteBelritoChanges(byte[] content, INFCService nfcTag)
    {
        // Extend content to next full multiple of 4 (necessary for write command)
        int contentSize = content.Length;
        int writeSize = NextMultipleOfFour(contentSize);
        if (writeSize > contentSize)
        {
            var padding = new byte[writeSize - contentSize];
            var original = content;
            var modification = padding;
            int offset = 0;
            var result = new byte[original.Length + modification.Length];
            new ReadOnlySpan<byte>(original).CopyTo(new Span<byte>(result).Slice(offset, original.Length));
            offset += original.Length;
            new ReadOnlySpan<byte>(modification).CopyTo(new Span<byte>(result).Slice(offset, modification.Length));
            offset += modification.Length;
            content = result;
        }
        var header = await ReadHeader(nfcTag);
        await nfcTag.Write(header.AreaChangeStart, content);
    }
}
