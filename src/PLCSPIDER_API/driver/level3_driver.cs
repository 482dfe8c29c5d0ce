/*
 * Builds request packets for the controller, sends them through level2_slip and gathers the
 * replies, retrying error answers and opening a password-hashed session when a reply shows none is
 * open. A packet is a 5-byte header, the payload and a two-byte CRC16. The header holds the
 * big-endian device and field addresses, then an options byte with function, session and FIN bits
 * and, in replies, a 4-bit answer code. Public reads and writes go through SetBytes, GetBytes or
 * SendAndGetBytesArray into Request, which can call OpenSession mid-request and then resend. Init
 * must run first, and the Get/Set methods close the port when a request fails.
 */
namespace spiderprotocol
{
    using System;
    using System.Collections;
    using spiderprotocol;

    public class level3_driver
    {
        /// <summary>
        /// With the 5 header bytes and 2 CRC bytes, a packet built from a full block is 252 bytes
        /// long before SLIP escaping.
        /// </summary>
        private const int maxDataLength = 245;//Максимальное количество данных в поле данных

        private level2_slip lowlevel;

        /// <summary>
        /// Copy of the password given to Init; OpenSession replaces it with the result of
        /// ChangePasswordMethod when the controller rejects the hash.
        /// </summary>
        byte[] UserPassword;

        /// <summary>
        /// Called by OpenSession with no arguments when the controller rejects the session; its
        /// result is cloned, cast to byte[] and becomes the new password, so it must be assigned
        /// before any rejection can occur.
        /// </summary>
        public PLC_SPIDER_API.ChangePassword ChangePasswordMethod;

        public static class FunctionCode
        {
            public const byte read = 0;
            public const byte write = 1;
        }

        public static class SessionCode
        {
            public const byte close = 0;
            public const byte open = 1;
        }

        /// <summary>
        /// Bytes 0–3 of a packet hold the two addresses big-endian, byte 4 (OPTIONS) the flags, and
        /// the payload starts at byte 5. Inside OPTIONS, FC sits at bit 6, FIN at bit 5 and SC at
        /// bit 4, and replies carry the answer code in bits 0–3. HeadLenght counts the 5 header
        /// bytes plus the 2 CRC bytes.
        /// </summary>
        public static class PackByteAddress
        {
            public const int HeadLenght = 7;
            public const int DA_high = 0;
            public const int DA_low = 1;
            public const int FA_high = 2;
            public const int FA_low = 3;
            public const int OPTIONS = 4;
            public const int OPT_FC = 6;
            public const int OPT_FIN = 5;
            public const int OPT_SC = 4;
            public const int OPT_ACK = 0;
        }

        public static class FinCode
        {
            public const byte currPack = 0;
            public const byte lastPack = 1;
        }

        /// <summary>
        /// Answer codes read from the low four bits of a reply's OPTIONS byte.
        /// </summary>
        public static class AnswerCode
        {
            public const byte OK = 1;
            public const byte ERROR = 2;
            public const byte BUSY = 3;
            public const byte BAD_DATA = 4;
        }

        public static class ControllerState
        {
            public const int Work = 1;
            public const int Stop = 0;
        }

        /// <summary>
        /// Преобразование строки в массив блоков байт длиной не более maxDataLength
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        byte[][] ToByte(string value)
        {
            // Each character becomes one byte; a character above 255 makes Convert.ToByte throw,
            // which is swallowed and leaves that byte 0. Example: 500 characters give 3 blocks of
            // 245, 245 and 10 bytes, and a length that is an exact multiple of 245 ends in an
            // empty block.
            char[] message = value.ToCharArray();
            byte[][] data = new byte[message.Length / maxDataLength + 1][];

            for (int i = 0; i < message.Length / maxDataLength + 1; i++)
            {
                if (i == message.Length / maxDataLength)
                    data[i] = new byte[(message.Length) % maxDataLength];
                else
                    data[i] = new byte[maxDataLength];

                for (int j = 0; j < data[i].Length; j++)
                    try
                    {
                        data[i][j] = Convert.ToByte(message[i * maxDataLength + j]);
                    }
                    catch
                    {

                    }
            }
            return data;
        }

        /// <summary>
        /// Преобразование int в 2-байтовый код
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        byte[][] ToByte(int value)
        {
            byte[][] arr = new byte[1][];
            arr[0] = new byte[2];
            // High byte first: 300 gives {1, 44}. A negative value or one above 65535 makes
            // Convert.ToByte throw OverflowException.
            arr[0][0] = Convert.ToByte(value / 256);
            arr[0][1] = Convert.ToByte(value % 256);
            return arr;
        }

        /// <summary>
        /// Преобразование short в 2-байтовый код
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        byte[][] ToByte(short value)
        {
            byte[][] arr = new byte[1][];
            arr[0] = new byte[2];
            // Same high-byte-first split as for int; a negative short yields a negative quotient
            // or remainder, which Convert.ToByte rejects with OverflowException.
            arr[0][0] = Convert.ToByte(value / 256);
            arr[0][1] = Convert.ToByte(value % 256);
            return arr;
        }

        /// <summary>
        /// Вычисление CRC16 для буффера
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        byte[] ComputeCrc16(byte[] buffer)
        {
            // The last two bytes of buffer are the CRC slot that PackGenerate reserves, so they
            // are left out of the checksum.
            byte[] Vbuffer = new byte[buffer.Length - 2];

            for (int i = 0; i < Vbuffer.Length; i++)
            {
                Vbuffer[i] = buffer[i];
            }

            Crc16 crc16 = new Crc16();
            return crc16.ComputeChecksumBytes(Vbuffer);
        }

        /// <summary>
        /// Проверка буффера по CRC16 на корректность
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="crcFromBuf"></param>
        /// <returns></returns>
        bool VerifyCRC16(byte[] buffer, byte[] crcFromBuf)
        {
            Crc16 crc16 = new Crc16();
            byte[] crc = crc16.ComputeChecksumBytes(buffer);
            // The received CRC bytes are compared in the same order in which PackGenerate stores
            // the computed checksum.
            if ((crc[0] == crcFromBuf[0]) && (crc[1] == crcFromBuf[1]))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public level3_driver()
        {
            lowlevel = new level2_slip();
        }

        /// <summary>
        /// Инициализация объекта.
        /// </summary>
        /// <param name="_portNum"></param>
        public void Init(int _portNum, byte[] password)
        {
            // The password array is cloned, so later changes to the caller's array do not affect
            // hashing; the port is opened afterwards.
            UserPassword = (byte[])password.Clone();
            lowlevel.Init(_portNum);

        }

        /// <summary>
        /// Закрывает защищенную сессию. Закрывает COM-порт и высвобождает занятые объекты.
        /// </summary>
        public void Close()
        {
            // The session is closed first because CloseSession still needs the open port;
            // CloseSession closes the port itself on success, and the second close follows.
            CloseSession();
            lowlevel.Close();
        }

        /// <summary>
        /// Принимает пакет
        /// </summary>
        /// <returns></returns>
        byte[] RecvPack()
        {
            byte[] RecvBuffer;
            try
            {
                // recvData returns the unescaped frame; its one-byte {0x00} result for "no frame"
                // fails the length check below with error 1.13.
                RecvBuffer = lowlevel.recvData();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (RecvBuffer != null && RecvBuffer.Length >= 2)
            {
                // Splits the frame into its body (header plus payload) and its last two bytes, the
                // CRC; a 9-byte frame gives a 7-byte body checked against bytes 7 and 8.
                byte[] buffer = new byte[RecvBuffer.Length - 2];
                for (int i = 0; i < (RecvBuffer.Length - 2); i++)
                    buffer[i] = RecvBuffer[i];

                byte[] crcFromBuf = new byte[2];
                crcFromBuf[0] = RecvBuffer[RecvBuffer.Length - 2];
                crcFromBuf[1] = RecvBuffer[RecvBuffer.Length - 1];

                if (!VerifyCRC16(buffer, crcFromBuf))
                {
                    throw new Exception("DRIVER: принятые данные не прошли проверку CRC16 (код ошибки: 1.14)");
                }

                return buffer;
            }
            else
            {
                throw new Exception("DRIVER: Нет данных для чтения (код ошибки: 1.13)");
            }

        }

        /// <summary>
        /// Созлает пакет по протоколу для последующей отправки
        /// </summary>
        /// <param name="DA"></param>
        /// <param name="FA"></param>
        /// <param name="FC"></param>
        /// <param name="SC"></param>
        /// <param name="FIN"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        byte[] PackGenerate(int DA, int FA, byte FC, byte SC, byte FIN, byte[] Data)
        {
            // The payload starts at offset 5 and the CRC fills the last two bytes, so the array is
            // Data.Length + 7 long.
            byte[] Pack = new byte[Data.Length + PackByteAddress.HeadLenght];

            // Addresses are written big-endian; values above 65535 make Convert.ToByte throw.
            Pack[0] = Convert.ToByte(DA / 256);
            Pack[1] = Convert.ToByte(DA % 256);

            Pack[2] = Convert.ToByte(FA / 256);
            Pack[3] = Convert.ToByte(FA % 256);

            // The new array starts zeroed, so OR-ing sets only the flags: FC=1, SC=1 and FIN=1
            // give 0x40 | 0x10 | 0x20 = 0x70.
            Pack[PackByteAddress.OPTIONS] |= Convert.ToByte(FC << PackByteAddress.OPT_FC);
            Pack[PackByteAddress.OPTIONS] |= Convert.ToByte(SC << PackByteAddress.OPT_SC);
            Pack[PackByteAddress.OPTIONS] |= Convert.ToByte(FIN << PackByteAddress.OPT_FIN);

            for (int i = 0; i < Data.Length; i++)
            {
                Pack[i + 5] = Data[i];
            }

            // The CRC covers everything before the last two bytes, which are still zero at this
            // point.
            byte[] crc = ComputeCrc16(Pack);

            Pack[Data.Length + 5] = crc[0];
            Pack[Data.Length + 6] = crc[1];

            return Pack;
        }

        /// <summary>
        /// Запрос
        /// </summary>
        /// <param name="Pack"></param>
        /// <returns></returns>
        byte[][] Request(byte[] Pack)
        {
            // Each counter allows four retries of the whole request for its error; the fifth
            // occurrence throws.
            int numbOfGennerationRecvFail = 0;//кол-во попыток по разным ошибкам
            int numbOfTransmitionFail = 0;
            int numbOfControllerFail = 0;

            // Each pass of this loop resends the request from scratch. Errors become exceptions
            // inside it and are sorted by their exact message text in the catch below, so changing
            // one of these strings changes which errors are retried.
            while (true)
            {
                try
                {
                    bool isErrorPacket = false;
                    string ErrorExceptionStr = "ok";
                    ArrayList recvDatas = new ArrayList();

                    bool firstEnter = true;
                    bool isLastPack = false;
                    byte[] RecvBuffer = null;

                    // A reply may span several packets: those with FIN clear are collected and
                    // reading goes on, and a packet with FIN set ends the loop.
                    while (!isLastPack) // while (FIN.....
                    {
                        try
                        {
                            // The request goes out once per outer pass, and later inner passes
                            // only read further reply packets; on the 'u' interface the port
                            // buffer is cleared before sending.
                            if (firstEnter)
                            {
                                if(PLC_SPIDER_API._PlcInterface == 'u')
                                    lowlevel.DisposePort();
                            
                                lowlevel.sendData(Pack);
                                firstEnter = false;
                            }

                            RecvBuffer = RecvPack();
                        }
                        catch (Exception ex)
                        {
                            // Transport and CRC errors close the port; their messages match none
                            // of the retry cases, so they leave Request.
                            lowlevel.Close();
                            throw ex;
                        }

                        // Recognises a packet whose payload starts with the text "[SPIDER
                        // PLC]\r\n"; for it the session and answer-code checks are skipped.
                        bool isGreeting = RecvBuffer.Length > 21 &&
                                RecvBuffer[5] == '[' && RecvBuffer[6] == 'S' &&
                                RecvBuffer[7] == 'P' &&
                                RecvBuffer[8] == 'I' && RecvBuffer[9] == 'D' &&
                                RecvBuffer[10] == 'E' && RecvBuffer[11] == 'R' &&
                                RecvBuffer[12] == ' ' && RecvBuffer[13] == 'P' &&
                                RecvBuffer[14] == 'L' && RecvBuffer[15] == 'C' &&
                                RecvBuffer[16] == ']' && RecvBuffer[17] == '\r' &&
                                RecvBuffer[18] == '\n';

                        if (!isGreeting)
                        {
                            // A clear SC bit means no session is open: the reply payload is handed
                            // to OpenSession as the public code, and the marker "session" makes
                            // the catch below restart the request once the session is open.
                            if ((((RecvBuffer[PackByteAddress.OPTIONS] >> PackByteAddress.OPT_SC) & 1) != 1))
                            {
                                byte[] pack = new byte[RecvBuffer.Length - 5];
                                for (int i = 5; i <= RecvBuffer.Length - 1; i++)
                                    pack[i - 5] = RecvBuffer[i];

                                OpenSession(pack);

                                isErrorPacket = true;
                                ErrorExceptionStr = "session";
                            }

                            // The message set last wins, so a missing session combined with an
                            // error answer throws the error text rather than "session".
                            switch (RecvBuffer[PackByteAddress.OPTIONS] & 0x0F)
                            {
                                case AnswerCode.OK:
                                    break;

                                case AnswerCode.ERROR:
                                    ErrorExceptionStr = "DRIVER: Ошибка передачи (код ошибки: 1.6)";
                                    isErrorPacket = true;
                                    break;

                                case AnswerCode.BUSY:
                                    ErrorExceptionStr = "DRIVER: Нет ответа контроллера (код ошибки: 1.7)";
                                    isErrorPacket = true;
                                    break;

                                case AnswerCode.BAD_DATA:
                                    ErrorExceptionStr = "DRIVER: Попытка установить неверное значение (код ошибки: 1.8)";
                                    isErrorPacket = true;
                                    break;

                                default:
                                    ErrorExceptionStr = "DRIVER: Неверный код ответа (код ошибки: 1.9)";
                                    isErrorPacket = true;
                                    break;
                            }
                        }

                        // Payloads of intermediate packets, the bytes after the 5-byte header, are
                        // collected in arrival order.
                        switch ((RecvBuffer[PackByteAddress.OPTIONS] >> PackByteAddress.OPT_FIN) & 0x01)
                        {
                            case FinCode.currPack:
                                byte[] buffer = new byte[RecvBuffer.Length - 5];
                                for (int i = 5; i <= RecvBuffer.Length - 1; i++)
                                    buffer[i - 5] = RecvBuffer[i];
                                recvDatas.Add(buffer);
                                break;
                            case FinCode.lastPack:
                                isLastPack = true;
                                break;
                            default:
                                lowlevel.Close();
                                throw new Exception("DRIVER: Некорректное значение FIN-кода ответа! (код ошибки: 1.10)");

                        }
                    } // while (FIN.....

                    // Errors are raised only after the FIN packet, so all reply packets are read
                    // before a retry.
                    if (isErrorPacket)
                        throw new Exception(ErrorExceptionStr);

                    // The last packet's payload is appended after the intermediate ones; the
                    // result holds one array per reply packet.
                    byte[] buffer1 = new byte[RecvBuffer.Length - 5];
                    for (int i = 5; i <= RecvBuffer.Length - 1; i++)
                        buffer1[i - 5] = RecvBuffer[i];

                    recvDatas.Add(buffer1);

                    byte[][] recvPack = new byte[recvDatas.Count][];
                    for (int i = 0; i < recvDatas.Count; i++)
                    {
                        recvPack[i] = (byte[])recvDatas[i];
                    }

                    return recvPack;
                }
                catch (Exception a)
                {
                    // Errors 1.6, 1.7 and 1.8 are retried up to their limits, and "session"
                    // restarts at once without any limit. Every other exception propagates,
                    // including 1.9, CRC failures and port errors.
                    switch (a.Message)
                    {
                        case "DRIVER: Ошибка передачи (код ошибки: 1.6)":
                            numbOfGennerationRecvFail++;
                            if (numbOfGennerationRecvFail == 5)
                                throw new Exception("DRIVER: Ошибка передачи (код ошибки: 1.6)");
                            break;
                        case "DRIVER: Нет ответа контроллера (код ошибки: 1.7)":
                            numbOfTransmitionFail++;
                            if (numbOfTransmitionFail == 5)
                                throw new Exception("DRIVER: Нет ответа контроллера (код ошибки: 1.7)");
                            break;
                        case "DRIVER: Попытка установить неверное значение (код ошибки: 1.8)":
                            numbOfControllerFail++;
                            if (numbOfControllerFail == 5)
                                throw new Exception("DRIVER: Попытка установить неверное значение (код ошибки: 1.8)");
                            break;
                        case "DRIVER: Некорректный адресат данных в ответе (код ошибки: 1.12)":
                            throw new Exception("DRIVER: Некорректный адресат данных в ответе (код ошибки: 1.12)");
                        case "DRIVER: Некорректное значение FIN-кода ответа! (код ошибки: 1.10)":
                            throw new Exception("DRIVER: Некорректное значение FIN-кода ответа! (код ошибки: 1.10)");
                        case "DRIVER: Некорректно малая длина ответа (код ошибки: 1.11)":
                            throw new Exception("DRIVER: Некорректно малая длина ответа (код ошибки: 1.11)");
                        case "ok":
                        case "session":
                            break;
                        default:
                            throw a;
                    }
                }
            }
        }

        /// <summary>
        /// Запись в контроллер массива блоков байт.
        /// </summary>
        /// <param name="interfaceAddress"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="fieldAddress"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        bool SetBytes(int interfaceAddress, int deviceAddress, int fieldAddress, byte[][] data)
        {
            // Each block is sent as its own write request to the same addresses, with FIN clear on
            // all but the last; a failing block throws and the remaining blocks are not sent.
            for (int i = 0; i < data.Length; i++)
            {
                if ((i + 1) == data.Length)
                    Request(PackGenerate(deviceAddress, fieldAddress, FunctionCode.write, SessionCode.open, FinCode.lastPack, data[i]));
                else
                    Request(PackGenerate(deviceAddress, fieldAddress, FunctionCode.write, SessionCode.open, FinCode.currPack, data[i]));
            }

            return true;
        }

        /// <summary>
        /// Запрос массива байт из контроллера.
        /// </summary>
        /// <param name="interfaceAddress"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="fieldAddress"></param>
        /// <returns></returns>
        byte[][] GetBytes(int interfaceAddress, int deviceAddress, int fieldAddress)
        {
            // A read sends a single zero byte as payload; the reply may arrive in several packets,
            // returned as one array each.
            return Request(PackGenerate(deviceAddress, fieldAddress, FunctionCode.read, SessionCode.open, FinCode.lastPack, new byte[1]));
        }

        /// <summary>
        /// Отправка массива байт в контроллер и получение ответа.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="numbBytes"></param>
        /// <returns></returns>
        private byte[] SendAndGetBytesArray(byte[] data, int numbBytes)
        {
            // Only the first numbBytes bytes of data are sent, so data must be at least that long.
            byte[] newData = new byte[numbBytes];
            for (int i = 0; i < numbBytes; i++)
                newData[i] = data[i];

            // DA is 0xFFFF, and FA puts the high nibble of numbBytes into bits 8–11 and the low
            // nibble into bits 0–3. For example, 0x23 gives 0x203, sent as FA bytes 0x02 and 0x03.
            // Only the first reply packet is returned.
            var result = Request(PackGenerate(0xFFFF, (((numbBytes & 0xF0) << 4) + (numbBytes & 0x0F)), FunctionCode.read, SessionCode.open, FinCode.lastPack, newData));

            return result[0];

        }

        /// <summary>
        /// Открытие сессии
        /// </summary>
        /// <returns></returns>
        bool OpenSession(byte[] PublicCode)
        {
            int numbOfGennerationRecvFail = 0;//кол-во попыток по разным ошибкам
            int numbOfTransmitionFail = 0;
            int numbOfOtherErrorFail = 0;

            while (true)
            {
                // The hash is rebuilt on each pass, since a rejection replaces both PublicCode and
                // UserPassword.
                byte[] data = new byte[UserPassword.Length];
                for (int i = 0; i < UserPassword.Length; i++)
                {
                    // A byte-wise sum that wraps modulo 256, so 200 + 100 gives 44; PublicCode
                    // must be at least as long as the password.
                    data[i] = (byte)(UserPassword[i] + PublicCode[i]);
                }

                var MD5 = System.Security.Cryptography.MD5.Create();
                // MD5 yields 16 bytes, sent as the payload of a session-open write to addresses 0
                // and 0.
                data = MD5.ComputeHash(data);

                byte[] pack = PackGenerate(0, 0, FunctionCode.write, SessionCode.open, FinCode.lastPack, data);
                bool isRequestRight = false;
                byte[] recvBuf;

                try
                {
                    if (PLC_SPIDER_API._PlcInterface == 'u')
                        lowlevel.DisposePort();

                    lowlevel.sendData(pack);
                    recvBuf = RecvPack();
                }
                catch (Exception ex)
                {
                    lowlevel.Close();
                    throw ex;
                }

                // Bit 0x10 is the SC bit; when it is clear the hash was rejected. The reply
                // payload then becomes the new public code and a new password is requested before
                // the next try, and this path has no retry limit.
                if ((recvBuf[PackByteAddress.OPTIONS] & 0x10) != 0x10)
                {
                    PublicCode = new byte[recvBuf.Length - 5];
                    for (int i = 5; i <= recvBuf.Length - 1; i++)
                        PublicCode[i - 5] = recvBuf[i];

                    UserPassword = (byte[])ChangePasswordMethod().Clone();
                }
                else
                {
                    switch (recvBuf[PackByteAddress.OPTIONS] & 0x0F)
                    {
                        case AnswerCode.OK:
                            isRequestRight = true;
                            break;
                        case AnswerCode.ERROR:
                            numbOfGennerationRecvFail++;
                            if (numbOfGennerationRecvFail >= 5)
                                throw new Exception("DRIVER: Ошибка передачи (код ошибки: 1.6)");
                            break;
                        case AnswerCode.BUSY:
                            numbOfTransmitionFail++;
                            if (numbOfTransmitionFail >= 5)
                            {
                                throw new Exception("DRIVER: Нет ответа контроллера (код ошибки: 1.7)");
                            }
                            // BUSY waits 500 ms before the next attempt, while ERROR retries at
                            // once.
                            System.Threading.Thread.Sleep(500);
                            break;
                        case AnswerCode.BAD_DATA:
                            lowlevel.Close();
                            throw new Exception("DRIVER: Попытка установить неверное значение (код ошибки: 1.8)");

                        default:
                            numbOfOtherErrorFail++;
                            if (numbOfOtherErrorFail == 5)
                            {
                                lowlevel.Close();
                                throw new Exception("DRIVER: Неверный код ответа (код ошибки: 1.9)");
                            }
                            break;
                    }

                    // Only an OK answer with the SC bit set leaves the loop.
                    if (isRequestRight)
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Закрытие сессии.
        /// </summary>
        /// <returns></returns>
        public bool CloseSession()
        {
            int numbOfGennerationRecvFail = 0;//кол-во попыток по разным ошибкам
            int numbOfTransmitionFail = 0;
            int numbOfOtherErrorFail = 0;

            // A session close is a write with SC clear and a one-byte zero payload to addresses 0
            // and 0; the same packet is resent on each retry.
            byte[] data = new byte[1];
            byte[] pack = PackGenerate(0, 0, FunctionCode.write, SessionCode.close, FinCode.lastPack, data);
            bool isRequestRight = false;

            do
            {
                byte[] recvBuf;
                try
                {
                    if(PLC_SPIDER_API._PlcInterface == 'u')
                        lowlevel.DisposePort();

                    lowlevel.sendData(pack);
                    recvBuf = RecvPack();
                }
                catch (Exception ex)
                {
                    lowlevel.Close();
                    throw ex;
                }

                // A reply that still has the SC bit set means the session stayed open, which fails
                // at once without a retry.
                if ((recvBuf[PackByteAddress.OPTIONS] & 0x10) == 0x10)
                    throw new Exception("Сессия не закрылась!!!");

                switch (recvBuf[PackByteAddress.OPTIONS] & 0x0F)
                {
                    case AnswerCode.OK:
                        isRequestRight = true;
                        break;
                    case AnswerCode.ERROR:
                        numbOfGennerationRecvFail++;
                        if (numbOfGennerationRecvFail >= 5)
                            throw new Exception("DRIVER: Ошибка передачи (код ошибки: 1.6)");
                        break;
                    case AnswerCode.BUSY:
                        numbOfTransmitionFail++;
                        if (numbOfTransmitionFail >= 5)
                        {
                            throw new Exception("DRIVER: Нет ответа контроллера (код ошибки: 1.7)");
                        }
                        System.Threading.Thread.Sleep(500);
                        break;
                    case AnswerCode.BAD_DATA:
                        lowlevel.Close();
                        throw new Exception("DRIVER: Попытка установить неверное значение (код ошибки: 1.8)");

                    default:
                        numbOfOtherErrorFail++;
                        if (numbOfOtherErrorFail == 5)
                        {
                            lowlevel.Close();
                            throw new Exception("DRIVER: Неверный код ответа (код ошибки: 1.9)");
                        }
                        break;
                }

            } while (!isRequestRight);

            // The port is closed once the controller answers OK.
            lowlevel.Close();
            return true;
        }

        /// <summary>
        /// Установка значения
        /// </summary>
        /// <param name="interfaceAddress"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="fieldAddress"></param>
        /// <param name="value"></param>
        public void SetValue(int interfaceAddress, int deviceAddress, int fieldAddress, byte[][] value)
        {
            try
            {
                // Any failure closes the port before the exception is rethrown, as in the other
                // public request methods.
                SetBytes(interfaceAddress, deviceAddress, fieldAddress, value);
            }
            catch (Exception a)
            {
                lowlevel.Close();
                throw a;
            }
        }

        /// <summary>
        /// Запрос целочисленного значения параметра контроллера
        /// </summary>
        /// <param name="interfaceAddress"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="fieldAddress"></param>
        /// <returns></returns>
        public int GetIntValue(int interfaceAddress, int deviceAddress, int fieldAddress)
        {
            byte[][] buffer;
            try
            {
                buffer = GetBytes(interfaceAddress, deviceAddress, fieldAddress);
            }
            catch (Exception a)
            {
                lowlevel.Close();
                throw a;
            }

            // A big-endian 32-bit integer from the first four payload bytes of the first packet:
            // {0x00, 0x00, 0x01, 0x2C} gives 300, and a first byte of 0x80 or more gives a
            // negative result.
            int result = 0;
            result |= buffer[0][0] << 24;
            result |= (buffer[0][1] << 16) & 0x00FF0000;
            result |= (buffer[0][2] << 8) & 0x0000FF00;
            result |= buffer[0][3] & 0x000000FF;

            return result;
        }

        /// <summary>
        /// Sends the first numbBytes bytes of data as a raw read request and returns the first
        /// reply packet's payload; on failure the port is closed.
        /// </summary>
        public byte[] GetSomeVars(byte[] data, int numbBytes)
        {
            try
            {
                return SendAndGetBytesArray(data, numbBytes);
            }
            catch (Exception ex)
            {
                lowlevel.Close();
                throw ex;
            }
        }

        /// <summary>
        /// Запрос величины DateTime из контроллера в указанной области памяти.
        /// </summary>
        /// <param name="interfaceAddress"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="fieldAddress"></param>
        /// <returns></returns>
        public DateTime GetDateTimeValue(int interfaceAddress, int deviceAddress, int fieldAddress)
        {
            byte[][] buffer;
            DateTime result = new DateTime();
            try
            {
                buffer = GetBytes(interfaceAddress, deviceAddress, fieldAddress);
                // Payload layout is day, month, years after 2000, hour, minute and second.
                // Out-of-range values make the DateTime constructor throw, which closes the port
                // just like a transport error.
                result = new DateTime(2000 + buffer[0][2], buffer[0][1], buffer[0][0], buffer[0][3], buffer[0][4], buffer[0][5]);
            }
            catch (Exception a)
            {
                lowlevel.Close();
                throw a;
            }
            return result;
        }

        /// <summary>
        /// Запрос вещественного значения параметра контроллера.
        /// </summary>
        /// <param name="interfaceAddress"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="fieldAddress"></param>
        /// <returns></returns>
        public double GetFltValue(int interfaceAddress, int deviceAddress, int fieldAddress)
        {
            byte[][] buffer;
            try
            {
                buffer = GetBytes(interfaceAddress, deviceAddress, fieldAddress);
            }
            catch (Exception a)
            {
                lowlevel.Close();
                throw a;
            }

            byte[] fltbuffer = new byte[4];

            // The controller sends the float most significant byte first; reversing gives the byte
            // order BitConverter.ToSingle expects on a little-endian machine, so 3F 80 00 00
            // becomes 1.0.
            fltbuffer[0] = buffer[0][3];
            fltbuffer[1] = buffer[0][2];
            fltbuffer[2] = buffer[0][1];
            fltbuffer[3] = buffer[0][0];

            return BitConverter.ToSingle(fltbuffer, 0);
        }

        /// <summary>
        /// Запись данных из файла в контроллер в указанную область памяти.
        /// </summary>
        /// <param name="interfaceAddress"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="fieldAddress"></param>
        /// <param name="filePath"></param>
        public void SetFile(int interfaceAddress, int deviceAddress, int fieldAddress, string filePath)
        {
            System.IO.FileStream fil;
            try
            {
                fil = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            }
            catch
            {
                throw new Exception("DRIVER: Ошибка доступа к файлу (код ошибки: 1.15) " + filePath);
            }
            ArrayList buffer1 = new ArrayList();

            // Same split as ToByte(string): a 600-byte file gives blocks of 245, 245 and 110
            // bytes, and a size that is an exact multiple of 245 ends in an empty block.
            for (int i = 0; i < fil.Length / maxDataLength + 1; i++)
            {
                byte[] temp;
                if (fil.Length - maxDataLength * i < maxDataLength)
                {
                    temp = new byte[fil.Length % maxDataLength];
                    fil.Read(temp, 0, Convert.ToInt32(fil.Length % maxDataLength));
                }
                else
                {
                    temp = new byte[maxDataLength];
                    fil.Read(temp, 0, maxDataLength);
                }
                buffer1.Add(temp);
            }

            byte[][] buffer = new byte[buffer1.Count][];
            for (int i = 0; i < buffer1.Count; i++)
            {
                buffer[i] = (byte[])buffer1[i];
            }

            try
            {
                SetBytes(interfaceAddress, deviceAddress, fieldAddress, buffer);
            }
            catch (Exception a)
            {
                // On failure both the port and the file are closed before rethrowing.
                lowlevel.Close();
                fil.Close();
                throw a;
            }
            fil.Close();
        }

        /// <summary>
        /// Чтение данных из памяти контроллера и запись в файл.
        /// </summary>
        /// <param name="interfaceAddress"></param>
        /// <param name="deviceAddress"></param>
        /// <param name="fieldAddress"></param>
        /// <param name="filePath"></param>
        public void GetFile(int interfaceAddress, int deviceAddress, int fieldAddress, string filePath)
        {
            System.IO.FileStream fil;
            try
            {
                // FileMode.Create overwrites an existing file; if the file cannot be created the
                // port is closed.
                fil = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            }
            catch
            {
                lowlevel.Close();
                throw new Exception("DRIVER: Ошибка создания файла (код ошибки: 1.16)");
            }

            byte[][] buffer;
            try
            {
                buffer = GetBytes(interfaceAddress, deviceAddress, fieldAddress);
            }
            catch (Exception a)
            {
                fil.Close();
                lowlevel.Close();
                throw a;
            }

            // Reply packets are written in arrival order, so the file is the concatenation of
            // their payloads.
            for (int i = 0; i < buffer.Length; i++)
            {
                fil.Write(buffer[i], 0, buffer[i].Length);
            }

            fil.Close();
        }
    }
}
