using System;
using System.Text;

namespace WelleVia.Utils.Revit
{
    public static class IfcGuid
    {
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        /// <summary>
        /// The 22-character IFC form of a GUID: its 128 bits, read in the order of its text form,
        /// as one character of 2 bits followed by 21 characters of 6 bits.
        /// </summary>
        public static string Format(Guid guid)
        {
            byte[] bytes = Convert.FromHexString(guid.ToString("N"));
            ulong high = 0, low = 0;
            for (int i = 0; i < 8; i++)
            {
                high = (high << 8) | bytes[i];
                low = (low << 8) | bytes[i + 8];
            }

            var result = new StringBuilder(22);
            for (int shift = 126; shift >= 0; shift -= 6)
            {
                result.Append(Alphabet[(int)(BitsAt(high, low, shift) & 0x3F)]);
            }
            return result.ToString();
        }

        /// <summary>
        /// The 128-bit number shifted right by shift bits (its low 64 bits).
        /// </summary>
        private static ulong BitsAt(ulong high, ulong low, int shift)
        {
            if (shift >= 64)
            {
                return high >> (shift - 64);
            }
            if (shift == 0)
            {
                return low;
            }
            return (low >> shift) | (high << (64 - shift));
        }
    }
}
