using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace ELRARIO.FileTransfer
{
    /*
     * Sends one file by ZMODEM to a receiver (rz) already started on the far end
     */
    public class ZmodemSender : Zmodem
    {
        const int INIT = 0, FILE = 1, DATA = 2, FIN = 3;

        int state = INIT;
        byte[] data;
        string name;
        uint pos;
        int blklen = MAXBLOCK;

        public ZmodemSender(SerialPort sPort, string filename) : base(sPort)
        {
            data = File.ReadAllBytes(filename);
            name = Path.GetFileName(filename);
        }

        /*
         * One step: sends what the state asks for and reads the answer; false once the session is over
         */
        public bool doTasks()
        {
            switch (state)
            {
                case INIT:
                    sendHexHeader(ZRQINIT, 0);
                    break;
                case FILE:
                    byte[] info = Encoding.UTF8.GetBytes(name + "\0" + data.Length + "\0");
                    sendBinHeader(ZFILE, 0);
                    sendData(info, 0, info.Length, ZCRCW);
                    break;
                case DATA:
                    int n = Math.Min(blklen, data.Length - (int)pos);
                    sendBinHeader(ZDATA, pos);
                    sendData(data, (int)pos, n, pos + n < data.Length ? ZCRCW : ZCRCE);
                    pos += (uint)n;
                    if (pos == data.Length)
                        sendBinHeader(ZEOF, pos);
                    break;
                case FIN:
                    sendHexHeader(ZFIN, 0);
                    break;
            }

            switch (getHeader())
            {
                case ZRINIT:
                    if (state == INIT)
                    {
                        crc32 = (rxpos >> 24 & CANFC32) != 0;
                        if ((rxpos & 0xFFFF) != 0)
                            blklen = Math.Min(MAXBLOCK, (int)(rxpos & 0xFFFF));
                        state = FILE;
                    }
                    else if (state == DATA && pos == data.Length)
                        state = FIN;
                    return true;
                case ZRPOS:
                case ZACK:
                    pos = rxpos;
                    state = DATA;
                    return true;
                case ZFIN:
                    if (state != FIN)
                        break;
                    sp.Write(new byte[] { (byte)'O', (byte)'O' }, 0, 2);
                    return false;
                case ZSKIP:
                case GOTCAN:
                    return false;
            }
            return ++errors < MAXERR;
        }
    }
}
