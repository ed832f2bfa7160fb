/*
 * Runs a shell session over a serial port. It waits for login, password and command prompts and
 * answers them, sends commands, and starts ZMODEM transfers by launching the remote rz or sz
 * program and then handing the port to a sender or receiver object. All waiting goes through
 * Expect or ExpectEither. Both read bytes one at a time into the shared buff/buffl state and match
 * the accumulated text against one or more strings. Login stops once a command prompt appears; the
 * transfer, Broadcast and Logout methods each begin by waiting for a fresh prompt.
 */
using System;
using System.Text;
using System.IO.Ports;
using Microsoft.SPOT;
using ELRARIO.FileTransfer;

using ELRARIO;

namespace ELRARIO.PosixClient
{
    public class PosixSession
    {

        public enum ERROR : int
        {
            NOLOGIN = -1,
            NOCARRIER = -2,
            NOZMODEM = -3,
            NORESP = -4
        };

        protected const int SUCCESS = 0;

        /// <summary>
        /// MAXLOGINS also limits the number of waits in WaitForPrompt. MAXZMODEM limits how many
        /// times a transfer start is waited for.
        /// </summary>
        protected const ushort MAXLOGINS    =   5;
        protected const ushort MAXCALLS     =   2;
        protected const ushort MAXZMODEM    =   5;
        protected const ushort MAXBUFF      = 1024;
        protected const ushort READTIMEOUT  =   10;

        protected const byte CR = 0x0D; //mosh hates <CR><NULL>
        protected const byte LF = 0x0A;

        /// <summary>
        /// Overwritten by every writeLine, so it only ever holds the bytes of the most recent
        /// message sent.
        /// </summary>
        protected byte[] txbuff;

        protected ushort _callatt;     //number of attempts to dial (avoids infinite looping)
        protected ushort _loginatt;    //number of attempts to login ('')
        protected ushort _zmodematt;   //number of attempts to send ZMODEM ('')

        readonly char[] _trimChars = {(char)CR, (char)LF};

        protected string _username;
        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        protected string _password;
        public string Password
        {
            set { _password = value; }
        }

        string _loginPrompt;
        public string LoginPrompt
        {
            get { return _loginPrompt; }
            set { _loginPrompt = value; }
        }

        string _commandPrompt;
        public string CommandPrompt
        {
            get { return _commandPrompt; }
            set { _commandPrompt = value; }
        }

        string _passwordPrompt;
        public string PasswordPrompt
        {
            get { return _passwordPrompt; }
            set { _passwordPrompt = value; }
        }

        /// <summary>
        /// Number of empty reads Expect and ExpectEither allow; a wait fails once the count exceeds
        /// it, so the default of 10 gives 11 empty reads. It is a field, not a const, so the
        /// ExpectEither overload can change it for one call.
        /// </summary>
        protected ushort MAXERR = 10;
        protected bool bLoggedIn = false;
        /// <summary>
        /// When true, Login sends CR LF before each retry after the first, but only while the
        /// username has not yet been sent in the current round.
        /// </summary>
        protected bool bSendExtraCRLF = true;//mosh

        /// <summary>
        /// Shared by Expect and ExpectEither. Each clears it and resets buffl on entry, so only
        /// bytes from the current wait can match.
        /// </summary>
        protected byte[] buff = new byte[MAXBUFF];
        protected ushort buffl = 0;

        protected SerialPort sp = null;

        /// <summary>
        /// Stores the port without configuring it. The prompt strings start as common shell
        /// defaults and can be changed through the properties before Login.
        /// </summary>
        public PosixSession(SerialPort sPort)
        {
            sp = sPort;
            LoginPrompt = "login:";
            CommandPrompt = "$ ";
            PasswordPrompt = "Password:";
        }        

        public delegate void ExpectedHandler();
        public delegate void ExpectedHandlerWithOutput(string output);

        /*
        * ZMODEM TRANSACTIONS
        */

        public int ZModemSendTransaction(string filename)
        {
            //Enter sender state...
            WaitForPrompt();

            // The rz command is written only once. The loop below repeats only the wait, giving up
            // to MAXZMODEM (5) Expect timeouts before NOZMODEM is returned.
            writeLine("rz -t 50 -B 1024 -w 1024 -r\r");//mosh has -B 1024, beagle needs -B 2048

            _zmodematt = 0;
            while (_zmodematt < MAXZMODEM)
            {
                if (Expect("*\x18", delegate() { Debug.Print("GOT ZMODEM ZRINIT"); }) < 0)
                { _zmodematt++; }
                else
                    break;
            }

            if (_zmodematt >= MAXZMODEM)
                return (int) ERROR.NOZMODEM;

            // doTasks is called until it returns false. SUCCESS is returned without checking how
            // the transfer ended.
            ZmodemSender zms = new ZmodemSender(sp, filename);

            while (zms.doTasks());
           
            return SUCCESS;
        }

        public int ZModemReceiveTransaction(string remotefilename, string localdirectory)
        {
            int response = 0;

            WaitForPrompt();

            _zmodematt = 0;
            while (_zmodematt < MAXZMODEM)
            {
                // Unlike the send path, the sz command is written again on every attempt.
                writeLine("sz " + remotefilename + "\r\n");

                if ((response = Expect("*\x18", delegate() { Debug.Print("GOT ZMODEM ZRQINIT"); })) < 0)
                { _zmodematt++; }
                else
                    break;
            }

            // After MAXZMODEM failed waits, response holds the last Expect result (-1 for a
            // timeout, -2 for a full buffer) and is returned unchanged.
            if (response < 0)
                return response;

            ZmodemReceiver zmr = new ZmodemReceiver(sp, true);
            // Set before the first doTasks call so the receiver has the local directory from its
            // first step.
            zmr.filePrefix = localdirectory;
            while (zmr.doTasks());

            return SUCCESS;
        }

        public int Logout()
        {
            if (!WaitForPrompt())
                return (int) ERROR.NORESP;

            Debug.Print("Logging Out.");
            // The exit command is written without waiting for any reply, and bLoggedIn is cleared
            // regardless of the outcome.
            writeLine ("exit \r\n");
            bLoggedIn = false;

            return SUCCESS;
        }

        public int Broadcast(string msg)
        {
            if (!WaitForPrompt())
                return (int) ERROR.NORESP;

            StringBuilder command = new StringBuilder("broadcast ");
            // Stripping CR and LF from both ends stops a caller's own line ending from adding an
            // empty line before the appended CRLF. Line breaks inside the message stay.
            command.Append(msg.Trim(_trimChars));
            command.Append("\r\n");

            Debug.Print("Broadcasting Message: " + command);

            writeLine (command.ToString());

            return SUCCESS;
        }

        /// <summary>
        /// Sends CR LF to draw a prompt, then waits up to MAXLOGINS (5) times, sending another CR
        /// LF after each failed wait. It returns false only after all five waits fail.
        /// </summary>
        private bool WaitForPrompt()
        {
            writeCRLF();

            int response = 0;
            ushort attempt = 0;

            while (attempt < MAXLOGINS)
            {
                if ((response = Expect(CommandPrompt, delegate() { Debug.Print("GOT PROMPT"); })) < 0)
                {
                    attempt++;
                    writeCRLF();
                }
                else
                    break;
            }

            if (attempt >= MAXLOGINS)
                return false;

            return true;
            
        }

        protected void writeLine(string msg)
        {
            txbuff = UTF8Encoding.UTF8.GetBytes(msg);
            sp.Write(txbuff, 0, txbuff.Length);
            Debug.Print("Sending:::");
            Debug.Print(msg);
        }

        protected void writeCRLF()
        {

            sp.WriteByte(CR);
            sp.WriteByte(LF);
        }

        public int CheckForPrompt ()
        {
            writeCRLF();

            // NO CARRIER is listed first. If both strings complete on the same byte, ExpectEither
            // returns 0 and the dropped connection wins.
            switch (ExpectEither("NO CARRIER", CommandPrompt))
            {
                case 0:// no carrier
                    Debug.Print("Connection Dropped");
                    return (int) ERROR.NOCARRIER;
                case 1:
                    Debug.Print("GOT CONSOLE PROMPT, LOGGED IN.");
                    bLoggedIn = true;
                    return SUCCESS;
                default: return (int) ERROR.NORESP;
            }
        }

        /// <summary>
        /// The indexes in queryList are the case labels of the switch below, so the array order
        /// must match them. _loginatt counts username sends and failed waits but not password
        /// prompts. For example, a login prompt, then a password prompt, then a timeout leaves it
        /// at 2. If bLoggedIn is already true, the loop is skipped and SUCCESS is returned without
        /// reading.
        /// </summary>
        public int Login()
        {
            bool sentLogin =false;
            int response = 0;
            _loginatt = 0;

            string [] queryList = new string[4];
            queryList[0] = "NO CARRIER";
            queryList[1] = LoginPrompt; 
            queryList[2] = PasswordPrompt;
            queryList[3] = CommandPrompt;

            while (_loginatt < MAXLOGINS && !bLoggedIn)
            {
                // Sends CR LF only on retries, and only before the username has been sent, so the
                // remote side prints a fresh login prompt.
                if (!sentLogin && bSendExtraCRLF && _loginatt > 0)
                {
                    writeCRLF();
                    Debug.Print("SENDING CR LF");
                }

                switch (response = ExpectEither(queryList))
                {
                    case 0:// no carrier
                        Debug.Print("Connection Dropped");
                        return (int) ERROR.NOCARRIER;
                    case 1:// got login prompt, sent login, expecting password
                        sentLogin = true;
                        Debug.Print("LOGIN PROMPT RECEIVED");
                        Debug.Print("Sending UserName: "+_username);
                        writeLine(_username+"\r");
                        _loginatt++;
                        break;
                    case 2://password received, sent password, expecting console prompt
                        Debug.Print("GOT PASSWORD PROMPT");
                        Debug.Print("Sending Password.");
                        writeLine(_password+"\r");
                        break;
                    case 3://bingo!  command prompt!
                        Debug.Print("GOT CONSOLE PROMPT, LOGGED IN.");
                        bLoggedIn = true;
                        break;
                    default://else we've received an error, try again
                        _loginatt++;
                        sentLogin = false;//repeat the login as some embedded computers struggle at startup, and will ignore the initial prompt
                        Debug.Print("LOGIN ERROR: "+response.ToString());
                        break;
                }
            }

            if (!bLoggedIn)
            {
                return (int) PosixSession.ERROR.NOLOGIN;
            }
            return SUCCESS;
        }

        /// <summary>
        /// Reads one byte per readline call, keeps its low 7 bits, appends it to sb, and searches
        /// the whole text after every byte. On a match it discards the unread input, calls handler
        /// and returns 0. It returns -2 after MAXBUFF (1024) bytes without a match, and -1 once
        /// empty reads exceed MAXERR. Received bytes never reset the empty-read count.
        /// </summary>
        public int Expect(string query, ExpectedHandler handler)
        {
            StringBuilder sb= new StringBuilder();

            int timeout = 0;

            buffl = 0;
            System.Array.Clear(buff, 0, MAXBUFF);

            while (true)
            {
                int c = 0;
                // Any result of zero or less is counted toward the timeout instead of being
                // stored.
                if ((c = Zmodem.readline(sp, READTIMEOUT)) > 0)
                {
                    buff[buffl++] = (byte)(c & 0x7F);
                    sb.Append(UTF8Encoding.UTF8.GetChars(buff, buffl - 1, 1));
                }
                else
                    timeout++;

                //check buffer for a match to the query
                if (buffl > 0)
                {
                    if (sb.ToString().IndexOf(query) >= 0)
                    {
                        Debug.Print(sb.ToString());

                        // Dropping the leftover input makes the next wait start after this match
                        // rather than matching old text again. Any bytes that arrived after the
                        // match are lost.
                        if (sp.BytesToRead > 0)
                            sp.DiscardInBuffer();

                        //execute delegate
                        handler();

                        return SUCCESS;
                    }
                }

                //if array is full, return failure
                if (buffl >= MAXBUFF)
                {
                    return -2;
                }

                //timeout and try again
                if (timeout > MAXERR)
                {
                    Debug.Print("MAX Attempts reached, This came in:" + sb.ToString());
                    return -1;
                }
            }
          
        }

         /// <summary>
         /// Swaps MAXERR for the duration of one call, so this wait allows maxattempts + 1 empty
         /// reads, then restores the previous value.
         /// </summary>
         public int ExpectEither(ushort maxattempts, params string[] queries)
        {
            ushort savedMaxErr = MAXERR;
            MAXERR = maxattempts;
            int retVal = ExpectEither(queries);
            MAXERR = savedMaxErr;
            return retVal;
        }

        /*
         * Accepts an arbitrary number of query strings, returns on the first match
         */
        public int ExpectEither(params string [] queries)
        {
            StringBuilder sb = new StringBuilder();
            int timeout = 0;

            buffl = 0;
            System.Array.Clear(buff, 0, MAXBUFF);

            while (true)
            {
                int c = 0;

                if ((c = Zmodem.readline(sp, READTIMEOUT)) > 0)
                {
                    buff[buffl++] = (byte)(c & 0x7F);
                    sb.Append(UTF8Encoding.UTF8.GetChars(buff, buffl - 1, 1));
                }
                else
                    timeout++;

                //check buffer for a match to the query
                if (buffl > 0)
                {
                     // The queries are tested in order after every byte. The string that completes
                     // first wins, and on a tie the lower index wins.
                     for (int i=0; i < queries.Length; i++)
                     {
                        if (sb.ToString().IndexOf(queries[i]) >= 0)
                        {
                            Debug.Print("ExpectEither(): " + sb.ToString());
                            if (sp.BytesToRead > 0)
                                sp.DiscardInBuffer();
                            return i;
                        }
                    }
                }

                //if array is full, return failure
                if (buffl >= MAXBUFF)
                {
                    return -2;
                }

                //timeout and try again
                if (timeout > MAXERR)
                {
                    Debug.Print("MAX Attempts reached, This came in:" + sb.ToString());
                    return -1;
                }
            }
        }

        /// <summary>
        /// No line ending is added, so the command must carry its own. Success only means a prompt
        /// came back; the command's output is discarded, not returned.
        /// </summary>
        public int SendCommand(string command)
        {
            writeLine (command);
            switch (ExpectEither("NO CARRIER", CommandPrompt))
            {
                case 0: 
                    Debug.Print("NO CARRIER RECEIVED");
                    return (int) ERROR.NOCARRIER;
                case 1:
                    return SUCCESS;
                default:
                    return (int) ERROR.NORESP;
            }
        }                
    }
}
