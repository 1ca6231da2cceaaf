using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>
    /// ISO 6346 container-number check.
    /// 3 letters + category letter (U, J or Z) + 7 digits, the last one a
    /// check digit. Letter values are an A=10..Z=38 table skipping multiples of 11
    /// (11,22,33); positional weights are 2^0..2^9.
    /// </summary>
    public static class Iso6346
    {
        public const int Ok         = 0;
        public const int BadShape   = 1;  // not 3 letters + U/J/Z + 7 digits
        public const int BadCheck   = 2;  // pattern fine, digit wrong

        // A=10 ... Z=38, skipping multiples of 11.
        private static readonly int[] LetterValues = {
            10,12,13,14,15,16,17,18,19,20,21,23,24,25,26,27,28,29,30,31,32,34,35,36,37,38
        };

        private static readonly Regex Shape = new Regex(@"^[A-Z]{3}[UJZ][0-9]{7}$");

        // uppercase + strip anything that isn't A-Z0-9
        public static string Normalize(string raw)
        {
            if (raw == null) return "";
            var sb = new StringBuilder(raw.Length);
            // The invariant upper-casing keeps the result independent of culture. Non-ASCII
            // letters are dropped.
            foreach (char ch in raw.ToUpperInvariant())
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
            }
            return sb.ToString();
        }

        // value of each round is (letter-value or digit) << position, sum mod 11, mod 10
        public static int CheckDigit(string first10)
        {
            int sum = 0;
            for (int i = 0; i < 10; i++)
            {
                char ch = first10[i];
                // The caller must pass at least 10 characters, each A-Z or 0-9. Any other
                // character gives a wrong value or an out-of-range index.
                int v = (ch >= 'A' && ch <= 'Z') ? LetterValues[ch - 'A'] : (ch - '0');
                sum += v << i;
            }
            // A remainder of 10 folds to 0, so a sum of 1000 (1000 % 11 = 10) expects check digit
            // 0.
            return (sum % 11) % 10;
        }

        public static int Validate(string raw, out string normalized, out int expected)
        {
            normalized = Normalize(raw);
            // The value -1 means no digit was computed because the shape test failed.
            expected = -1;
            if (!Shape.IsMatch(normalized)) return BadShape;
            expected = CheckDigit(normalized.Substring(0, 10));
            // Comparing a char against an int works because the regex has already proven position
            // 10 is an ASCII digit.
            if (normalized[10] - '0' != expected) return BadCheck;
            return Ok;
        }

        public static string Pretty(string n)
        {
            if (n == null) return "";
            if (n.Length != 11) return n;
            // The code is split 4+6+1, so "ABCU1234567" becomes "ABCU 123456 7".
            return n.Substring(0, 4) + " " + n.Substring(4, 6) + " " + n.Substring(10);
        }
    }
}
