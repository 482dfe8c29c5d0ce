// Пример: ПЛК SPIDER по LAN ('l') - системное время, целая переменная, файл информации.
// dotnet run --project example -- <адрес ПЛК:порт> <адрес ПК:порт> <пароль>
using System;
using System.IO;
using System.Text;
using spiderprotocol;

class Example
{
    static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("usage: dotnet run --project example -- <PLC address:port> <PC address:port> <password>");
            return;
        }
        // Each address is split at ':' into host and port text, and element 1 is parsed as the
        // port number.
        string[] plcAddress = args[0].Split(':');
        string[] pcAddress = args[1].Split(':');

        PLC_SPIDER_API plc = new PLC_SPIDER_API();
        plc.PlcInterface = 'l';
        plc.PlcIpAddress = plcAddress[0];
        plc.PlcIpPort = int.Parse(plcAddress[1]);
        plc.PCIpAddress = pcAddress[0];
        plc.PCIpPort = int.Parse(pcAddress[1]);
        plc.PlcTimeWaitAnswer = 1;
        plc.PlcNumberTryConnection = 3;
        plc.Password = Encoding.ASCII.GetBytes(args[2]);
        // The callback supplies a replacement password when one is refused; at end of input
        // ReadLine gives null, which is passed back unchanged.
        plc.ChangePasswordMethod = () =>
        {
            Console.Write("Password refused; another password: ");
            string password = Console.ReadLine();
            return password == null ? null : Encoding.ASCII.GetBytes(password);
        };

        DateTime now = DateTime.Now;
        // Arguments are evaluated left to right, so each call runs before ErrorMessage is read,
        // and the printed message belongs to that call.
        Console.WriteLine("SetSysTime({0}): {1}, {2}", now, plc.SetSysTime(now), plc.ErrorMessage);
        Console.WriteLine("GetSysTime: {0}, {1}", plc.GetSysTime(), plc.ErrorMessage);
        // The value is written to variable 100 and then read back, so the next line shows whether
        // 12345 arrived.
        Console.WriteLine("SetSpiderIntVar(100, 12345): {0}, {1}", plc.SetSpiderIntVar(100, 12345), plc.ErrorMessage);
        Console.WriteLine("GetSpiderIntVar(100): {0}, {1}", plc.GetSpiderIntVar(100), plc.ErrorMessage);

        // GetInfo writes into a file path, so an empty temporary file is created, printed as text
        // and then deleted.
        string infoFile = Path.GetTempFileName();
        Console.WriteLine("GetInfo: {0}, {1}", plc.GetInfo(infoFile), plc.ErrorMessage);
        Console.WriteLine(File.ReadAllText(infoFile));
        File.Delete(infoFile);

        plc.Close();
    }
}
