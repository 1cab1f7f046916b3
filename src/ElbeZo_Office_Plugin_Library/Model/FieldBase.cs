using System.Collections.Generic;
using ElbeZo_Office_Plugin_Library.Common;

namespace ElbeZo_Office_Plugin_Library.Model
{
    /// <summary>One field of one record of a job: ID = FieldID + KeyID.</summary>
    public class FieldBase : VPObject
    {
        private string _value;
        private FieldBase _inWordsField;

        public string FieldId { get; set; }
        public string Table { get; set; }
        public string FieldName { get; set; }
        public string DataType { get; set; }
        public string BaseDataType { get; set; }
        public int DecimalPlaces { get; set; }
        public string TabID { get; set; }
        public string InWordsFieldName { get; set; }
        public bool ReadOnly { get; set; }
        public bool IsExcludeConflict { get; set; }
        public bool IsUpdatable { get; set; } = true;
        public bool hasFormula { get; set; }

        /// <summary>Edited in the edit panel and not yet published (see EditorModel).</summary>
        public bool IsValueChanged { get; set; }

        /// <summary>Control ids (second part of the AF tag) of the cells showing the field.</summary>
        public List<string> Controls { get; } = new List<string>();

        public string KeyId
        {
            get { return KeyID; }
            set { KeyID = value; }
        }

        /// <summary>Set from code (sheet, server, database): the value is in step, nothing is published.</summary>
        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                IsValueChanged = false;
            }
        }

        public FieldBase AssociatedInWordsField
        {
            get
            {
                if (_inWordsField == null && !string.IsNullOrEmpty(InWordsFieldName))
                {
                    _inWordsField = FieldFactory.GetField(InWordsFieldName, KeyId, JobID);
                }
                return _inWordsField;
            }
        }

        /// <summary>A value typed in the edit panel: marks the field changed until the change is published.</summary>
        public void Edit(string value)
        {
            if (_value != value)
            {
                _value = value;
                IsValueChanged = true;
            }
        }

        public void AddControl(string controlId)
        {
            lock (Controls)
            {
                if (!Controls.Contains(controlId))
                {
                    Controls.Add(controlId);
                }
            }
        }

        public void RemoveControl(string controlId)
        {
            lock (Controls)
            {
                Controls.Remove(controlId);
            }
        }
    }
}
