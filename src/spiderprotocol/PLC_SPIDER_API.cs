/*
 * Wraps a level3_driver in a controller API. Each public operation locks the driver with Monitor,
 * resets _ErrorMessage to "ok" in most cases, and makes one driver call: a register write or read
 * through SetValue, GetIntValue, GetFltValue or GetDateTimeValue, or a file transfer through
 * SetFile or GetFile on a file register. On an exception it stores the message and returns false,
 * -1 or a default value, so ErrorMessage is the only place failure details survive. Integer,
 * float, state and command values go to the driver as 4-byte buffers with the most significant
 * byte first. Setting PortNum or Password re-initialises the driver, and most connection settings
 * live in static fields that every instance shares.
 */
using System;
using System.Threading;

namespace spiderprotocol
{
    public class PLC_SPIDER_API
    {
        /// <summary>
        /// Static, so every instance shares this buffer of SIZEALL (512 * 1024 = 524,288) bytes and
        /// the two byte counters below.
        /// </summary>
        public static byte[] receivedLanData = new byte[SIZEALL];
        public static int numbReceivedLanBytes = 0;
        public static int cntReceivedLanBytes = 0;
        /// <summary>
        /// Static and held as UInt16, so it is shared by all instances and any increment past 65535
        /// wraps to 0 in the default unchecked context.
        /// </summary>
        public static UInt16 modbusIdTransaction = 0;
        //===================================================
        //==============   Адреса и команды   ===============

        private static class PLK_command
        {
            /// <summary>
            /// Each command code goes in the last byte of a 4-byte buffer written to reg_command:
            /// Reboot by Reset, Format by ResetTFD, CopyConf by CopyConfigFiles, CopyLogic by
            /// CopyLogicFiles, WriteFirmware by WriteFirmware and ClearAllWIndex by ClearAllWIndex.
            /// </summary>
            public const byte Reboot = 0x01;
            public const byte Format = 0x02;
            public const byte CopyConf = 0x03;
            public const byte CopyLogic = 0x04;
            public const byte WriteFirmware = 0x05;
            public const byte ClearAllWIndex = 0x06;

        }
        private static class PLK_state
        {
            /// <summary>
            /// State codes are written by the three Set...State methods and compared against
            /// GetState, which returns -1 instead when its read fails.
            /// </summary>
            public const byte Stop = 0x00;
            public const byte Start = 0x01;
            public const byte Pause = 0x02;
        }

        public static class PLK_address
        {
            /// <summary>
            /// PLK (0) is passed as interface and node when the controller itself is addressed.
            /// reg_fileInfo, 10 to 19 and 22 are handed to SetFile or GetFile, while 20 and 21 are
            /// read as plain integers by GetNewDeviceMAC.
            /// </summary>
            public const int PLK = 0;

            public const int reg_fileInfo = 0;
            public const int reg_state = 1;
            public const int reg_command = 2;
            public const int reg_time = 3;
            public const int reg_addressField = 4;

            /// <summary>
            /// Read as integers by GetKey, which selects one of these two by its flag.
            /// </summary>
            public const int reg_key_high = 5;
            public const int reg_key_low = 6;

            public const int reg_fileConfig = 10;
            public const int reg_fileEthernetConfig = 11;
            public const int reg_fileNodeList = 12;
            public const int reg_fileLogic = 13;

            public const int reg_fileCopyConfig = 14;
            public const int reg_fileCopyEthernetConfig = 15;
            public const int reg_fileCopyNodeList = 16;
            public const int reg_fileCopyLogic = 17;

            public const int reg_fileFirmware = 18;
            public const int reg_fileZipConf = 19;

            /// <summary>
            /// GetNewDeviceMAC reads 20 as the high and 21 as the low 32 bits of one 64-bit value.
            /// </summary>
            public const int reg_fileMAC_H = 20;
            public const int reg_fileMAC_L = 21;
            public const int reg_filePollStatistics = 22;
        }



        /// <summary>
        /// SIZESTRxCOL works out to 344 * 3000 = 1,032,000, and SIZEALL to 524,288, the length of
        /// the static receive buffer.
        /// </summary>
        public const int SIZESTR = 3000;  // 344 байт на строку
        public const int SIZECOL = 344;
        public const int SIZESTRxCOL = SIZECOL * SIZESTR;
        public const int SIZEALL = 512 * 1024;

        //===================================================
        private level3_driver lowlevel;

        /// <summary>
        /// Метод делегат, вызываемый при смене пароля
        /// </summary>
        public delegate byte[] ChangePassword();

        /// <summary>
        /// Starts at 0 and is passed to the driver's Init with Password on every change to either
        /// property.
        /// </summary>
        private int _PortNum;
        /// <summary>
        /// Номер ком-порта
        /// </summary>
        public int PortNum
        {
            get { return _PortNum; }
            // Every assignment re-runs Init at once, even if the value is unchanged; until
            // Password is set, Init passes null for it.
            set { _PortNum = value; Init(); }
        }

        // Пароль
        private byte[] _Password;
        /// <summary>
        /// Пароль
        /// </summary>
        public byte[] Password
        {
            get { return _Password; }
            // Setting both PortNum and Password runs Init twice, and the first run uses whichever
            // of the two is still at its default.
            set { _Password = value; Init(); }
        }

        /// <summary>
        /// A static backing field behind an instance property, so assigning through any instance
        /// changes the value for all of them; the same holds for the interface, address, port,
        /// timeout and retry fields below.
        /// </summary>
        public static byte[] _AccountMD5;
        public byte[] AccountMD5
        {
            get { return _AccountMD5; }
            set { _AccountMD5 = value; }
        }

        public static char _PlcInterface;//LAN or IpPort 'L';
        public char PlcInterface
        {
            get { return _PlcInterface; }
            set { _PlcInterface = value;  }

        }

        public static string _PlcIpAddress;
        public string PlcIpAddress
        {
            get { return _PlcIpAddress; }
            set { _PlcIpAddress = value; }
        }

        public static int _PlcIpPort;
        public int PlcIpPort
        {
            get { return _PlcIpPort; }
            set { _PlcIpPort = value; }
        }

        public static string _PCIpAddress;
        public string PCIpAddress
        {
            get { return _PCIpAddress; }
            set { _PCIpAddress = value; }
        }

        public static int _PCIpPort;
        public int PCIpPort
        {
            get { return _PCIpPort; }
            set { _PCIpPort = value; }
        }

        public static int _PlcTimeWaitAnswer;
        public int PlcTimeWaitAnswer
        {
            get { return _PlcTimeWaitAnswer; }
            set { _PlcTimeWaitAnswer = value; }
        }

        public static int _PlcNumberTryConnection;
        public int PlcNumberTryConnection
        {
            get { return _PlcNumberTryConnection; }
            set { _PlcNumberTryConnection = value; }
        }


        /// <summary>
        /// Set to "ok" at the start of most operations and to the exception message on failure, so
        /// it reflects only the most recent call and should be read right after the call of
        /// interest.
        /// </summary>
        private string _ErrorMessage;

        public string ErrorMessage
        {
            get { return _ErrorMessage; }
        }

        /// <summary>
        /// Установить метод делегат для обработки запроса на
        /// смену пароля
        /// </summary>
        public ChangePassword ChangePasswordMethod
        {
            // Write-only and forwarded as is; lowlevel exists from construction, so the setter can
            // be used straight after new.
            set { lowlevel.ChangePasswordMethod = value; }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public PLC_SPIDER_API()
        {
            // The driver doubles as the lock object for every operation, so calls on one instance
            // from several threads run one at a time.
            lowlevel = new level3_driver();
        }
        /// <summary>
        /// Закрыть COM-порт
        /// </summary>
        public void Close()
        {

            // Exceptions from closing are swallowed, so Close never reports failure and
            // ErrorMessage stays unchanged.
            try
            {
                lowlevel.Close();
            }
            catch
            { ; }
        }

        /// <summary>
        /// Инициализация всех объектов уровня 3
        /// </summary>
        private void Init()
        {
            // Takes the same lock as the public operations, so a PortNum or Password change waits
            // for any transfer in progress.
            Monitor.Enter(lowlevel);
            try
            {
                lowlevel.Init(PortNum, Password);
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }


        }



        /// <summary>
        /// Установка состояния № 1
        /// </summary>
        public bool SetStartState()
        {
            // Enter sits before try so that finally releases the lock only after it was actually
            // taken.
            Monitor.Enter(lowlevel);
            try
            {
                // Reset first, so a successful call does not leave an earlier error text behind.
                _ErrorMessage = "ok";
                byte[][] ptr;
                //Формирование буфера 4 байта
                ptr = new Byte[1][];
                // With the code in the last byte, this buffer is the integer 1 with the most
                // significant byte first.
                ptr[0] = new Byte[] { 0x00, 0x00, 0x00, PLK_state.Start };
                // GetState reads with the same three arguments, so the read-back below checks
                // exactly this write.
                lowlevel.SetValue(PLK_address.PLK, PLK_address.reg_state, 1, ptr);
            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                // A failed write returns before the read-back, so it is never verified.
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }

            try
            {
                // Runs after the lock is released; GetState takes it again. A mismatch only
                // rewrites ErrorMessage and the method still returns true. A failed read gives -1,
                // which also counts as a mismatch and replaces the driver's error text.
                if (PLK_state.Start != GetState())
                    _ErrorMessage = "PLC_API: Состояние установлено не правильно";

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Установка состояния № 2
        /// </summary>
        public bool SetPauseState()
        {
            // Same write-then-verify sequence as SetStartState, with the Pause code 0x02.
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                //Формирование буфера 4 байта
                ptr = new Byte[1][];
                ptr[0] = new Byte[] { 0x00, 0x00, 0x00, PLK_state.Pause };
                lowlevel.SetValue(PLK_address.PLK, PLK_address.reg_state, 1, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }


            try
            {
                // As in SetStartState, a wrong or unreadable state leaves the result true and only
                // changes ErrorMessage.
                if (PLK_state.Pause != GetState())
                    _ErrorMessage = "PLC_API: Состояние установлено не правильно";

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }




            return true;
        }

        /// <summary>
        /// Установка состояния № 0
        /// </summary>
        public bool SetStopState()
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                //Формирование буфера 4 байта
                ptr = new Byte[1][];
                // The Stop code is 0, so all four bytes are zero; this is still a full write of
                // the integer 0.
                ptr[0] = new Byte[] { 0x00, 0x00, 0x00, PLK_state.Stop };
                lowlevel.SetValue(PLK_address.PLK, PLK_address.reg_state, 1, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }

            try
            {
                // Returns true even on mismatch; check ErrorMessage for "ok" to confirm the
                // controller stopped.
                if (PLK_state.Stop != GetState())
                    _ErrorMessage = "PLC_API: Состояние установлено не правильно";

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }


            return true;
        }

        /// <summary>
        /// Получить состояние контроллера
        /// </summary>
        public int  GetState()
        {
            // Stays -1 when the driver call throws, a value distinct from every PLK_state code.
            int ret = -1;
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                ret = lowlevel.GetIntValue(PLK_address.PLK, PLK_address.reg_state, 1);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }

            return ret;
        }

        /// <summary>
        /// Установка сетевого адреса
        /// </summary>
        /// <param name="address">сетевой адрес контроллера</param>
        /// <returns></returns>
        public bool SetDeviceAddress(int interFace, int address)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Packs the interface above the low byte. With interFace 2 and address 5 the
                // result is 2 * 256 + 5 = 517 (0x205); an address of 256 or more carries into the
                // interface part.
                int intAddress = address + interFace * 256;
                byte[][] ptr;
                ptr = new Byte[1][];
                ptr[0] = BitConverter.GetBytes(intAddress);

                // BitConverter yields host byte order, and swapping bytes 0 and 3 and then 1 and 2
                // reverses it, so on a little-endian host 517 is sent as {0x00, 0x00, 0x02, 0x05}.
                byte tmp;
                tmp = ptr[0][0];
                ptr[0][0] = ptr[0][3];
                ptr[0][3] = tmp;
                tmp = ptr[0][1];
                ptr[0][1] = ptr[0][2];
                ptr[0][2] = tmp;


                // Interface and node are both PLK (0), and the packed value goes to
                // reg_addressField.
                lowlevel.SetValue(PLK_address.PLK,
                    PLK_address.PLK, PLK_address.reg_addressField, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }

            return true;
        }

        /// <summary>
        /// Получить адрес контроллера
        /// </summary>
        public int GetNewDeviceID()
        {
            int address = -1;
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Reads reg_addressField of the controller (interface 0, node 0) as one integer;
                // -1 is returned on an exception.
                address = lowlevel.GetIntValue(0, 0, PLK_address.reg_addressField);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return -1;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }

            return address;
        }

        /// <summary>
        /// Получить MAC из регистров(??)
        /// </summary>
        public long GetNewDeviceMAC()
        {
            long MAC;
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Two separate driver reads; if the second throws, the first value is discarded
                // and -1 is returned.
                int tmpMAC = lowlevel.GetIntValue(0, 0, PLK_address.reg_fileMAC_H);
                int tmpMAC2 = lowlevel.GetIntValue(0, 0, PLK_address.reg_fileMAC_L);
                MAC = tmpMAC;
                MAC <<= 32;
                // The high int is widened and shifted into bits 32 to 63. The cast to uint keeps a
                // low word with its top bit set from being sign-extended. For example, high 0x12
                // and low 0x9ABCDEF0 give 0x129ABCDEF0, whereas adding the negative int would
                // subtract 2^32 from that result.
                MAC += (uint)tmpMAC2;

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return -1;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }

            return MAC;
        }

        /// <summary>
        /// Записать файл конфигурации
        /// </summary>
        public bool SetConfig(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";

                // fileName is handed to the driver with register reg_fileConfig; any driver
                // exception ends up in ErrorMessage with a false result.
                lowlevel.SetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileConfig, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Same as SetConfig but aimed at register 14, the copy that GetCopyConfig reads.
        /// </summary>
        public bool SetCopyConfig(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                lowlevel.SetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileCopyConfig, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать файл конфигурации
        /// </summary>
        public bool GetConfig(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Mirrors SetConfig on the same register 10, using GetFile in place of SetFile.
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileConfig, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать резервированный файл конфигурации
        /// </summary>
        public bool GetCopyConfig(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Register 14, the one SetCopyConfig writes.
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileCopyConfig, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать файл информации
        /// </summary>
        public bool GetInfo(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // reg_fileInfo is register 0, the same number as PLK, which here also fills the
                // interface and node slots.
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileInfo, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать файл статистики
        /// </summary>
        public bool GetPollStat(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Register 22; this class has no matching setter for it.
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_filePollStatistics, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Записать файл ethernet конфигурации
        /// </summary>
        public bool SetEthernetConfig(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Register 11; the copy variants use register 15.
                lowlevel.SetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileEthernetConfig, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        public bool SetCopyEthernetConfig(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Register 15, read back by GetCopyEthernetConfig.
                lowlevel.SetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileCopyEthernetConfig, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать файл ethernet конфигурации
        /// </summary>
        public bool GetEthernetConfig(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Same register 11 that SetEthernetConfig writes.
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileEthernetConfig, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать файл резервной ethernet конфигурации
        /// </summary>
        public bool GetCopyEthernetConfig(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileCopyEthernetConfig, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Записать файл списка устройств
        /// </summary>
        public bool SetNodeList(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Register 12; the copy list is register 16.
                lowlevel.SetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileNodeList, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Записать файл резервного списка устройств
        /// </summary>
        public bool SetCopyNodeList(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Register 16, read back by GetCopyNodeList.
                lowlevel.SetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileCopyNodeList, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать файл списка устройств
        /// </summary>
        public bool GetNodeList(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Reads register 12, the one SetNodeList writes.
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileNodeList, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать файл резервного списка устройств
        /// </summary>
        public bool GetCopyNodeList(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileCopyNodeList, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Записать файл конфигурации логики
        /// </summary>
        public bool SetLogic(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Register 13; the copy is register 17.
                lowlevel.SetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileLogic, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Записать файл резервного месторасположения конфигурации логики
        /// </summary>
        public bool SetCopyLogic(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Register 17, read back by GetCopyLogic.
                lowlevel.SetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileCopyLogic, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать файл конфигурации логики
        /// </summary>
        public bool GetLogic(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                // Reads register 13 through GetFile; an exception still sets ErrorMessage and
                // returns false.
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileLogic, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать резервный файл конфигурации логики
        /// </summary>
        public bool GetCopyLogic(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileCopyLogic, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Записать файл прошивки из резервного месторасположения
        /// </summary>
        public bool SetFirmware(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Register 18 receives the file; the WriteFirmware method sends a separate command
                // code through reg_command.
                lowlevel.SetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileFirmware, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать файл прошивки из резервного месторасположения
        /// </summary>
        public bool GetFirmware(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileFirmware, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }
        /// <summary>
        /// Записать архивный файл конфигурации
        /// </summary>
        public bool SetZipConf(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Register 19, read back by GetZipConf.
                lowlevel.SetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileZipConf, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Прочитать архивный файл конфигурации
        /// </summary>
        public bool GetZipConf(string fileName)
        {
            Monitor.Enter(lowlevel);
            try
            {
                lowlevel.GetFile(PLK_address.PLK,
                    PLK_address.PLK,
                    PLK_address.reg_fileZipConf, fileName);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Чтение ключей памяти для драйвера ПЛК
        /// </summary>
        public int GetKey(bool isHigh)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                int value = 0;
                // isHigh selects register 5, otherwise register 6. Returning inside try still runs
                // finally, so the lock is always released.
                if (isHigh)
                    value = lowlevel.GetIntValue(0, 0, PLK_address.reg_key_high);
                else
                    value = lowlevel.GetIntValue(0, 0, PLK_address.reg_key_low);
                return value;
            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return -1;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
        }


        /// <summary>
        /// Считать переменную целого типа
        /// </summary>
        public int GetSpiderIntVar(int varAddress)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Reads from the controller's own address space (interface 0, node 0). -1 is both
                // the failure result and a value a variable may hold, so only ErrorMessage tells
                // them apart.
                return lowlevel.GetIntValue(0, 0, varAddress);
            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return -1;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
        }

        public byte[] GetSpiderSomeVars(byte[] data, int numbBytes)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // Passes the caller's buffer and byte count straight to the driver. On failure a
                // one-element array holding 0 comes back instead, so success has to be judged by
                // ErrorMessage.
                return lowlevel.GetSomeVars(data, numbBytes);
            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return new byte[1];
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
        }


        /// <summary>
        /// Считать переменную вещественного типа
        /// </summary>
        public double GetSpiderFltVar(int varAddress)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // -1 is returned on failure, which is also an ordinary value for a variable.
                return lowlevel.GetFltValue(0, 0, varAddress);
            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return -1;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
        }

        /// <summary>
        /// Установить значение переменной целого типа
        /// </summary>
        public bool SetSpiderIntVar(int varAddress, int value)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                ptr = new Byte[1][];
                // Same reversal as in SetDeviceAddress: on a little-endian host 0x01020304 is sent
                // as {0x01, 0x02, 0x03, 0x04}.
                ptr[0] = BitConverter.GetBytes(value);

                byte tmp;
                tmp = ptr[0][0];
                ptr[0][0] = ptr[0][3];
                ptr[0][3] = tmp;
                tmp = ptr[0][1];
                ptr[0][1] = ptr[0][2];
                ptr[0][2] = tmp;


                // Interface and node are both PLK (0), so the write lands in the controller's own
                // variables at varAddress.
                lowlevel.SetValue(PLC_SPIDER_API.PLK_address.PLK,
                    PLC_SPIDER_API.PLK_address.PLK, varAddress, ptr);
            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Установить значение перменной вещественного типа
        /// </summary>
        public bool SetSpiderFltVar(int varAddress, double value)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                ptr = new Byte[1][];
                // Narrowed to float first, so 4 IEEE-754 single-precision bytes are sent. Doubles
                // beyond float range become infinity, and precision past about 7 significant
                // digits is lost.
                ptr[0] = BitConverter.GetBytes((float)value);

                byte tmp;
                tmp = ptr[0][0];
                ptr[0][0] = ptr[0][3];
                ptr[0][3] = tmp;
                tmp = ptr[0][1];
                ptr[0][1] = ptr[0][2];
                ptr[0][2] = tmp;

                lowlevel.SetValue(PLC_SPIDER_API.PLK_address.PLK,
                    PLC_SPIDER_API.PLK_address.PLK, varAddress, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Установить значение регистра в устройстве
        /// </summary>
        public bool SetNodeVar(int interfaceAddress, int nodeAddress, int regAddress, int value)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                ptr = new Byte[1][];
                // Same 4-byte reversed layout as SetSpiderIntVar, but the caller chooses
                // interface, node and register.
                ptr[0] = BitConverter.GetBytes(value);

                byte tmp;
                tmp = ptr[0][0];
                ptr[0][0] = ptr[0][3];
                ptr[0][3] = tmp;
                tmp = ptr[0][1];
                ptr[0][1] = ptr[0][2];
                ptr[0][2] = tmp;

                lowlevel.SetValue(interfaceAddress, nodeAddress, regAddress, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Получить значение регистра в устройстве
        /// </summary>
        public int GetNodeVar(int interfaceAddress, int nodeAddress, int regAddress)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                // -1 is returned on failure, indistinguishable from a stored -1 except through
                // ErrorMessage.
                return lowlevel.GetIntValue(interfaceAddress, nodeAddress, regAddress);
            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return -1;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
        }

        /// <summary>
        /// Установка системного времени
        /// </summary>
        public bool SetSysTime(DateTime dateTime)
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                int dayOfWeek = 0;
                // Maps the .NET DayOfWeek, where Sunday is 0, to 1 for Monday through 7 for
                // Sunday. Every enum value has a case, so the default 0 never reaches the buffer.
                switch (dateTime.DayOfWeek)
                {
                    case DayOfWeek.Monday: dayOfWeek = 1; break;
                    case DayOfWeek.Tuesday: dayOfWeek = 2; break;
                    case DayOfWeek.Wednesday: dayOfWeek = 3; break;
                    case DayOfWeek.Thursday: dayOfWeek = 4; break;
                    case DayOfWeek.Friday: dayOfWeek = 5; break;
                    case DayOfWeek.Saturday: dayOfWeek = 6; break;
                    case DayOfWeek.Sunday: dayOfWeek = 7; break;
                }
                byte[][] ptr;
                ptr = new Byte[1][];


                // Seven bytes: day, month, two-digit year (Year % 100), hour, minute, second,
                // weekday. Every field of a valid DateTime fits in a byte, so Convert.ToByte does
                // not throw here.
                ptr[0] = new Byte[] {
                   	Convert.ToByte(dateTime.Day), 
                    Convert.ToByte(dateTime.Month), 
                    Convert.ToByte(dateTime.Year%100),
                    Convert.ToByte(dateTime.Hour), 
                    Convert.ToByte(dateTime.Minute), 
                    Convert.ToByte(dateTime.Second),
                    Convert.ToByte(dayOfWeek) 
                };
                // Unlike the 4-byte writes, the time block is 7 bytes long; GetSysTime reads the
                // same register back through the driver's DateTime decoding.
                lowlevel.SetValue(0, 0, PLK_address.reg_time, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }

            return true;
        }

        /// <summary>
        /// Считать системное время
        /// </summary>
        public DateTime GetSysTime()
        {
            // On failure this default DateTime (DateTime.MinValue) is returned, so check
            // ErrorMessage rather than the value.
            DateTime dateTime = new DateTime();
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                dateTime = lowlevel.GetDateTimeValue(0, 0, PLK_address.reg_time);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return dateTime;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return dateTime;

        }

        /// <summary>
        /// Перезагрузка системы
        /// </summary>
        public bool Reset()
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                //Формирование буфера 4 байта
                ptr = new Byte[1][];
                // Reboot code 0x01 in the last byte, forming the integer 1 for the command
                // register.
                ptr[0] = new Byte[] { 0x00, 0x00, 0x00, PLK_command.Reboot };
                lowlevel.SetValue(0, 0, PLK_address.reg_command, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Перезагрузка из ПЗУ
        /// </summary>
        public bool ResetTFD()
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                //Формирование буфера 4 байта
                ptr = new Byte[1][];
                // Format code 0x02 goes to the same command register as Reset.
                ptr[0] = new Byte[] { 0x00, 0x00, 0x00, PLK_command.Format };
                lowlevel.SetValue(0, 0, PLK_address.reg_command, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Скопировать файлы конфигурации
        /// </summary>
        public bool CopyConfigFiles()
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                //Формирование буфера 4 байта
                ptr = new Byte[1][];
                // CopyConf code 0x03; success only means the write went through, not that the copy
                // finished.
                ptr[0] = new Byte[] { 0x00, 0x00, 0x00, PLK_command.CopyConf };
                lowlevel.SetValue(0, 0, PLK_address.reg_command, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Скопировать файлы логики
        /// </summary>
        public bool CopyLogicFiles()
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                //Формирование буфера 4 байта
                ptr = new Byte[1][];
                // CopyLogic code 0x04 written to reg_command.
                ptr[0] = new Byte[] { 0x00, 0x00, 0x00, PLK_command.CopyLogic };
                lowlevel.SetValue(0, 0, PLK_address.reg_command, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Записать прошивку из резервного места в память программ
        /// </summary>
        public bool WriteFirmware()
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                //Формирование буфера 4 байта
                ptr = new Byte[1][];
                // WriteFirmware code 0x05 written to reg_command.
                ptr[0] = new Byte[] { 0x00, 0x00, 0x00, PLK_command.WriteFirmware };
                lowlevel.SetValue(0, 0, PLK_address.reg_command, ptr);

            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Очистка всех выделенных областей ОЗУ
        /// </summary>
        public bool ClearAllWIndex()
        {
            Monitor.Enter(lowlevel);
            try
            {
                _ErrorMessage = "ok";
                byte[][] ptr;
                //Формирование буфера 4 байта
                ptr = new Byte[1][];
                // ClearAllWIndex code 0x06 written to reg_command.
                ptr[0] = new Byte[] { 0x00, 0x00, 0x00, PLK_command.ClearAllWIndex };
                lowlevel.SetValue(0, 0, PLK_address.reg_command, ptr);
            }
            catch (Exception excp)
            {
                _ErrorMessage = excp.Message;
                return false;
            }
            finally
            {
                Monitor.Exit(lowlevel);
            }
            return true;
        }

        /// <summary>
        /// Public and static, so it is shared by every instance and any code can change it.
        /// </summary>
        public static int max = 0;

    }

}
