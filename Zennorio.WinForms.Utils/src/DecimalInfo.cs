/*
 * Wraps a decimal together with its decimal.GetBits words so its scale (count of digits after the
 * point) and sign can be read straight from the flags word. GetNumDecimalDigits reports either
 * that raw scale or only the fractional digits that are not trailing zeroes. WithDecimalDigitCount
 * rebuilds the value at a chosen scale by working on the unscaled 96-bit integer: it drops digits
 * by truncating toward zero and can pad with zeroes.
 */
namespace Zennorio.WinForms.Utils
{
    using System;

    internal readonly struct DecimalInfo
    {
        internal const int MaxExponent = 28;
        private const int DECIMAL_FLAG_IDX = 3;
        private const int DECIMAL_EXPONENT_MASK = 0x007F0000;
        private const uint DECIMAL_NEG = 0x80000000;
        private readonly int[] bits;

        internal readonly decimal Value;

        internal DecimalInfo(decimal value)
        {
            Value = value;
            bits = decimal.GetBits(value);
        }

        private int Flags => bits[DECIMAL_FLAG_IDX];
        /// <summary>
        /// The scale lives in bits 16 to 23 of the flags word, e.g. 1.2500 is stored as 12500 with
        /// scale 4.
        /// </summary>
        internal byte Exponent => (byte) ((Flags & DECIMAL_EXPONENT_MASK) >> 16);
        internal bool IsNegative => (Flags & DECIMAL_NEG) != 0;

        internal int GetNumDecimalDigits(bool includeTrailingZeroes)
        {
            if (includeTrailingZeroes)
            {
                return Exponent;
            }

            // Counts fractional digits by repeatedly shifting one digit left of the point and
            // dropping the integer part until nothing remains, e.g. 1.2500: 0.25 → 0.5 (1) → 0
            // (2), so 2, while Exponent gives 4.
            decimal x = Math.Abs(Value);
            x -= Math.Truncate(x);
            int count = 0;
            while (x > 0m)
            {
                x *= 10m;
                x -= Math.Truncate(x);
                count++;
            }

            return count;
        }

        private decimal GetRawInteger()
        {
            // The unscaled integer with its sign and scale 0, e.g. 12345 for -1.2345 gives -12345.
            return new decimal(bits[0], bits[1], bits[2], IsNegative, 0);
        }

        internal decimal WithDecimalDigitCount(byte decimalDigits, bool addMissingDigits)
        {
            if (decimalDigits > MaxExponent)
            {
                throw new ArgumentOutOfRangeException(nameof(decimalDigits));
            }

            decimal rawInt = Math.Abs(GetRawInteger());
            int currDecimalDigits = GetNumDecimalDigits(true);

            // Each division drops the last digit toward zero, e.g. 1.2345 to 2 digits: 12345 →
            // 1234 → 123, giving 1.23, not rounded.
            while (currDecimalDigits > decimalDigits)
            {
                rawInt = Math.Truncate(rawInt / 10m);
                currDecimalDigits--;
            }

            if (addMissingDigits)
            {
                // Pads with zeroes, e.g. 1.5 to 3 digits: 15 → 1500 with scale 3, giving 1.500;
                // without addMissingDigits the scale stays 1.
                while (currDecimalDigits < decimalDigits)
                {
                    rawInt *= 10m;
                    currDecimalDigits++;
                }
            }

            int[] rawIntBits = decimal.GetBits(rawInt);
            return new decimal(rawIntBits[0], rawIntBits[1], rawIntBits[2],
                IsNegative, (byte) currDecimalDigits);
        }
    }
}
