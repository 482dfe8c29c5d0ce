using System.Text;
using spiderprotocol;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace spiderprotocol.Tests
{
    public class DriverTests
    {
        [Fact]
        public void Crc16_GivesTheCrc16ArcCheckValue()
        {
            Assert.Equal(new byte[] { 0xBB, 0x3D }, new Crc16().ComputeChecksumBytes(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void NoDeviceListening_GivesMinusOneAndTheDriversError()
        {
            var plc = new PLC_SPIDER_API();
            plc.PlcInterface = 'l';
            plc.PlcIpAddress = "127.0.0.1";
            plc.PlcIpPort = 5029;
            plc.PCIpAddress = "127.0.0.1";
            plc.PCIpPort = 5030;
            plc.PlcTimeWaitAnswer = 1;
            plc.PlcNumberTryConnection = 1;
            plc.Password = Encoding.ASCII.GetBytes("1234");

            Assert.Equal(-1, plc.GetSpiderIntVar(100));
            Assert.Equal("DRIVER: Нет данных для чтения (код ошибки: 1.13)", plc.ErrorMessage);
        }
    }
}
