/*
 * Debug helpers that stamp messages with the time elapsed since the class was first used and
 * format bytes as hexadecimal or text; every message ends up in Print(string).
 */
using System;
using System.Linq;
using System.Text;

namespace Selvera.Spectro.BLECommunicator
{
    public static class Debugger
    {
        static DateTime _start = DateTime.Now;

        public static void PrintWithTimeStamp(string text)
        {
            var ts = DateTime.Now.Subtract(_start);
            Print(ts + ", " + ts.Ticks + ", " + text);
        }
        public static void Print(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }

        /// <summary>
        /// Expects an even-length string of hex digits and parses each two-character pair, so
        /// "0AFF" gives {0x0A, 0xFF}; an odd length makes Substring throw on the last pair.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits and a space, so {0x0A, 0xFF} gives "0A FF ";
        /// a null buffer gives an empty string.
        /// </summary>
        public static string ByteArrayToHexString(byte[] buffer)
        {
            string hexAlphabet = "0123456789ABCDEF";
            string message = "";
            if (buffer != null)
            {
                foreach (var digit in buffer)
                    message += (new string(new[] { hexAlphabet[(digit & 0xF0) >> 4], hexAlphabet[digit & 0xF], ' ' }));
            }
            return message;
        }
        public static void Print(string tag, byte[] buffer)
        {
            var ts = DateTime.Now.Subtract(_start);
            PrintWithTimeStamp(ts + ", " + ts.Ticks + ", " + tag + ByteArrayToHexString(buffer));
        }
        public static void Print(string tag, byte[] message, int upto, bool asASCII = false)
        {
            var tagbytes = Encoding.UTF8.GetBytes(tag);
            // upto is raised by the tag's UTF-8 byte count, so the tag bytes are printed ahead of
            // the first upto message bytes.
            Print(tagbytes.Concat(message).ToArray(), tagbytes.Length + upto, asASCII);
        }
        public static void Print(byte[] message, int upto, bool asASCII = false)
        {
            if (asASCII)
            {
                PrintWithTimeStamp(new string(Encoding.UTF8.GetChars(message, 0, upto)));

            }
            else
            {
                string hexAlphabet = "0123456789ABCDEF";
                string full = "";
                // upto must not exceed message.Length or indexing throws; each byte prints as 0xHH
                // followed by a comma.
                for (int i = 0; i < upto; i++)
                    full += new string(new[] { '0', 'x', hexAlphabet[(message[i] & 0xF0) >> 4], hexAlphabet[message[i] & 0xF], ',' });
                PrintWithTimeStamp(full);
            }
        }
        public static void Time(string text, ref DateTime start)
        {
            var ts = DateTime.Now.Subtract(start);
            Int32 totalms = (Int32)ts.TotalMilliseconds;
            PrintWithTimeStamp("Time: " + text + " " + totalms.ToString() + " ms");
            // start is reset to now, so consecutive calls each report the interval since the
            // previous call.
            start = DateTime.Now;
        }
    }
}
