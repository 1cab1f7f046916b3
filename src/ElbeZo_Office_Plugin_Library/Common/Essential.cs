using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class Essential
    {
        /// <summary>The culture name in which the job's numbers and currency are written (Jobs.CardNumberFormatMode),
        /// the current culture's name when the job has none.</summary>
        public static string GetCardNumberFormatMode(string jobId)
        {
            var row = SqlCeHelper._ReadOne("SELECT TOP 1 CardNumberFormatMode FROM Jobs WHERE JobID = " + Utils.ConvertToInt(jobId));
            var mode = row == null ? "" : Utils.ConvertToString(row[0]).Trim();
            return mode.Length > 0 ? mode : CultureInfo.CurrentCulture.Name;
        }

        public static string GetCurrencySymbol(string cardMode)
        {
            return GetCardCulture(cardMode).NumberFormat.CurrencySymbol;
        }

        /// <summary>Field name to label in the culture, labels of its neutral culture filling the gaps.</summary>
        public static Dictionary<string, string> GetLanguageInfos(CultureInfo culture)
        {
            culture = culture ?? CultureInfo.CurrentUICulture;
            var neutral = culture.IsNeutralCulture ? culture : culture.Parent;
            var labels = new Dictionary<string, string>();
            var rows = LookupHelper.GetTableFromQuery("SELECT FieldName, Culture, Label FROM fieldlabels WHERE Culture IN ("
                + TypeConversion.SqlConvertString(culture.Name) + ", " + TypeConversion.SqlConvertString(neutral.Name) + ")", "fieldlabels");
            foreach (DataRow row in rows.Rows)
            {
                var fieldName = Utils.ConvertToString(row[0]);
                if (Utils.ConvertToString(row[1]) == culture.Name || !labels.ContainsKey(fieldName))
                {
                    labels[fieldName] = Utils.ConvertToString(row[2]);
                }
            }
            return labels;
        }

        public static bool IsMacroExcel(string reportTemplateId)
        {
            var row = SqlCeHelper._ReadOne("SELECT TOP 1 IsMacro FROM ReportTemplates WHERE ReportTemplateID = " + Utils.ConvertToInt(reportTemplateId));
            return row != null && Utils.ConvertToBoolean(row[0]);
        }

        /// <summary>True when the server answers "GET ping" within a few seconds.</summary>
        public static bool IsNetworkConnected()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(Settings.ServerUrl + "ping");
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The culture of a card mode; the current culture when the mode names none.</summary>
        internal static CultureInfo GetCardCulture(string cardMode)
        {
            try
            {
                return string.IsNullOrWhiteSpace(cardMode) ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfo(cardMode.Trim());
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.CurrentCulture;
            }
        }

        /// <summary>Reads a number written in the card mode's culture, ignoring currency symbols and grouping;
        /// a value with % is read as a percentage (12.5% is 0.125).</summary>
        internal static bool TryParseCardNumber(string text, string cardMode, out decimal number)
        {
            var culture = GetCardCulture(cardMode);
            var plain = (text ?? "").Replace(culture.NumberFormat.CurrencySymbol, "");
            var percent = plain.Contains("%");
            plain = new string(plain.Where(c => c != '%' && char.GetUnicodeCategory(c) != UnicodeCategory.CurrencySymbol).ToArray()).Trim();
            if (!decimal.TryParse(plain, NumberStyles.Currency | NumberStyles.AllowExponent, culture, out number))
            {
                return false;
            }
            number = percent ? number / 100 : number;
            return true;
        }
    }
}
