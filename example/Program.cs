// The library's one example: logs in over a serial line and runs each job of PosixSession once.
// dotnet run --project example -- PORT USER PASSWORD SEND-FILE GET-FILE LOCAL-DIR
using System;
using System.IO.Ports;
using ELRARIO.PosixClient;

SerialPort sp = new SerialPort(args[0], 115200);
sp.Open();

PosixSession session = new PosixSession(sp);
session.Username = args[1];
session.Password = args[2];

int code = session.Login();
Console.WriteLine("Login " + code);
if (code != 0)
{
    return 1;
}
Console.WriteLine("SendCommand " + session.SendCommand("ls\r"));
Console.WriteLine("Broadcast " + session.Broadcast("hello from ELRARIO"));
Console.WriteLine("ZModemSendTransaction " + session.ZModemSendTransaction(args[3]));
Console.WriteLine("ZModemReceiveTransaction " + session.ZModemReceiveTransaction(args[4], args[5]));
Console.WriteLine("Logout " + session.Logout());
Console.WriteLine("CheckForPrompt " + session.CheckForPrompt());
sp.Close();
return 0;
