/*
 * Mirrors the current field of an EditorModel into bindable properties and writes typed values
 * back into that field. Setting EditorModel moves a PropertyChanged subscription, so that a new
 * CurField refreshes the name, type, value and read-only state. Value calls the field's Edit
 * unless the field is read-only. Commit sends a changed field straight to the TreePanelModel when
 * one is set, and otherwise publishes it.
 */
using System.ComponentModel;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel
{
    /// <summary>
    /// The editor of the current field (EditorModel.CurField). A typed value marks the field changed; Commit (or
    /// moving to another field, through the document's UpdateFieldValue) publishes it as a ValueChangedMessage.
    /// </summary>
    public class EditorVM : ViewModelBase
    {
        private EditorModel _editorModel;
        private string _editorType = "";
        private string _selectedFieldName = "";
        private string _value;

        public EditorModel EditorModel
        {
            get { return _editorModel; }
            set
            {
                // Unsubscribing from the old model first stops a replaced model from driving this
                // editor, and stops the old model's event from holding a reference to it.
                if (_editorModel != null)
                {
                    _editorModel.PropertyChanged -= EditorModelChanged;
                }
                _editorModel = value;
                if (value != null)
                {
                    value.PropertyChanged += EditorModelChanged;
                }
                // Also runs for null, which clears the name and type to "" and the value to null.
                ShowField(value?.CurField);
            }
        }

        /// <summary>
        /// When this is set, Commit hands fields to it directly and does not publish a message.
        /// </summary>
        public TreePanelModel TreePanelModel { get; set; }

        public string EditorType
        {
            get { return _editorType; }
            set { Set(ref _editorType, value); }
        }

        public string SelectedFieldName
        {
            get { return _selectedFieldName; }
            set { Set(ref _selectedFieldName, value); }
        }

        /// <summary>While set, the value shown in the selected cell goes to its field even when the cell did not change.</summary>
        public bool UseFormula { get; set; }

        public bool ShowConvertToText { get; set; }

        /// <summary>
        /// Depends only on CurField and has no setter, so ShowField raises its change by hand
        /// whenever the shown field is replaced.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                var current = EditorModel?.CurField;
                return current == null || current.ReadOnly || current.hasFormula || !current.IsUpdatable;
            }
        }

        public string Value
        {
            get { return _value; }
            set
            {
                // The backing field is set and notified before Edit, so the box keeps exactly what
                // was typed. A read-only or missing field keeps the text shown but its own value
                // untouched.
                _value = value;
                OnPropertyChanged();
                var current = EditorModel?.CurField;
                if (current != null && !IsReadOnly)
                {
                    current.Edit(value);
                }
            }
        }

        /// <summary>Publishes the edited value of the current field.</summary>
        public void Commit()
        {
            var field = EditorModel?.CurField;
            // With no field or an unchanged value, nothing is sent.
            if (field == null || !field.IsValueChanged)
            {
                return;
            }
            // The two routes exclude each other: a field sent to the TreePanelModel produces no
            // ValueChangedMessage here.
            if (TreePanelModel != null)
            {
                TreePanelModel.UpdateFieldInstantly(field);
            }
            else
            {
                EventAggregator.ev.GetEvent<ValueChangedMessage>().Publish(field);
            }
        }

        private void EditorModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // The editor ignores every other property change of the model.
            if (e.PropertyName == nameof(EditorModel.CurField))
            {
                ShowField(EditorModel.CurField);
            }
        }

        private void ShowField(FieldBase field)
        {
            SelectedFieldName = field?.DisplayName ?? "";
            EditorType = field?.DataType ?? "";
            // Writes the backing field instead of going through Value, so that showing a field
            // does not call its Edit and mark it changed. The two notifications then refresh the
            // box and its lock.
            _value = field?.Value;
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(IsReadOnly));
        }
    }
}
