/*
 * Converts between byte arrays and hexadecimal text for showing and entering serial data.
 * ByteToHexString writes each byte as "0xHH " and HexStringToBytes strips those prefixes and
 * spaces, so its output parses back to the same bytes. Both helpers map single nibbles through the
 * same digit table.
 */
using System;
using System.Linq;
using System.Text;

namespace As226
{
    public class HexUtil
    {
        private const String HEXSTR = "0123456789ABCDEF";

        public static byte[] HexStringToBytes(String hexString)
        {
            if (hexString == null || hexString.Length == 0)
            {
                return null;
            }

            hexString = hexString.Replace("0x", "");
            hexString = hexString.Replace("0X", "");
            hexString = hexString.Replace(" ", "");
            hexString = hexString.Trim();
            hexString = hexString.ToUpper();
            // An odd trailing digit is dropped by the integer division; for example "0x1A 0x2B"
            // becomes "1A2B" and yields {0x1A, 0x2B}.
            int len = hexString.Length / 2;
            char[] hexChars = hexString.ToCharArray();
            byte[] d = new byte[len];
            for (int i = 0; i < len; i++)
            {
                int pos = i * 2;
                d[i] = (byte)(charToByte(hexChars[pos]) << 4 | charToByte(hexChars[pos + 1]));
            }
            return d;
        }

        public static string ByteToHexString(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < buffer.Length; i++)
            {
                byte high = (byte)((buffer[i] >> 4) & 0x0f);
                byte low = (byte)(buffer[i] & 0x0f);
                sb.Append(string.Format("0x{0}{1} ", byteToHex(high), byteToHex(low)));
            }
            return sb.ToString();
        }

        private static char byteToHex(byte v)
        {
            if (v == 0x0a)
                return 'A';
            if (v == 0x0b)
                return 'B';
            if (v == 0x0c)
                return 'C';
            if (v == 0x0d)
                return 'D';
            if (v == 0x0e)
                return 'E';
            if (v == 0x0f)
                return 'F';
            // Only 0 to 9 reach this line, because callers mask to 4 bits, so the single-digit
            // text is found in the table.
            return HEXSTR[HEXSTR.IndexOf(v.ToString())];
        }

        private static byte charToByte(char c)
        {
            // The table index equals the nibble value because the input was uppercased first.
            return (byte)HEXSTR.IndexOf(c);
        }
    }
}
