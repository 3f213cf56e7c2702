// Stand-in for the Unidecode.NET package (not served by the registry here): only the one call
// that ErrorReportSender makes, turning a string into plain ASCII.
using System.Globalization;
using System.Text;

namespace Unidecode.NET
{
    public static class Unidecoder
    {
        /// <summary>
        /// Returns the text in plain ASCII: accents are dropped from letters (é -> e), the letters
        /// that have no decomposition are spelled out, and any other character becomes '?'.
        /// </summary>
        public static string Unidecode(this string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var result = new StringBuilder(text.Length);
            foreach (char c in text.Normalize(NormalizationForm.FormKD))
            {
                if (c < 128)
                    result.Append(c);
                else if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;
                else
                    result.Append(Spell(c));
            }
            return result.ToString();
        }

        private static string Spell(char c)
        {
            switch (c)
            {
                case 'ß': return "ss";
                case 'æ': return "ae";
                case 'Æ': return "AE";
                case 'œ': return "oe";
                case 'Œ': return "OE";
                case 'ø': return "o";
                case 'Ø': return "O";
                case 'ł': return "l";
                case 'Ł': return "L";
                case 'đ': return "d";
                case 'Đ': return "D";
                case 'þ': return "th";
                case 'Þ': return "TH";
                default: return char.IsWhiteSpace(c) ? " " : "?";
            }
        }
    }
}
