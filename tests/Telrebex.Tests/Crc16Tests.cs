using System.Text;
using CalraNo.telrebex.RDM.Ftc;
using Xunit;

namespace Telrebex.Tests;

public sealed class Crc16Tests
{
    // The file-transfer CRC of this device family is CRC-16/CCITT-FALSE.
    [Fact]
    public void Calculate_GivesTheCcittFalseCheckValue()
        => Assert.Equal(0x29B1, CRC16.Calculate(Encoding.ASCII.GetBytes("123456789")));
}
