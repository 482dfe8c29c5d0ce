using System;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;

namespace spiderprotocol
{
    /// <summary>
    /// Sends requests either over the comPortlib serial port or as UDP frames. UDP replies are
    /// written into PLC_SPIDER_API.receivedLanData.
    /// </summary>
    public class level1_port
    {
        comPortlib.сomPort port = new comPortlib.сomPort();
        int portNum;

        public void Init(int _portNum)
        {
            portNum = _portNum;
        }

        public void ClosePort()
        {
            if (port.IsOpen) { port.Close(); }
        }

        bool Connect()
        {
            try
            {
                // The port is closed first so the settings below take effect on the fresh open.
                if (port.IsOpen) { port.Close(); } //Если порт уже открыт, - закроем

                port.PortNum = portNum;                          //Номер порта
                port.BaudRate = 115200;                             //Скорость
                port.StopBits = 0;      //Кол-во стоп-битов (-0, 0(none), 1, 1.5, 2
                port.Parity = 0;        //Кол-во битов четности (0-нет, 1-нечет, 2-чет)
                port.ByteSize = 8;                                  //Количество битов в байте
                port.ReadTimeout = 5; 
                port.Open();                                        //Пробуем открыть порт
            }
            catch
            {
                // The port is left closed after a failed open, so later calls will try Connect
                // again.
                port.Close();
                throw new Exception("PORT: Ошибка соединения (код ошибки: 1.1)");
            }
            return true;
        }

        //Сброс порта
        public void ResetPort()
        {
            port.Close();
            Connect();
        }

        //Очистка буфера приемника
        public void FreePortBuffer()
        {
            if (!port.IsOpen) { Connect(); }

            try
            {
                byte[] tmp;
                do
                {
                    // This reads until one read returns nothing within ReadTimeout, discarding
                    // everything already buffered.
                    tmp = port.Read(1);
                } while (tmp.Length > 0);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //Отправка данных
        public bool SendData(byte[] sendBuffer)
        {
            // Only interface 'u' uses the serial port. 'l', 's' and 'p' go over UDP.
            if (PLC_SPIDER_API._PlcInterface == 'u')
            {
                if (!port.IsOpen) { Connect(); }

                try
                {
                    port.Write(sendBuffer);
                }
                catch
                {
                    ResetPort();
                    throw new Exception("PORT: Ошибка отправки данных (код ошибки: 1.2)");
                }
            }

            if (PLC_SPIDER_API._PlcInterface == 'l' || PLC_SPIDER_API._PlcInterface == 's' || PLC_SPIDER_API._PlcInterface == 'p')
            {
                byte[] dataToSend;
                // The transaction bytes are taken before the counter is incremented, and every
                // reply below is matched against them. Only the low 16 bits of the counter reach
                // the frame.
                byte TransactionIdentifierHiByte = (byte)((PLC_SPIDER_API.modbusIdTransaction >> 8) & 0xFF);
                byte TransactionIdentifierLoByte = (byte)((PLC_SPIDER_API.modbusIdTransaction >> 0) & 0xFF);
                PLC_SPIDER_API.modbusIdTransaction++;
                // The length field is the payload plus 4. For example, a 13-byte buffer gives 17,
                // so bytes 4-5 are 0x00, 0x11.
                UInt16 lengthHiLoByte = (UInt16)(sendBuffer.Length + 4);

                // The 10-byte header is followed by the payload. Interfaces other than 'l' also
                // get 18 trailing bytes: 16 from _AccountMD5 and 2 marker bytes.
                if (PLC_SPIDER_API._PlcInterface == 'l')
                    dataToSend = new byte[sendBuffer.Length + 8 + 2];
                else
                    dataToSend = new byte[sendBuffer.Length + 8 + 2 + 18];

                dataToSend[0] = TransactionIdentifierHiByte;  //Доп. данные для протокола Modbus TCP
                dataToSend[1] = TransactionIdentifierLoByte;
                dataToSend[2] = 0;
                if (PLC_SPIDER_API._PlcInterface == 'l')
                    dataToSend[3] = 0;  
                else
                    dataToSend[3] = 0x4D; //Доп. данные для протокола IP
                dataToSend[4] = (byte)((lengthHiLoByte >> 8) & 0xFF);
                dataToSend[5] = (byte)((lengthHiLoByte >> 0) & 0xFF);
                dataToSend[6] = 0x01;
                dataToSend[7] = 0x00;
                dataToSend[8] = 0x00;
                dataToSend[9] = 0x00;

                for (int i = 0; i < sendBuffer.Length; i++)
                    dataToSend[i + 10] = sendBuffer[i];

                int timerWait = 0;
                // This 13-byte request extends the single-reply receive timeout by 5000 ms. The
                // multi-packet path does not use timerWait.
                if (sendBuffer.Length == 13 && sendBuffer[1] == 0x00 && sendBuffer[2] == 0x00 && sendBuffer[3] == 0x00 && sendBuffer[4] == 0x02 && sendBuffer[5] == 0x70 && sendBuffer[6] == 0x00 && sendBuffer[7] == 0x00 && sendBuffer[8] == 0x00 && sendBuffer[9] == 0x04) //SOFT START
                    timerWait = 5000;

                if (PLC_SPIDER_API._PlcInterface != 'l')
                {
                    int j = sendBuffer.Length + 10;
                    for (int i = 0; i < 16; i++, j++)
                        dataToSend[j] = PLC_SPIDER_API._AccountMD5[i];
                    dataToSend[j + 0] = 0x55;
                    if (PLC_SPIDER_API._PlcInterface == 'p')
                        dataToSend[j + 1] = 0x50;
                    else
                        dataToSend[j + 1] = 0x53;
                }

                // A length of 20 can occur only for interface 'l' (10 payload bytes), since the
                // others add 18 bytes. Byte 12 is sendBuffer[2].
                if ((dataToSend.Length == (20)) && (dataToSend[13] == 5) && (dataToSend[14] == 0xDA))
                    dataToSend[12] = 0;
                if ((dataToSend.Length == (21)) && (dataToSend[13] == 5) && (dataToSend[14] == 0xDB))
                    dataToSend[12] = 0;

                int iPortPLC = PLC_SPIDER_API._PlcIpPort;
                string sIpAddrPLC = PLC_SPIDER_API._PlcIpAddress;
                int iPortPC = PLC_SPIDER_API._PCIpPort;
                string sIpAddrPC = PLC_SPIDER_API._PCIpAddress;

                // Function codes 0x00, 0x16 and 0x0A..0x13 in sendBuffer[4] use the multi-packet
                // exchange. Every other code expects one reply. sendBuffer must hold at least 5
                // bytes.
                if ((sendBuffer[4] == 0x00) || (sendBuffer[4] == 0x16) || ((sendBuffer[4] >= 0x0A) && (sendBuffer[4] <= 0x13)))
                {
                    byte[,] receivedLanDatas = new byte[PLC_SPIDER_API.SIZESTR, PLC_SPIDER_API.SIZECOL];
                    int packetNumber = 0, packetCount = 0, readLength = 0;
                    byte[] readData = new byte[2048];

                    Boolean bExit;
                    do
                    {
                        //Номер пакета
                        if (packetNumber == 0)
                        {
                            // The first request carries packet number 0xFFFF. Its reply gives the
                            // total count in bytes 8-9 and is stored in row 0. For example, a
                            // count of 3 then requests packets 2 and 3 into rows 1 and 2. A count
                            // of 1 ends after a single exchange.
                            dataToSend[8] = 0xFF;
                            dataToSend[9] = 0xFF;
                        }
                        else
                        {
                            dataToSend[8] = (byte)((packetNumber >> 8) & 0xFF);
                            dataToSend[9] = (byte)((packetNumber >> 0) & 0xFF);
                        }

                        bExit = true;
                        for (int i = 0; i < PLC_SPIDER_API._PlcNumberTryConnection; i++)
                        {
                            Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                            clientSocket.SendTimeout = 1000;
                            // ReceiveTimeout is in milliseconds, hence the factor of 1000.
                            clientSocket.ReceiveTimeout = PLC_SPIDER_API._PlcTimeWaitAnswer * 1000;
                            IPEndPoint localEP = new IPEndPoint(IPAddress.Parse(sIpAddrPC), iPortPC);
                            EndPoint plcEP = new IPEndPoint(IPAddress.Parse(sIpAddrPLC), iPortPLC);
                            try
                            {
                                // Each try binds the same local PC port. Closing the socket in
                                // finally lets the next try bind it again.
                                clientSocket.Bind(localEP);

                                //send
                                clientSocket.SendTo(dataToSend, plcEP);

                                //recv
                                bool firstPacketStored = false;
                                while (true)
                                {
                                    // If more datagrams are already queued, the loop keeps
                                    // reading, so only the last queued one is examined.
                                    readLength = clientSocket.ReceiveFrom(readData, ref plcEP);
                                    if (clientSocket.Available > 0)
                                        continue;

                                    // For the non-'l' interfaces the 18-byte trailer is excluded
                                    // from the length, but only when the reply is longer than 18
                                    // bytes.
                                    if (PLC_SPIDER_API._PlcInterface != 'l')
                                        if (readLength > 18)
                                            readLength -= 18;

                                    int prN = readData[8] * 256 + readData[9];
                                    if (packetNumber == 0)
                                    {
                                        if ((readData[0] == TransactionIdentifierHiByte) && (readData[1] == TransactionIdentifierLoByte) && (prN != 0))
                                        {
                                            // The count is capped at SIZESTR rows, which keeps
                                            // packetNumber - 1 inside receivedLanDatas.
                                            packetCount = Math.Min(prN, receivedLanDatas.GetLength(0));
                                            packetNumber = 1;
                                            if (readLength > PLC_SPIDER_API.SIZECOL) readLength = PLC_SPIDER_API.SIZECOL;
                                            for (int j = 0; j < readLength; j++)
                                                receivedLanDatas[0, j] = readData[j];
                                            firstPacketStored = true;
                                            break;
                                        }
                                    }
                                    else
                                        if ((readData[0] == TransactionIdentifierHiByte) && (readData[1] == TransactionIdentifierLoByte) && (prN == packetNumber))
                                        break;
                                }

                                if (!firstPacketStored && packetNumber <= PLC_SPIDER_API.SIZESTR)
                                {
                                    if (readLength > PLC_SPIDER_API.SIZECOL) readLength = PLC_SPIDER_API.SIZECOL;
                                    for (int j = 0; j < readLength; j++)
                                        receivedLanDatas[packetNumber - 1, j] = readData[j];
                                }
                                bExit = false;
                                // Setting i to the try limit ends the retry loop after a success.
                                // bExit stays true only if every try threw.
                                i = PLC_SPIDER_API._PlcNumberTryConnection;
                            }
                            catch (SocketException e)
                            {
                                Console.WriteLine("{0} Exception caught.", e.Message);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("{0} Exception caught.", e.Message);
                            }
                            finally
                            {
                                clientSocket.Close();
                            }
                        }
                        if (bExit)
                            throw new Exception("PORT: Ошибка приема данных, таймаут истек (код ошибки: 1.3)");

                        packetNumber++;
                    } while (packetNumber <= packetCount);

                    //Сделаем все одним пакетом
                    int idx = 0;
                    int lanCapacity = PLC_SPIDER_API.receivedLanData.Length;
                    // Each packet is rebuilt as 0xC0 followed by bytes from index 11 up to and
                    // including the first 0xC0. Index 11 skips the 10-byte header and the first
                    // payload byte. Copying stops when receivedLanData is full.
                    for (int i = 0; i < packetCount && i < receivedLanDatas.GetLength(0) && idx < lanCapacity; i++)
                    {
                        PLC_SPIDER_API.receivedLanData[idx++] = 0xC0;
                        for (int j = 11; j < PLC_SPIDER_API.SIZECOL && idx < lanCapacity; j++)
                        {
                            PLC_SPIDER_API.receivedLanData[idx++] = receivedLanDatas[i, j];
                            if (receivedLanDatas[i, j] == 0xC0) break;
                        }
                    }
                    PLC_SPIDER_API.numbReceivedLanBytes = idx;
                    // The read position is reset so the new data is consumed from its start.
                    PLC_SPIDER_API.cntReceivedLanBytes = 0;
                }
                else
                { //Одиночные
                    for (int i = 0; i < PLC_SPIDER_API._PlcNumberTryConnection; i++)
                    {
                        Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        clientSocket.SendTimeout = 1000;
                        clientSocket.ReceiveTimeout = PLC_SPIDER_API._PlcTimeWaitAnswer * 1000 + timerWait;
                        IPEndPoint localEP = new IPEndPoint(IPAddress.Parse(sIpAddrPC), iPortPC);
                        EndPoint plcEP = new IPEndPoint(IPAddress.Parse(sIpAddrPLC), iPortPLC);
                        int readLength = 0;
                        byte[] readData = new byte[2048];
                        
                        try
                        {
                            clientSocket.Bind(localEP);

                            //send
                            clientSocket.SendTo(dataToSend, plcEP);

                            //recv
                            while (true)
                            {
                                readLength = clientSocket.ReceiveFrom(readData, ref plcEP);
                                if (clientSocket.Available > 0)
                                    continue;

                                if (PLC_SPIDER_API._PlcInterface != 'l')
                                    if (readLength > 18)
                                        readLength -= 18;

                                // A single reply is accepted only if the transaction id matches,
                                // the packet number is 1, and bit 0x20 is set. That bit is read
                                // from byte 15, or from byte 16 when byte 14 is 0xDB. Any other
                                // datagram is skipped and waiting continues until the timeout.
                                if (readData[0] == TransactionIdentifierHiByte)
                                    if (readData[1] == TransactionIdentifierLoByte)
                                        if ((readData[8] * 256 + readData[9]) == 1)
                                            if 
                                            (
                                              ((readData[14] != 0xDB) && ((readData[15] & 0x20) != 0)) 
                                              ||
                                              ((readData[14] == 0xDB) && ((readData[16] & 0x20) != 0))
                                            )
                                                break;
                            }

                            int idx = 0;
                            PLC_SPIDER_API.receivedLanData[idx++] = 0xC0;
                            for (int j = 11; j < readLength && idx < PLC_SPIDER_API.receivedLanData.Length; j++)
                            {
                                PLC_SPIDER_API.receivedLanData[idx++] = readData[j];
                                if (readData[j] == 0xC0) break;
                            }
                            PLC_SPIDER_API.numbReceivedLanBytes = idx;
                            PLC_SPIDER_API.cntReceivedLanBytes = 0;

                            i = PLC_SPIDER_API._PlcNumberTryConnection;
                        }
                        catch
                        {
                            // Failures before the last try are swallowed so the next try can run.
                            // Only the last failure throws, and finally still closes the socket.
                            if (i == PLC_SPIDER_API._PlcNumberTryConnection - 1)
                                throw new Exception("PORT: Ошибка приема данных, таймаут истек (код ошибки: 1.3)");
                        }
                        finally
                        {
                            clientSocket.Close();
                        }
                    }
                }
            }

            return true;
        }

        //Прием данных
        public byte RecvData()
        {
            try
            {
                int timerWait = 0;
                do
                {
                    //если порт не открыт, попробуем его открыть
                    if (!port.IsOpen) { Connect(); }

                    byte[] data = port.Read(1);

                    if (data.Length > 0)
                        return data[0];

                    // This gives up after 150 empty single-byte reads. The port is reset and the
                    // timeout exception is thrown.
                    timerWait++;
                } while (timerWait != 150);

                //Произошла ошибка
                ResetPort();
                throw new Exception("PORT: Ошибка приема данных, таймаут истек (код ошибки: 1.3)");
            }
            catch (Exception e)
            {
                ResetPort();
                throw e;
            }
        }
    }
}
