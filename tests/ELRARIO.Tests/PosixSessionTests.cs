using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using ELRARIO;
using ELRARIO.FileTransfer;
using ELRARIO.PosixClient;
using Xunit;

namespace ELRARIO.Tests
{
    // Each test starts stubs/posix-host.sh in a fresh folder and opens its line
    public class PosixSessionTests : IDisposable
    {
        readonly string home = Directory.CreateTempSubdirectory().FullName;
        readonly Process host;
        readonly SerialPort sp;
        readonly PosixSession session;

        public PosixSessionTests()
        {
            string script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/posix-host.sh");
            host = Process.Start("bash", new[] { script, home + ".tty", home, "elrario", "secret" });
            while (!File.Exists(home + ".tty"))
                Thread.Sleep(50);
            sp = new SerialPort(home + ".tty", 115200);
            sp.Open();
            session = new PosixSession(sp);
            session.Username = "elrario";
        }

        public void Dispose()
        {
            sp.Close();
            host.Kill(true);
        }

        static byte[] everyByte()
        {
            return Enumerable.Range(0, 3000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        }

        // the far end's rz answers 5 KB of text once, so all five tries at its ZRINIT fail
        void failSend()
        {
            Assert.Equal(0, session.SendCommand("rz() { unset -f rz; head -c 5120 /dev/zero | tr '\\0' x; }\r"));
            Assert.Equal((int)PosixSession.ERROR.NOZMODEM, session.ZModemSendTransaction("any"));
        }

        [Fact]
        public void SessionRunsCommandBroadcastsAndLogsOut()
        {
            session.Password = "secret";
            Assert.Equal(0, session.Login());
            Assert.Equal(0, session.SendCommand("touch made\r"));
            Assert.True(File.Exists(Path.Combine(home, "made")));

            Assert.Equal(0, session.Broadcast("hello from ELRARIO"));
            // Logout waits for the prompt that follows the broadcast
            Assert.Equal(0, session.Logout());
            Assert.Equal("hello from ELRARIO", File.ReadAllLines(Path.Combine(home, "broadcast.log")).Last());
            Assert.Equal((int)PosixSession.ERROR.NOCARRIER, session.CheckForPrompt());

            sp.Write("\r");// a new login prompt, which Login waits for before it sends CR LF itself
            Assert.Equal(0, session.Login());
            Assert.Equal(0, session.SendCommand("ls\r"));
        }

        [Fact]
        public void WrongPasswordIsNoLogin()
        {
            session.Password = "wrong";
            Assert.Equal((int)PosixSession.ERROR.NOLOGIN, session.Login());
        }

        [Fact]
        public void SendsFileByZmodem()
        {
            string local = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sent.bin");
            File.WriteAllBytes(local, everyByte());
            session.Password = "secret";
            Assert.Equal(0, session.Login());
            failSend();
            Assert.Equal(0, session.ZModemSendTransaction(local));
            Assert.Equal(everyByte(), File.ReadAllBytes(Path.Combine(home, "sent.bin")));
        }

        [Fact]
        public void FetchesFileByZmodem()
        {
            string local = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(home, "fetched.bin"), everyByte());
            session.Password = "secret";
            Assert.Equal(0, session.Login());
            failSend();
            Assert.Equal(0, session.ZModemReceiveTransaction("fetched.bin", local));
            Assert.Equal(everyByte(), File.ReadAllBytes(Path.Combine(local, "fetched.bin")));

            // a ZRINIT without CANFC32: sz sends CRC-16 frames
            string local16 = Directory.CreateTempSubdirectory().FullName;
            sp.Write("sz fetched.bin\r");
            ZmodemReceiver zmr = new ZmodemReceiver(sp, false);
            zmr.filePrefix = local16;
            while (zmr.doTasks());
            Assert.Equal(everyByte(), File.ReadAllBytes(Path.Combine(local16, "fetched.bin")));
        }

        [Fact]
        public void GetFieldTakesTheFieldAskedForUpToTokenOrLineEnd()
        {
            byte[] field = new byte[8];
            Assert.Equal(1, Utils.getField(Encoding.ASCII.GetBytes("a,bc,d"), (byte)',', 1, ref field));
            Assert.Equal("bc", Encoding.ASCII.GetString(field).TrimEnd('\0'));

            Assert.Equal(1, Utils.getField(Encoding.ASCII.GetBytes("a,d\r\nx"), (byte)',', 1, ref field));
            Assert.Equal("d", Encoding.ASCII.GetString(field).TrimEnd('\0'));
        }
    }
}
