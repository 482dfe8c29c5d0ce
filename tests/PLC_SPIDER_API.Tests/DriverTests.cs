using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace spiderprotocol.Tests
{
    public class DriverTests
    {
        [Fact]
        public void Crc16_GivesTheCrc16ArcCheckValue()
        {
            // This is the standard check string: CRC-16/ARC gives 0xBB3D, and the bytes come high
            // byte first.
            Assert.Equal(new byte[] { 0xBB, 0x3D }, new Crc16().ComputeChecksumBytes(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
