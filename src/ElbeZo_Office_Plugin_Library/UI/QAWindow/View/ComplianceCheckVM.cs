/*
 * Checks every field of one job and keeps the findings sorted by name. A finding is a field that
 * has controls but an empty value, or a value that does not parse as the field's data type.
 * Numbers and dates are parsed with the job's card-number format mode from Essential; dates also
 * fall back to the invariant culture. The other methods pass on to the attached tree panel's
 * TreePanelModel, and each does nothing while no panel or model is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.QAWindow.View
{
    /// <summary>
    /// QA of a job: a field placed in the report with no value, and a value that does not fit the field's data type.
    /// </summary>
    public class ComplianceCheckVM : ViewModelBase
    {
        /// <summary>
        /// Compared after trimming and lower-casing, so "Yes" and " TRUE " both pass.
        /// </summary>
        private static readonly string[] _checkBoxValues = { "yes", "no", "true", "false", "1", "0", "y", "n" };
        private readonly string _jobId;
        private List<QAResult> _results = new List<QAResult>();

        public ComplianceCheckVM(int jobID, bool load)
        {
            _jobId = jobID.ToString(CultureInfo.InvariantCulture);
            // When load is false, Results stays empty until Check is called.
            if (load)
            {
                Check();
            }
        }

        public TreePanelViewModel TreePanel { get; set; }

        public List<QAResult> Results
        {
            get { return _results; }
            private set { Set(ref _results, value); }
        }

        public void Check()
        {
            var cardMode = Essential.GetCardNumberFormatMode(_jobId);
            // Problem returns null for a field that passes, and those fields are filtered out.
            Results = FieldFactory.GetFields(_jobId)
                .Select(f => new QAResult(f, Problem(f, cardMode)))
                .Where(r => r.Message != null)
                .OrderBy(r => r.Field.DisplayName)
                .ToList();
        }

        /// <summary>Selects the first cell of the result's field.</summary>
        public void SelectResult(QAResult result)
        {
            var model = TreePanel?.TreePanelModel;
            // Uses the first control in GetSortedControls order. A null result, no model, or a
            // field with no controls selects nothing.
            var first = result == null || model == null ? null : model.GetSortedControls(result.Field).FirstOrDefault();
            if (first != null)
            {
                model.SelectControl(first);
            }
        }

        /// <summary>Runs the checks again through the document (its CheckQA(true) calls Check).</summary>
        public void Reload()
        {
            TreePanel?.TreePanelModel?.ReloadQA();
        }

        /// <summary>The QA window closed: the document leaves QA mode.</summary>
        public void Closed()
        {
            TreePanel?.TreePanelModel?.EnableQAMode(false);
        }

        /// <summary>Runs the server's (online) QA instead.</summary>
        public virtual void SwitchToLegacyQA()
        {
            TreePanel?.TreePanelModel?.PerformQAOnline();
        }

        private static string Problem(FieldBase field, string cardMode)
        {
            // Null and whitespace count as empty. An empty value is a finding only when the field
            // has controls in the report, so a field that is not placed may stay empty.
            var value = (field.Value ?? "").Trim();
            if (value.Length == 0)
            {
                return field.Controls.Count > 0 ? "No value" : null;
            }
            // The message names DataType, or BaseDataType when DataType is empty. Example: a Date
            // field holding "abc" gives "Not a valid Date".
            return Fits(value, field, cardMode) ? null : "Not a valid " + (string.IsNullOrEmpty(field.DataType) ? field.BaseDataType : field.DataType);
        }

        private static bool Fits(string value, FieldBase field, string cardMode)
        {
            switch (field.DataType)
            {
                case "Number":
                case "Currency":
                case "Percentage":
                    // All three numeric types go through the same card-number parse in the job's
                    // format mode.
                    return Essential.TryParseCardNumber(value, cardMode, out _);
                case "Date":
                case "DateTime":
                case "ExactDateTime":
                    // A date fits when it parses in the card culture, in the invariant culture, or
                    // as any invariant-culture number such as 45000.5.
                    return DateTime.TryParse(value, Essential.GetCardCulture(cardMode), DateTimeStyles.None, out _)
                        || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                        || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                case "CheckBox":
                    // The value was already trimmed, and it is lower-cased here to match the list.
                    return _checkBoxValues.Contains(value.ToLowerInvariant());
                default:
                    // Any other DataType passes unless its BaseDataType is Number, in which case
                    // the value must parse as a card number. Free text therefore always fits.
                    return field.BaseDataType != "Number" || Essential.TryParseCardNumber(value, cardMode, out _);
            }
        }
    }
}
