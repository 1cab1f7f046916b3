using System.Globalization;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class Extensions
    {
        /// <summary>The number in words; the value is read in the job's card culture.</summary>
        public static string ToWords(this string value, int jobId)
        {
            return Essential.TryParseCardNumber(value, Essential.GetCardNumberFormatMode(jobId.ToString()), out var number)
                ? Utils.ConvertNumberToWords(number.ToString(CultureInfo.InvariantCulture))
                : "";
        }

        public static int ToInt(this string value)
        {
            return Utils.ConvertToInt(value);
        }

        /// <summary>A displayed percentage as the stored fraction ("12.5%" gives "0.125"); other values stay as they are.</summary>
        public static string ToStoredPercentage(this string value)
        {
            var text = (value ?? "").Trim();
            if (!text.EndsWith("%") || !decimal.TryParse(text.TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out var percent))
            {
                return value;
            }
            return (percent / 100).ToString("0.############################", CultureInfo.InvariantCulture);
        }
    }
}
