using CalraNo.zalleria;
using Xunit;

namespace Zalleria.Tests;

/// <summary>
/// The NFC jobs as the program joins them: a <see cref="NFCServiceWindows"/> on the PC/SC reader
/// (here the stand-in reader and its tag), a session, then BelritoNFC on the connected tag.
/// </summary>
public class BelritoNfcTests
{
    // RDM UID, then one DEVICE_LABEL (0x0082) entry "Lamp": 13 bytes.
    private static readonly byte[] Config = { 0x41, 0x48, 0x12, 0x34, 0x56, 0x78, 0x00, 0x82, 0x04, (byte)'L', (byte)'a', (byte)'m', (byte)'p' };

    // Timestamp 42, error code 1001, data 01 02.
    private static readonly byte[] Log = { 0x00, 0x00, 0x00, 0x2A, 0x03, 0xE9, 0x01, 0x02 };

    [Theory]
    [InlineData(0xA47C, true)]  // CRC-16/CCITT-FALSE of Config
    [InlineData(0x8C70, false)] // CRC-16/XMODEM of Config: another variant, reported invalid
    public async Task WritesFixtureReadsItBackAndQueuesFactoryDefault(int configCrc, bool crcValid)
    {
        var nfc = new NFCServiceWindows();
        var connected = new TaskCompletionSource<INFCService>(TaskCreationOptions.RunContinuationsAsynchronously);
        nfc.OnConnection += (_, tag) => connected.TrySetResult(tag);
        nfc.StartSession();
        try
        {
            var tag = await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
            byte[] header =
            {
                0xE1, 0x40, 0x40, 0x05, 0x41, 0x48, 0x01, 0x00,
                0x00, 0x20, 0x00, 0x0D, (byte)(configCrc >> 8), (byte)configCrc, 0x01, 0x00, // config at 32, 13 bytes
                0x00, 0x30, 0x00, 0x28, 0x00, 0x00, 0x00, 0x00,                               // change at 48, 40 bytes
                0x00, 0x58, 0x00, 0x08, 0xC9, 0x2B, 0x00, 0x60,                               // log at 88, 8 bytes, CRC
            };
            await tag.Write(0, [.. header, .. Config, 0, 0, 0, .. new byte[40], .. Log]);

            var fixture = await BelritoNFC.ReadFixture(tag);
            Assert.Equal(Config[..6], fixture.RDM_UID);
            var label = Assert.Single(fixture.PIDs);
            Assert.Equal(PIDType.DEVICE_LABEL, label.PID);
            Assert.Equal("Lamp", label.DataElements[0].ValueToString());
            Assert.Equal(crcValid, fixture.ConfigCRCValid);
            Assert.True(fixture.LogCRCValid);
            Assert.Equal(BelritoErrorCode.PremoteActive, Assert.Single(fixture.LogMessages).ErrorCode);

            await BelritoNFC.WriteFactoryDefault(tag);
            Assert.Equal(new byte[] { 0x00, 0x90, 0x00, 0x00 }, await tag.Read(48, 4));
        }
        finally
        {
            nfc.CloseSession();
        }
    }

    [Fact]
    public void PidsOfOneTypeKeepTheirOwnValues()
    {
        var first = new GenericPID(PIDType.DEVICE_LABEL);
        var second = new GenericPID(PIDType.DEVICE_LABEL);

        first.FillDataElementsFromBytes("Lamp"u8);

        Assert.Equal("Lamp", first.DataElements[0].ValueToString());
        Assert.NotEqual("Lamp", second.DataElements[0].ValueToString());
    }
}
