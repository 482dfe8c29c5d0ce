// Заглушка (stub) вместо ПЛК SPIDER, устройства, которого на этих машинах нет. Отвечает на то,
// что посылает драйвер из src/ (см. shared/protocol.md): по UDP (интерфейсы 'l', 's', 'p') и
// через последовательное устройство (интерфейс 'u'). Поля ПЛК - простая память; команды не выполняются.
// Запуск: dotnet run --project stubs/SpiderPlc -- <пароль> <адрес:порт> [путь к последовательному устройству]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using spiderprotocol;

namespace SpiderPlc
{
    public class Plc
    {
        const int maxPackData = 128;   //Данных в одном пакете ответа, не более

        byte[] password;
        byte[] publicCode = RandomNumberGenerator.GetBytes(32);
        bool session;
        Dictionary<int, byte[]> memory = new Dictionary<int, byte[]>();   //(DA, FA) -> значение
        Dictionary<int, List<byte>> pending = new Dictionary<int, List<byte>>();

        public Plc(string password)
        {
            this.password = Encoding.ASCII.GetBytes(password);
            memory[0] = Encoding.ASCII.GetBytes("[SPIDER PLC]\r\nSpiderPlc: stand-in for the device (stubs/SpiderPlc)\r\n");
        }

        static void Main(string[] args)
        {
            Plc plc = new Plc(args[0]);
            plc.StartUdp(IPEndPoint.Parse(args[1]));
            if (args.Length > 2)
                plc.StartSerial(args[2]);
            Console.WriteLine("SPIDER PLC stand-in: UDP " + args[1] + (args.Length > 2 ? ", serial " + args[2] : ""));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Ответ на один пакет запроса: пакеты ответа (с CRC)
        /// </summary>
        public List<byte[]> Answer(byte[] pack)
        {
            lock (this)
            {
                int da = pack[0] * 256 + pack[1];
                int fa = pack[2] * 256 + pack[3];
                bool write = ((pack[4] >> level3_driver.PackByteAddress.OPT_FC) & 1) == 1;
                bool fin = ((pack[4] >> level3_driver.PackByteAddress.OPT_FIN) & 1) == 1;
                bool sc = ((pack[4] >> level3_driver.PackByteAddress.OPT_SC) & 1) == 1;
                byte[] data = pack.Skip(5).Take(pack.Length - 7).ToArray();

                if (!new Crc16().ComputeChecksumBytes(pack.Take(pack.Length - 2).ToArray()).SequenceEqual(pack.Skip(pack.Length - 2)))
                    return Reply(da, fa, session, level3_driver.AnswerCode.ERROR, new byte[0]);

                if (da == 0 && fa == PLC_SPIDER_API.PLK_address.reg_fileInfo && !write)
                    return Reply(da, fa, true, level3_driver.AnswerCode.OK, memory[0]);

                if (!session)
                {
                    session = data.SequenceEqual(SessionKey());
                    if (session)
                        return Reply(da, fa, true, level3_driver.AnswerCode.OK, new byte[0]);
                    publicCode = RandomNumberGenerator.GetBytes(32);
                    return Reply(da, fa, false, level3_driver.AnswerCode.OK, publicCode);
                }

                if (!sc)
                {
                    session = false;
                    return Reply(da, fa, false, level3_driver.AnswerCode.OK, new byte[0]);
                }

                int key = (da << 16) + fa;
                if (write)
                {
                    if (!pending.ContainsKey(key))
                        pending[key] = new List<byte>();
                    pending[key].AddRange(data);
                    if (fin)
                    {
                        memory[key] = pending[key].ToArray();
                        pending.Remove(key);
                    }
                    return Reply(da, fa, true, level3_driver.AnswerCode.OK, new byte[0]);
                }

                if (da == 0xFFFF) //Несколько переменных: список 2-байтовых адресов
                {
                    List<byte> values = new List<byte>();
                    for (int i = 0; i + 1 < data.Length; i += 2)
                        values.AddRange(Value(data[i] * 256 + data[i + 1]).Take(4));
                    return Reply(da, fa, true, level3_driver.AnswerCode.OK, values.ToArray());
                }

                return Reply(da, fa, true, level3_driver.AnswerCode.OK, Value(key));
            }
        }

        byte[] Value(int key)
        {
            return memory.ContainsKey(key) ? memory[key] : new byte[4];
        }

        //MD5 от (пароль[i] + код[i]) с последним выданным публичным кодом
        byte[] SessionKey()
        {
            byte[] data = new byte[password.Length];
            for (int i = 0; i < password.Length; i++)
                data[i] = (byte)(password[i] + publicCode[i]);
            return MD5.HashData(data);
        }

        //Пакеты ответа по maxPackData байт данных, FIN=1 только у последнего
        static List<byte[]> Reply(int da, int fa, bool sc, byte answer, byte[] data)
        {
            List<byte[]> packs = new List<byte[]>();
            int offset = 0;
            do
            {
                int count = Math.Min(maxPackData, data.Length - offset);
                bool fin = offset + count == data.Length;
                List<byte> pack = new List<byte> { (byte)(da >> 8), (byte)da, (byte)(fa >> 8), (byte)fa,
                    (byte)((fin ? 1 << level3_driver.PackByteAddress.OPT_FIN : 0) | (sc ? 1 << level3_driver.PackByteAddress.OPT_SC : 0) | answer) };
                pack.AddRange(data.Skip(offset).Take(count));
                pack.AddRange(new Crc16().ComputeChecksumBytes(pack.ToArray()));
                packs.Add(pack.ToArray());
                offset += count;
            } while (offset < data.Length);
            return packs;
        }

        static byte[] Slip(byte[] pack)
        {
            List<byte> frame = new List<byte> { level2_slip.code.END };
            foreach (byte b in pack)
            {
                if (b == level2_slip.code.END)
                    frame.AddRange(new byte[] { level2_slip.code.ESC, level2_slip.code.ESC_END });
                else if (b == level2_slip.code.ESC)
                    frame.AddRange(new byte[] { level2_slip.code.ESC, level2_slip.code.ESC_ESC });
                else
                    frame.Add(b);
            }
            frame.Add(level2_slip.code.END);
            return frame.ToArray();
        }

        /// <summary>
        /// Прием кадров SLIP: байт за байтом; возвращает пакет, когда кадр закончен, иначе null
        /// </summary>
        class Unslip
        {
            List<byte> frame = new List<byte>();
            bool escape;

            public byte[] Add(byte b)
            {
                if (b == level2_slip.code.END)
                {
                    byte[] pack = frame.Count >= 7 ? frame.ToArray() : null;
                    frame.Clear();
                    return pack;
                }
                if (escape)
                    frame.Add(b == level2_slip.code.ESC_END ? level2_slip.code.END : b == level2_slip.code.ESC_ESC ? level2_slip.code.ESC : b);
                else if (b != level2_slip.code.ESC)
                    frame.Add(b);
                escape = !escape && b == level2_slip.code.ESC;
                return null;
            }
        }

        /// <summary>
        /// UDP: заголовок 10 байт, кадр SLIP, для 's' и 'p' - 18 байт хвоста; номер пакета в байтах 8-9
        /// </summary>
        public void StartUdp(IPEndPoint endPoint)
        {
            UdpClient udp = new UdpClient(endPoint);
            new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] request = udp.Receive(ref from);
                    int tail = request[3] == 0x4D ? 18 : 0;
                    Unslip unslip = new Unslip();
                    byte[] pack = null;
                    for (int i = 10; i < request.Length - tail && pack == null; i++)
                        pack = unslip.Add(request[i]);
                    if (pack == null)
                        continue;

                    List<byte[]> packs = Answer(pack);
                    int number = request[8] * 256 + request[9];
                    int index = (number == 0xFFFF || number == 0) ? 0 : number - 1;
                    if (index >= packs.Count)
                        continue;
                    int given = number == 0xFFFF ? packs.Count : index + 1;

                    List<byte> reply = new List<byte>(request.Take(8)) { (byte)(given >> 8), (byte)given };
                    reply.AddRange(Slip(packs[index]));
                    reply.AddRange(request.Skip(request.Length - tail));
                    udp.Send(reply.ToArray(), reply.Count, from);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Последовательное устройство (один конец пары pty): кадры SLIP в обе стороны
        /// </summary>
        public void StartSerial(string path)
        {
            FileStream port = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            new Thread(() =>
            {
                Unslip unslip = new Unslip();
                byte[] buffer = new byte[1024];
                int length;
                while ((length = Read(port, buffer)) > 0)
                {
                    for (int i = 0; i < length; i++)
                    {
                        byte[] pack = unslip.Add(buffer[i]);
                        if (pack == null)
                            continue;
                        byte[] reply = Answer(pack).SelectMany(Slip).ToArray();
                        port.Write(reply, 0, reply.Length);
                        port.Flush();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        //Чтение из последовательного устройства; 0, когда другой конец закрыт
        static int Read(FileStream port, byte[] buffer)
        {
            try
            {
                return port.Read(buffer, 0, buffer.Length);
            }
            catch (IOException)
            {
                return 0;
            }
        }
    }
}
