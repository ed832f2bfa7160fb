// Stand-in for the bits of the .NET Micro Framework (Microsoft.SPOT) that the library calls:
// Debug.Print, and the WriteByte that the Micro Framework's SerialPort has as a Stream.
using System;
using System.IO.Ports;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text)
        {
            Console.WriteLine(text);
        }
    }

    public static class SerialPortExtensions
    {
        public static void WriteByte(this SerialPort sp, byte value)
        {
            sp.Write(new byte[] { value }, 0, 1);
        }
    }
}
