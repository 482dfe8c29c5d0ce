using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SpiderPlc;
using Xunit;

namespace spiderprotocol.Tests
{
    /// <summary>
    /// Each job of PLC_SPIDER_API against the device stand-in (stubs/SpiderPlc) on 127.0.0.1
    /// </summary>
    public class JobTests
    {
        const string password = "1234";
        /// <summary>
        /// There is one device for the whole run, and its fields and session flag carry over
        /// between tests. That is why the assembly turns off parallel tests.
        /// </summary>
        static readonly Plc device = new Plc(password);

        static JobTests()
        {
            // This binds port 5040 once. A second bind to the same port in this process would
            // throw.
            device.StartUdp(new IPEndPoint(IPAddress.Loopback, 5040));
        }

        static PLC_SPIDER_API Connect(char plcInterface = 'l', string withPassword = password)
        {
            PLC_SPIDER_API plc = new PLC_SPIDER_API();
            plc.PlcInterface = plcInterface;
            plc.PlcIpAddress = "127.0.0.1";
            plc.PlcIpPort = 5040;
            plc.PCIpAddress = "127.0.0.1";
            // The lossy link in Files_ComeBackByteForByte forwards the device's replies to 5041,
            // so the client must listen there.
            plc.PCIpPort = 5041;
            plc.PlcTimeWaitAnswer = 1;
            plc.PlcNumberTryConnection = 1;
            plc.AccountMD5 = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            plc.Password = Encoding.ASCII.GetBytes(withPassword);
            return plc;
        }

        /// <summary>
        /// Close comes last so that the next test starts with the device's session closed.
        /// </summary>
        static void VariableRoundTrip(PLC_SPIDER_API plc)
        {
            Assert.True(plc.SetSpiderIntVar(100, -123456), plc.ErrorMessage);
            Assert.Equal(-123456, plc.GetSpiderIntVar(100));
            Assert.Equal("ok", plc.ErrorMessage);
            plc.Close();
        }

        [Fact]
        public void NoDeviceListening_GivesMinusOneAndThePortsTimeoutError()
        {
            PLC_SPIDER_API plc = Connect();
            // Nothing listens on 5029, so the request times out on the port.
            plc.PlcIpPort = 5029;

            Assert.Equal(-1, plc.GetSpiderIntVar(100));
            Assert.Equal("PORT: Ошибка приема данных, таймаут истек (код ошибки: 1.3)", plc.ErrorMessage);
        }

        [Fact]
        public void Session_WrongPasswordAsksChangePasswordMethodForTheRightOne()
        {
            PLC_SPIDER_API plc = Connect(withPassword: "wrong");
            int asked = 0;
            plc.ChangePasswordMethod = () => { asked++; return Encoding.ASCII.GetBytes(password); };
            // The device keeps one session flag for every client. Closing first means a session
            // left open by an earlier test cannot let the wrong password through.
            plc.Close();

            VariableRoundTrip(plc);
            // The driver asks for a new password once and then succeeds with it.
            Assert.Equal(1, asked);
        }

        [Fact]
        public void Session_WrongPasswordWithoutChangePasswordMethodFails()
        {
            PLC_SPIDER_API plc = Connect(withPassword: "wrong");
            plc.Close();

            Assert.Equal(-1, plc.GetSpiderIntVar(100));
            Assert.NotEqual("ok", plc.ErrorMessage);
            Assert.False(plc.SetSpiderIntVar(100, 1));
            Assert.NotEqual("ok", plc.ErrorMessage);
        }

        [Fact]
        public void Session_StaysOpenUntilClose()
        {
            PLC_SPIDER_API plc = Connect();
            plc.Close();
            Assert.True(plc.SetSpiderIntVar(100, 77), plc.ErrorMessage);

            plc.Password = Encoding.ASCII.GetBytes("wrong");
            // Once the session is open the password is not checked again, so the wrong one still
            // reads.
            Assert.Equal(77, plc.GetSpiderIntVar(100));
            Assert.Equal("ok", plc.ErrorMessage);

            plc.Close();
            Assert.Equal(-1, plc.GetSpiderIntVar(100));
            Assert.NotEqual("ok", plc.ErrorMessage);
        }

        [Fact]
        public void State_StartPauseStop()
        {
            PLC_SPIDER_API plc = Connect();
            Assert.True(plc.SetStartState());
            Assert.Equal("ok", plc.ErrorMessage);
            // GetState gives 1 after start, 2 after pause and 0 after stop.
            Assert.Equal(1, plc.GetState());
            Assert.True(plc.SetPauseState());
            Assert.Equal("ok", plc.ErrorMessage);
            Assert.Equal(2, plc.GetState());
            Assert.True(plc.SetStopState());
            Assert.Equal("ok", plc.ErrorMessage);
            Assert.Equal(0, plc.GetState());
            plc.Close();
        }

        [Fact]
        public void Address_SetDeviceAddressIsWhatGetNewDeviceIdReads()
        {
            PLC_SPIDER_API plc = Connect();
            Assert.True(plc.SetDeviceAddress(2, 17), plc.ErrorMessage);
            // The first argument is the high byte: 17 + 2 * 256 = 529.
            Assert.Equal(17 + 2 * 256, plc.GetNewDeviceID());
            Assert.Equal("ok", plc.ErrorMessage);
            plc.Close();
        }

        [Fact]
        public void MacAndKeys_ComeFromTheirFields()
        {
            PLC_SPIDER_API plc = Connect();
            Assert.True(plc.SetNodeVar(0, 0, 20, 0x00112233));
            Assert.True(plc.SetNodeVar(0, 0, 21, unchecked((int)0x8899AABB)));
            Assert.True(plc.SetNodeVar(0, 0, 5, 111));
            Assert.True(plc.SetNodeVar(0, 0, 6, 222));

            // Field 20 holds the high 32 bits of the MAC and field 21 the low 32 bits. Fields 5
            // and 6 hold the keys for true and false.
            Assert.Equal(0x001122338899AABB, plc.GetNewDeviceMAC());
            Assert.Equal("ok", plc.ErrorMessage);
            Assert.Equal(111, plc.GetKey(true));
            Assert.Equal(222, plc.GetKey(false));
            Assert.Equal("ok", plc.ErrorMessage);
            plc.Close();
        }

        [Fact]
        public void Variables_IntFloatAndSomeVars()
        {
            PLC_SPIDER_API plc = Connect();
            Assert.True(plc.SetSpiderIntVar(100, -123456), plc.ErrorMessage);
            Assert.True(plc.SetSpiderFltVar(101, 2.5), plc.ErrorMessage);

            Assert.Equal(-123456, plc.GetSpiderIntVar(100));
            Assert.Equal(2.5, plc.GetSpiderFltVar(101));
            Assert.Equal("ok", plc.ErrorMessage);
            // Addresses 100 and 101 are sent as 2-byte pairs and come back as 4 bytes each, high
            // byte first. -123456 is 0xFFFE1DC0, and 2.5 as a single-precision float is
            // 0x40200000.
            Assert.Equal(new byte[] { 0xFF, 0xFE, 0x1D, 0xC0, 0x40, 0x20, 0x00, 0x00 }, plc.GetSpiderSomeVars(new byte[] { 0, 100, 0, 101 }, 4));
            Assert.Equal("ok", plc.ErrorMessage);
            plc.Close();
        }

        [Fact]
        public void NodeRegisters_SetNodeVarThenGetNodeVar()
        {
            PLC_SPIDER_API plc = Connect();
            Assert.True(plc.SetNodeVar(1, 7, 30, 4242), plc.ErrorMessage);
            Assert.Equal(4242, plc.GetNodeVar(1, 7, 30));
            Assert.Equal("ok", plc.ErrorMessage);
            plc.Close();
        }

        [Fact]
        public void Clock_SetSysTimeThenGetSysTime()
        {
            PLC_SPIDER_API plc = Connect();
            DateTime time = new DateTime(2026, 12, 10, 13, 14, 15);
            Assert.True(plc.SetSysTime(time), plc.ErrorMessage);
            Assert.Equal(time, plc.GetSysTime());
            Assert.Equal("ok", plc.ErrorMessage);
            plc.Close();
        }

        [Fact]
        public void Commands_LeaveTheirCodeInTheCommandField()
        {
            PLC_SPIDER_API plc = Connect();
            // The order matters: each command leaves its 1-based position in this array in
            // variable 2.
            Func<bool>[] commands = { plc.Reset, plc.ResetTFD, plc.CopyConfigFiles, plc.CopyLogicFiles, plc.WriteFirmware, plc.ClearAllWIndex };
            for (int i = 0; i < commands.Length; i++)
            {
                Assert.True(commands[i](), plc.ErrorMessage);
                Assert.Equal(i + 1, plc.GetSpiderIntVar(2));
                Assert.Equal("ok", plc.ErrorMessage);
            }
            plc.Close();
        }

        [Fact]
        public void Files_ComeBackByteForByte()
        {
            PLC_SPIDER_API plc = Connect();
            string sent = Path.GetTempFileName(), received = Path.GetTempFileName();
            // 600 bytes is more than one reply packet holds. With 128 bytes per packet the device
            // answers in 5 packets: 4 of 128 bytes and one of 88.
            File.WriteAllBytes(sent, Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray());
            var pairs = new (Func<string, bool> set, Func<string, bool> get)[]
            {
                (plc.SetConfig, plc.GetConfig), (plc.SetCopyConfig, plc.GetCopyConfig),
                (plc.SetEthernetConfig, plc.GetEthernetConfig), (plc.SetCopyEthernetConfig, plc.GetCopyEthernetConfig),
                (plc.SetNodeList, plc.GetNodeList), (plc.SetCopyNodeList, plc.GetCopyNodeList),
                (plc.SetLogic, plc.GetLogic), (plc.SetCopyLogic, plc.GetCopyLogic),
                (plc.SetFirmware, plc.GetFirmware), (plc.SetZipConf, plc.GetZipConf),
            };
            foreach (var pair in pairs)
            {
                // The file is emptied first so the comparison sees only what this get wrote.
                File.WriteAllBytes(received, new byte[0]);
                Assert.True(pair.set(sent), plc.ErrorMessage);
                Assert.True(pair.get(received), plc.ErrorMessage);
                Assert.Equal("ok", plc.ErrorMessage);
                Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(received));
            }

            Assert.True(plc.GetInfo(received), plc.ErrorMessage);
            // GetInfo reads the text the device keeps in field 0.
            Assert.StartsWith("[SPIDER PLC]\r\n", File.ReadAllText(received));
            Assert.True(plc.SetNodeVar(0, 0, 22, 0x01020304));
            Assert.True(plc.GetPollStat(received), plc.ErrorMessage);
            // GetPollStat gives the 4 bytes of node field 22, high byte first.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(received));

            Assert.False(plc.SetConfig(sent + ".missing"));
            Assert.StartsWith("DRIVER: Ошибка доступа к файлу (код ошибки: 1.15)", plc.ErrorMessage);
            plc.Close();

            // A link that loses the requests for a file's 2nd packet: the read fails with the port's error
            UdpClient link = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5042));
            new Thread(() =>
            {
                IPEndPoint from = null;
                while (true)
                {
                    byte[] datagram = link.Receive(ref from);
                    // Datagrams from the device always pass. From the client, only those whose
                    // bytes 8-9 ask for packet 2 are dropped. The thread and port 5042 stay in use
                    // until the process ends.
                    if (from.Port == 5040 || datagram[8] * 256 + datagram[9] != 2)
                        link.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, from.Port == 5040 ? 5041 : 5040));
                }
            }) { IsBackground = true }.Start();
            PLC_SPIDER_API lossy = Connect();
            lossy.PlcIpPort = 5042;
            // GetConfig needs 5 packets, so losing the request for the 2nd one makes the read time
            // out.
            Assert.False(lossy.GetConfig(received));
            Assert.Equal("PORT: Ошибка приема данных, таймаут истек (код ошибки: 1.3)", lossy.ErrorMessage);
            lossy.Close();
            File.Delete(sent);
            File.Delete(received);
        }

        [Theory]
        [InlineData('s')]
        [InlineData('p')]
        public void Interfaces_VariableOverIpWithAccount(char plcInterface)
        {
            VariableRoundTrip(Connect(plcInterface));
        }

        [Fact]
        public void Interfaces_VariableOverSerialPort()
        {
            string folder = Directory.CreateTempSubdirectory("spider").FullName;
            // This needs socat on the path. It makes a pty pair whose ends appear as the links plc
            // and tty1.
            Process socat = Process.Start("socat", $"pty,link={folder}/plc,raw,echo=0 pty,link={folder}/tty1,raw,echo=0");
            try
            {
                // This waits at most 50 × 100 ms = 5 s for both links to appear.
                for (int i = 0; i < 50 && !(File.Exists(folder + "/plc") && File.Exists(folder + "/tty1")); i++)
                    Thread.Sleep(100);
                // With this prefix and PortNum 1, the port opens folder + "/tty1".
                Environment.SetEnvironmentVariable("COMPORT_PREFIX", folder + "/tty");

                // Noise on the line, with no frame end, after the request: the bad-data error
                using FileStream line = new FileStream(folder + "/plc", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                new Thread(() =>
                {
                    // This waits for the two END bytes that open and close one request frame, then
                    // answers with 120 bytes that contain no END.
                    for (int ends = 0; ends < 2; )
                        ends += line.ReadByte() == level2_slip.code.END ? 1 : 0;
                    line.Write(Enumerable.Repeat((byte)0x55, 120).ToArray());
                }) { IsBackground = true }.Start();
                PLC_SPIDER_API noisy = Connect('u');
                noisy.PortNum = 1;
                Assert.Equal(-1, noisy.GetSpiderIntVar(100));
                Assert.Equal("SLIP: Приняты некорректные данные (код ошибки: 1.4)", noisy.ErrorMessage);

                // The device is attached only now, so it could not answer the noisy request above.
                device.StartSerial(folder + "/plc");

                PLC_SPIDER_API plc = Connect('u');
                plc.PortNum = 1;
                VariableRoundTrip(plc);
            }
            finally
            {
                // The COMPORT_PREFIX variable stays set after this test.
                socat.Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
