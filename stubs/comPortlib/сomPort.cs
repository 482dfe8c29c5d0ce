// Замена библиотеки comPortlib (stub): последовательный порт, которым пользуется
// level1_port, поверх пакета System.IO.Ports. Только те члены, которые вызывает level1_port.
using System;
using System.IO.Ports;

namespace comPortlib
{
    public class сomPort
    {
        SerialPort serial;

        public int PortNum { get; set; }      //Номер порта: "COM" + N, или COMPORT_PREFIX + N
        public int BaudRate { get; set; }
        public int StopBits { get; set; }     //Как в DCB: 0 - 1, 1 - 1.5, 2 - 2
        public int Parity { get; set; }       //Как в DCB: 0 - нет, 1 - нечет, 2 - чет
        public int ByteSize { get; set; }
        public int ReadTimeout { get; set; }  //мс

        public bool IsOpen
        {
            get { return serial != null && serial.IsOpen; }
        }

        public void Open()
        {
            string prefix = Environment.GetEnvironmentVariable("COMPORT_PREFIX");
            System.IO.Ports.StopBits stopBits = System.IO.Ports.StopBits.One;
            if (StopBits == 1) stopBits = System.IO.Ports.StopBits.OnePointFive;
            if (StopBits == 2) stopBits = System.IO.Ports.StopBits.Two;

            serial = new SerialPort((prefix ?? "COM") + PortNum, BaudRate, (System.IO.Ports.Parity)Parity, ByteSize, stopBits);
            serial.ReadTimeout = ReadTimeout;
            serial.Open();
        }

        public void Close()
        {
            if (serial != null) { serial.Close(); }
        }

        //Принятые за ReadTimeout байты, не более count; пустой массив, если ничего не пришло
        public byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            try
            {
                Array.Resize(ref buffer, serial.Read(buffer, 0, count));
                return buffer;
            }
            catch (TimeoutException)
            {
                return new byte[0];
            }
        }

        public void Write(byte[] buffer)
        {
            serial.Write(buffer, 0, buffer.Length);
        }
    }
}
