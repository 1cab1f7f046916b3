/*
 * Converts loosely typed values such as database cells and cell text to int, string and bool with
 * the invariant culture, without throwing. It also spells decimals in English words by splitting
 * the whole part into three-digit groups named by scale and reading fractional digits one at a
 * time.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class Utils
    {
        /// <summary>
        /// Indexes 0 to 19, so values below twenty and single digits after the point are looked up
        /// directly.
        /// </summary>
        private static readonly string[] _ones =
        {
            "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve",
            "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
        };

        private static readonly string[] _tens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

        /// <summary>
        /// Indexed by group position from the right: 0 has no name, 1 is Thousand, and so on; ten
        /// entries cover decimal's largest whole part of 29 digits.
        /// </summary>
        private static readonly string[] _scales = { "", " Thousand", " Million", " Billion", " Trillion", " Quadrillion", " Quintillion", " Sextillion", " Septillion", " Octillion" };

        /// <summary>0 for null, empty or unreadable values; decimals are cut to their whole part.</summary>
        public static int ConvertToInt(object value)
        {
            var text = ConvertToString(value).Trim();
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            {
                return number;
            }
            // Falls back to decimal so "12.7" gives 12 and "-3.9" gives -3; values outside the int
            // range give 0.
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var fraction)
                && fraction >= int.MinValue && fraction <= int.MaxValue)
            {
                return (int)decimal.Truncate(fraction);
            }
            return 0;
        }

        public static string ConvertToString(object value)
        {
            // The invariant culture makes a decimal print with "." whatever the machine's culture.
            return value == null || value is DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>True for true, yes, y, or a number other than 0; false for everything else.</summary>
        public static bool ConvertToBoolean(object value)
        {
            var text = ConvertToString(value).Trim().ToLowerInvariant();
            if (text == "true" || text == "yes" || text == "y")
            {
                return true;
            }
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number != 0;
        }

        /// <summary>A check-box value (Yes/No, 1/0, True/False) as "True" or "False".</summary>
        public static string ConvertToYesNoBoolean(string value)
        {
            return ConvertToBoolean(value) ? bool.TrueString : bool.FalseString;
        }

        public static bool CheckList(string item, string hashSeparatedList)
        {
            // Matches whole entries exactly and case-sensitively: "b" is in "a#b#c", but "B" is
            // not; a null item gives false.
            return item != null && (hashSeparatedList ?? "").Split('#').Contains(item);
        }

        /// <summary>The number in English words ("1250000.5" gives "One Million Two Hundred Fifty Thousand Point Five");
        /// "" when the text is not a number.</summary>
        public static string ConvertNumberToWords(string value)
        {
            // The invariant culture is tried first; the current culture is used only when that
            // fails.
            if (!decimal.TryParse((value ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
                && !decimal.TryParse((value ?? "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out number))
            {
                return "";
            }
            // Works on the absolute value split at the point; the sign is added back at the end.
            var digits = Math.Abs(number).ToString(CultureInfo.InvariantCulture).Split('.');
            var whole = decimal.Parse(digits[0], CultureInfo.InvariantCulture);
            var words = whole == 0 ? _ones[0] : "";
            // Trace for 1250000: group 0 is 000 and skipped, group 250 adds "Two Hundred Fifty
            // Thousand", and group 1 prepends "One Million".
            for (var scale = 0; whole > 0; scale++, whole = decimal.Truncate(whole / 1000))
            {
                var group = (int)(whole % 1000);
                if (group > 0)
                {
                    words = (GroupToWords(group) + _scales[scale] + " " + words).Trim();
                }
            }
            // Trailing zeros are dropped, so "2.50" gives "Two Point Five" and "3.00" gives
            // "Three".
            if (digits.Length > 1 && digits[1].TrimEnd('0').Length > 0)
            {
                words += " Point" + string.Concat(digits[1].TrimEnd('0').Select(d => " " + _ones[d - '0']));
            }
            return (number < 0 ? "Minus " : "") + words;
        }

        private static string GroupToWords(int group)
        {
            var words = group >= 100 ? _ones[group / 100] + " Hundred" : "";
            var rest = group % 100;
            if (rest > 0)
            {
                // Below twenty reads from _ones, otherwise tens plus ones: 45 gives "Forty Five"
                // and 305 gives "Three Hundred Five".
                words += (words.Length > 0 ? " " : "") + (rest < 20 ? _ones[rest] : _tens[rest / 10] + (rest % 10 > 0 ? " " + _ones[rest % 10] : ""));
            }
            return words;
        }
    }
}
