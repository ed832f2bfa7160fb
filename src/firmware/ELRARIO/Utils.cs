/*
 * Copies one delimiter-separated field of a byte array into a cleared caller buffer, returning 1
 * when the field ends at the delimiter, CR or LF.
 */
using System;

namespace ELRARIO
{
    class Utils
    {
        public static int getField(byte[] inBytes, byte inToken, int desiredField, ref byte[] returnField)
        {
            int field = 0;
            int returnIndex = 0;
            bool bStartCopy = false;

            System.Array.Clear(returnField, 0, returnField.Length);

            for (int i = 0; i < inBytes.Length; i++)
            {
                // Fields count from 0. For example, "A,BC,D\r" with ',' and field 1 copies "BC"
                // and returns at the second comma. Bytes beyond returnField's length are dropped.
                if (inBytes[i] == inToken && !bStartCopy)
                    field++;
                else if (field == desiredField)
                {
                    bStartCopy = true;
                    if (inBytes[i] == inToken || inBytes[i] == 0x0A || inBytes[i] == 0x0D )//LF for Smartconnect, TERMINATING CHARACTERS?
                        return 1;
                    if (returnIndex < returnField.Length)
                    {
                        returnField[returnIndex] = inBytes[i];
                        returnIndex++;
                    }
                }
            }
            return 0;
        }
    }
}
