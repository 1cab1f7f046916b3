using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Dialogs.Conflicts;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Finds the fields whose document text differs from the stored value, and lets the user choose.</summary>
    public class ConflictFinder
    {
        private readonly List<KeyValuePair<FieldBase, string>> _conflicts = new List<KeyValuePair<FieldBase, string>>();

        /// <summary>Compares by the field's data type: numbers (the document's in the card culture), dates as dates, booleans as
        /// booleans, anything else as trimmed text.</summary>
        public static bool IsConflict(string docText, string storedValue, FieldBase field, string cardMode)
        {
            var doc = (docText ?? "").Trim();
            var stored = (storedValue ?? "").Trim();
            // Checked before the empty test, so an empty side and a filled side are both converted
            // to booleans rather than counting as a conflict by length.
            if (field.BaseDataType == "Boolean" || field.DataType == "CheckBox")
            {
                return Utils.ConvertToBoolean(doc) != Utils.ConvertToBoolean(stored);
            }
            // When one side is empty, there is a conflict only if the other is not; two empty
            // sides never conflict.
            if (doc.Length == 0 || stored.Length == 0)
            {
                return doc.Length != stored.Length;
            }
            switch (field.DataType)
            {
                case "Date":
                case "DateTime":
                case "ExactDateTime":
                    if (TryParseDate(doc, cardMode, out var docDate) && TryParseDate(stored, cardMode, out var storedDate))
                    {
                        // Date compares whole days, the other types whole minutes, so 10:15:05 and
                        // 10:15:59 on the same day match as DateTime.
                        var unit = field.DataType == "Date" ? TimeSpan.TicksPerDay : TimeSpan.TicksPerMinute;
                        return docDate.Ticks / unit != storedDate.Ticks / unit;
                    }
                    // When either side is not a date, the trimmed texts are compared.
                    break;
                case "Number":
                case "Currency":
                case "Percentage":
                    return IsNumberConflict(doc, stored, cardMode);
                default:
                    if (field.BaseDataType == "Number")
                    {
                        return IsNumberConflict(doc, stored, cardMode);
                    }
                    break;
            }
            return doc != stored;
        }

        /// <summary>Collects the field when the text of its cell conflicts with its stored value.</summary>
        public void FindConflict(string cellText, FieldBase field, string cardMode)
        {
            // Only the first conflicting cell of a field is collected; later cells of the same
            // field are not compared.
            if (_conflicts.All(c => c.Key != field) && IsConflict(cellText, field.Value, field, cardMode))
            {
                _conflicts.Add(new KeyValuePair<FieldBase, string>(field, cellText));
            }
        }

        /// <summary>Shows the collected conflicts (no window when there are none) and returns the fields whose
        /// stored value wins; the collection starts again empty.</summary>
        public IEnumerable<FieldBase> TriggerWindow(string jobId, int hwnd)
        {
            var storedWins = new List<FieldBase>();
            if (_conflicts.Count == 0)
            {
                return storedWins;
            }
            var rows = _conflicts.Select(c => new[] { c.Key.DisplayName ?? c.Key.FieldName, c.Value, c.Key.Value }).ToList();
            using (var window = new ConflictWindow("Job " + jobId + ": values that differ from the stored ones", rows))
            {
                if (window.ShowDialog() == DialogResult.OK)
                {
                    // KeepStored follows the order of rows, which is the order of _conflicts. On
                    // cancel no stored value wins.
                    storedWins.AddRange(_conflicts.Where((c, i) => window.KeepStored[i]).Select(c => c.Key));
                }
            }
            // Cleared whether the dialog was confirmed or cancelled.
            _conflicts.Clear();
            return storedWins;
        }

        // the stored side is kept invariantly (BackgroundUpdate), the document side is written in the card culture
        private static bool IsNumberConflict(string doc, string stored, string cardMode)
        {
            if (Essential.TryParseCardNumber(doc, cardMode, out var docNumber)
                && decimal.TryParse(stored, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var storedNumber))
            {
                return docNumber != storedNumber;
            }
            // When either side is not a number, the trimmed texts are compared.
            return doc != stored;
        }

        /// <summary>An OA date number, or a date written in the card culture or invariantly ("12 Mar 2024", "2024-03-12").</summary>
        private static bool TryParseDate(string text, string cardMode, out DateTime date)
        {
            date = DateTime.MinValue;
            // Any invariant number is read as an OA date first, so "45000" is a serial day and
            // never goes to the culture parse.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var oaDate))
            {
                // DateTime.FromOADate throws outside this range, so such a number is reported as
                // no date.
                if (oaDate <= -657435 || oaDate >= 2958466)
                {
                    return false;
                }
                date = DateTime.FromOADate(oaDate);
                return true;
            }
            return DateTime.TryParse(text, Essential.GetCardCulture(cardMode), DateTimeStyles.AllowWhiteSpaces, out date)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
        }
    }
}
