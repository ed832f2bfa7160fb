using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace ELRARIO.FileTransfer
{
    /*
     * Receives files by ZMODEM from a sender (sz) already started on the far end, into the folder filePrefix
     */
    public class ZmodemReceiver : Zmodem
    {
        public string filePrefix;

        bool canfc32;
        bool inFrame = false;
        FileStream file = null;
        uint pos;
        byte[] rxbuff = new byte[MAXBLOCK];
        int rxbuffl;

        public ZmodemReceiver(SerialPort sPort, bool crc32) : base(sPort)
        {
            canfc32 = crc32;
        }

        /*
         * Reads a data subpacket into rxbuff; returns its frame end, or TIMEOUT, ERROR (a bad CRC among them), GOTCAN
         */
        int getData()
        {
            uint crc = crc32 ? 0xFFFFFFFF : 0;
            int c;
            for (rxbuffl = 0; (c = zdlread()) >= 0 && c <= 0xFF; rxbuffl++)
            {
                if (rxbuffl >= MAXBLOCK)
                    return ERROR;
                rxbuff[rxbuffl] = (byte)c;
                crc = updcrc(crc32, crc, c);
            }
            if (c < 0)
                return c;
            c &= 0xFF;
            return crcOk(crc32, updcrc(crc32, crc, c)) ? c : ERROR;
        }

        bool close()
        {
            if (file != null)
                file.Close();
            file = null;
            return false;
        }

        /*
         * One step: a header, or a subpacket of the frame that goes on, and the answer to it; false once the session is over
         */
        public bool doTasks()
        {
            if (file == null)
                sendHexHeader(ZRINIT, (uint)(CANFDX | CANOVIO | (canfc32 ? CANFC32 : 0)) << 24);

            switch (inFrame ? ZDATA : getHeader())
            {
                case ZRQINIT:
                    return true;
                case ZFILE:
                    if (getData() != ZCRCW)
                        break;
                    byte[] name = new byte[MAXBLOCK];
                    Utils.getField(rxbuff, 0, 0, ref name);
                    close();
                    file = new FileStream(Path.Combine(filePrefix, Path.GetFileName(Encoding.UTF8.GetString(name).TrimEnd('\0'))), FileMode.Create);
                    pos = 0;
                    sendHexHeader(ZRPOS, pos);
                    return true;
                case ZDATA:
                    if (file == null || (!inFrame && rxpos != pos))
                        break;
                    int frameEnd = getData();
                    inFrame = frameEnd == ZCRCG || frameEnd == ZCRCQ;
                    if (frameEnd < 0)
                        break;
                    file.Write(rxbuff, 0, rxbuffl);
                    pos += (uint)rxbuffl;
                    errors = 0;
                    if (frameEnd == ZCRCQ || frameEnd == ZCRCW)
                        sendHexHeader(ZACK, pos);
                    return true;
                case ZEOF:
                    if (rxpos == pos)
                        close();
                    return true;
                case ZFIN:
                    sendHexHeader(ZFIN, 0);
                    readbyte(RXTIMEOUT);//OO
                    readbyte(RXTIMEOUT);
                    return close();
                case GOTCAN:
                    return close();
            }
            if (++errors >= MAXERR)
                return close();
            if (file != null)
                sendHexHeader(ZRPOS, pos);
            return true;
        }
    }
}
