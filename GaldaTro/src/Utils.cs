/*
 * Static helpers that turn text into unsigned numbers, returning 0 for any text that cannot be
 * parsed, and that swap the byte order of a 32-bit value.
 */
using System;

namespace GaldaTro
{
    public class Utils
    {
        /// <summary>
        /// "0x1F" gives 31 and "42" gives 42, but "1F" gives 0, so 0 also means failure.
        /// </summary>
        public static uint ConvertHex(string s)
        {
            uint ret = 0;
            try
            {
                if (s.StartsWith("0x") || s.StartsWith("0X"))
                    ret = Convert.ToUInt32(s.Substring(2), 16);
                else
                    ret = uint.Parse(s);
            }
            catch (Exception)
            {
                ret = 0;
            }
            return ret;
        }

        public static uint ConvertDec(string s)
        {
            uint ret = 0;
            try
            {
                ret = uint.Parse(s);
            }
            catch (Exception)
            {
                ret = 0;
            }
            return ret;
        }

        /// <summary>
        /// Byte swap: 0x12345678 becomes 0x78563412.
        /// </summary>
        public static uint Reverse(uint u)
        {
            return (u << 24) & 0xff000000 |
                   (u << 8) & 0x00ff0000 |
                   (u >> 8) & 0x0000ff00 |
                   (u >> 24) & 0x000000ff;
        }

    }
}
