/*
 * Frames outgoing byte arrays with SLIP and sends them through a level1_port. Framing puts an END
 * byte on each side and replaces any END or ESC inside the data with a two-byte escape. Incoming
 * data is unframed back into a plain payload. PLC_SPIDER_API._PlcInterface picks the source: for
 * 'u' bytes are pulled one at a time from the port, and for 'l', 's' and 'p' they are read from
 * the shared receivedLanData buffer. That buffer is read from cntReceivedLanBytes on, and the
 * counter is left at the closing END of each returned frame. level3_driver owns an instance and
 * calls these methods for every packet, after Init has opened the port.
 */
namespace spiderprotocol
{
    using System;
    using System.Collections;

    /// <summary>
    /// Класс, выполняющий всю работу по реализации протокола SLIP и низкоуровневый
    ///  обмен данными через COM-порт.
    /// </summary>
    public class level2_slip
    {
        /// <summary>
        /// SLIP control bytes: END delimits a frame and ESC starts a two-byte escape, whose second
        /// byte is ESC_END for a data END or ESC_ESC for a data ESC.
        /// </summary>
        public static class code
        {
            public const byte END = 0xC0;
            public const byte ESC = 0xDB;

            public const byte ESC_END = 0xDC;
            public const byte ESC_ESC = 0xDD;
        }
        DateTime startTime;

        /// <summary>
        /// Port object through which every byte of the 'u' interface is sent and read; it is
        /// created with this instance and opened by Init.
        /// </summary>
        level1_port lowlevel;
        /// <summary>
        /// Конструктор
        /// </summary>
        public level2_slip()
        {
            lowlevel = new level1_port();
        }

        /// <summary>
        /// Инициализация объекта. Открытие и настройка COM-порта.
        /// </summary>
        /// <param name="_portNum">номер COM-порта</param>
        public void Init(int _portNum)
        {
            lowlevel.Init(_portNum);
        }

        /// <summary>
        /// Закрывает COM-порт.
        /// </summary>
        public void Close()
        {
            lowlevel.ClosePort();
        }

        /// <summary>
        /// Очищает буфер порта.
        /// </summary>
        public void DisposePort()
        {
            // level3_driver calls this right before each send on the 'u' interface, so the reply
            // read afterwards is parsed from a cleared buffer.
            lowlevel.FreePortBuffer();
        }

        /// <summary>
        /// Отправляет массив байтов:
        /// 1. Вставка ESC-последовательностей
        /// 2. Вставка кода конца кадра (END)
        /// 3. Отправка данных в порт
        /// </summary>
        /// <param name="buffer">Массив байтов</param>
        /// <returns></returns>
        public bool sendData(byte[] buffer)
        {
            byte[] newData;

            try
            {
                ArrayList aBuffer = new ArrayList();

                // The frame opens with END as well as closing with it; recvData ignores everything
                // before the first END it sees, so bytes left on the line ahead of this frame are
                // not mixed into the payload.
                aBuffer.Add(code.END);

                for (int i = 0; i < buffer.Length; i++)
                {
                    // For data {0x01, 0xC0, 0xDB} the frame becomes C0 01 DB DC DB DD C0: the data
                    // END turns into ESC ESC_END and the data ESC into ESC ESC_ESC, so neither can
                    // be mistaken for a delimiter.
                    switch (buffer[i])
                    {
                        case code.END:
                            aBuffer.Add(code.ESC);
                            aBuffer.Add(code.ESC_END);
                            break;
                        case code.ESC:
                            aBuffer.Add(code.ESC);
                            aBuffer.Add(code.ESC_ESC);
                            break;
                        default:
                            aBuffer.Add(buffer[i]);
                            break;
                    }
                }

                aBuffer.Add(code.END);

                // The ArrayList holds boxed bytes, so each element is converted back with
                // Convert.ToByte; any failure while building the frame surfaces as error 1.5.
                newData = new byte[aBuffer.Count];
                for (int i = 0; i < newData.Length; i++)
                {
                    newData[i] = Convert.ToByte(aBuffer[i]);
                }
            }
            catch
            {
                throw new Exception("SLIP: Ошибка преобразования данных в кадр (код ошибки: 1.5)");
            }

            try
            {
                // Port errors are passed up unchanged; true is returned only after the send call
                // came back without an exception.
                lowlevel.SendData(newData);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return true;
        }

        /// <summary>
        /// Принимает массив данных
        /// Приём осуществялется до тех пор, пока не будет встречен код конца кадра (кода END), либо таймаут.
        /// Все ESC-последовательности в принятых данных заменяются на исходные значения.
        /// </summary>
        /// <returns>Принятый массив</returns>
        public byte[] recvData()
        {
            byte temp;
            ArrayList recvData = new ArrayList();

            bool isFirstByteRead = false;
            int numbBytesBeforeFrame = 0;

            // For the 'u' interface bytes come one at a time from the port. The loop ends by
            // returning a frame, by throwing 1.4 once 100 bytes arrived before any frame start, or
            // by an exception from RecvData.
            if (PLC_SPIDER_API._PlcInterface == 'u')
            {
                while (true)
                {
                    startTime = DateTime.Now;
                    try
                    {
                        temp = lowlevel.RecvData();
                    }
                    catch (Exception ex) { throw ex; }

                    switch (temp)
                    {
                        // An END with nothing collected opens a frame, which also absorbs repeated
                        // END bytes; an END after payload bytes closes it, and the payload is
                        // returned without the END delimiters.
                        case code.END:
                            if (recvData.Count > 0)  // если хоть что то принялось
                            {
                                byte[] buffer = new byte[recvData.Count];
                                for (int i = 0; i < buffer.Length; i++)
                                {
                                    buffer[i] = Convert.ToByte(recvData[i]);
                                }

                                return buffer;
                            }
                            else
                            {
                                isFirstByteRead = true;
                            }
                            break;
                        case code.ESC:
                            {
                                // An ESC before the opening END counts as noise, like any other
                                // byte there.
                                if (!isFirstByteRead)
                                {
                                    numbBytesBeforeFrame++;
                                    break;
                                }

                                try
                                {
                                    // The escape's second byte is read immediately; ESC_END maps
                                    // to END, ESC_ESC maps to ESC, and any other value is stored
                                    // as received.
                                    temp = lowlevel.RecvData();
                                }
                                catch (Exception ex)
                                {
                                    throw ex;
                                }

                                switch (temp)
                                {
                                    case code.ESC_END:
                                        temp = code.END;
                                        break;
                                    case code.ESC_ESC:
                                        temp = code.ESC;
                                        break;
                                }
                                recvData.Add(temp);
                            }
                            break;
                        default:
                            if (!isFirstByteRead)
                            {
                                numbBytesBeforeFrame++;
                                break;
                            }
                            else
                            {
                                recvData.Add(temp);
                            }
                            break;
                    }
                    // Only bytes before the frame start raise this count, so the limit of 100
                    // applies to leading noise, not to payload length.
                    if (numbBytesBeforeFrame == 100)
                        break;
                }
                throw new Exception("SLIP: Приняты некорректные данные (код ошибки: 1.4)");
            }

            // For these interfaces the frame is parsed from PLC_SPIDER_API.receivedLanData,
            // starting at cntReceivedLanBytes and stopping before numbReceivedLanBytes.
            if (PLC_SPIDER_API._PlcInterface == 'l' || PLC_SPIDER_API._PlcInterface == 's' || PLC_SPIDER_API._PlcInterface == 'p')
            {
                int indx = 0;
                indx = PLC_SPIDER_API.cntReceivedLanBytes;
                for (; indx < PLC_SPIDER_API.numbReceivedLanBytes; indx++)
                {
                    try
                    {
                        temp = PLC_SPIDER_API.receivedLanData[indx];
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                    switch (temp)
                    {
                        case code.END:
                            if (recvData.Count > 0)
                            {
                                byte[] buffer = new byte[recvData.Count];
                                for (int i = 0; i < buffer.Length; i++)
                                {
                                    buffer[i] = Convert.ToByte(recvData[i]);
                                }

                                // Storing the index of the closing END makes the next call start
                                // there; with nothing collected that END just opens the next
                                // frame. Example: buffer C0 01 C0 C0 02 C0 returns {0x01} with the
                                // counter at 2, and the next call returns {0x02}.
                                PLC_SPIDER_API.cntReceivedLanBytes = indx;

                                return buffer;
                            }
                            else
                            {
                                isFirstByteRead = true;
                            }
                            break;
                        case code.ESC:
                            {
                                if (!isFirstByteRead)
                                {
                                    numbBytesBeforeFrame++;
                                    continue;
                                }

                                try
                                {
                                    // The escape's second byte is taken from the next position,
                                    // and indx is advanced past it so the for loop does not read
                                    // it again.
                                    indx++;
                                    temp = PLC_SPIDER_API.receivedLanData[indx];
                                }
                                catch (Exception ex)
                                {
                                    throw ex;
                                }

                                switch (temp)
                                {
                                    case code.ESC_END:
                                        temp = code.END;
                                        break;
                                    case code.ESC_ESC:
                                        temp = code.ESC;
                                        break;
                                }
                                recvData.Add(temp);
                            }
                            break;
                        default:
                            if (!isFirstByteRead)
                            {
                                numbBytesBeforeFrame++;
                            }
                            else
                            {
                                recvData.Add(temp);
                            }
                            break;
                    }
                }
            }

            // Reached when the LAN buffer holds no complete frame, or when the interface code
            // matches neither branch; this one-byte result is shorter than two bytes, so
            // level3_driver.RecvPack rejects it with error 1.13.
            var buffer1 = new byte[1];
            buffer1[0] = 0x00;
            return buffer1; 
        }
    }
}
