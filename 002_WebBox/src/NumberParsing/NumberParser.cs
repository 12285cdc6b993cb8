/*
 * Turns text into numbers without throwing: a failed parse yields a default, the int variants
 * parse as double and truncate, and BcdToDecimal unpacks four BCD digits from a 16-bit value.
 */
using System;

namespace NumberParsing
{
    class NumberParser
    {
        public static Random SharedRandom = new Random((int)DateTime.Now.Ticks);

        public static double ParseDouble(string str_l) { return ParseDoubleOrDefault(str_l, 0.0); }

        public static double ParseDoubleOrDefault(string str_l, double default_l)
        {
            double ret_l = 0;
            try { ret_l = double.Parse(str_l); }
            catch { ret_l = default_l; }
            return ret_l;
        }

        public static float ParseFloat(string str_l) { return ParseFloatOrDefault(str_l, 0.0f); }

        public static float ParseFloatOrDefault(string str_l, float default_l)
        {
            float ret_l = 0;
            try { ret_l = float.Parse(str_l); }
            catch { ret_l = default_l; }
            return ret_l;
        }

        /// <summary>
        /// The cast truncates toward zero, so "3.9" gives 3 and "-3.9" gives -3.
        /// </summary>
        public static int ParseInt(string str_l) { return (int)ParseDouble(str_l); }

        public static int ParseIntOrDefault(string str_l, int default_l) { return (int)ParseDoubleOrDefault(str_l, default_l); }

        public static int BcdToDecimal(ushort val_l)
        {
            // Each nibble is one decimal digit, lowest first: 0x1234 gives 4 + 30 + 200 + 1000 =
            // 1234. Nibbles above 9 are not rejected, so 0x00A0 gives 100.
            int ret_l = (val_l & 0x000F) + (((val_l >> 4) & 0x000F) * 10) + (((val_l >> 8) & 0x000F) * 100) + (((val_l >> 12) & 0x000F) * 1000);
            return ret_l;
        }
    }
}
