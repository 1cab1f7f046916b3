using System.Windows.Threading;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.Model
{
    /// <summary>The field being edited in a workbook, and the one before it (flushed when the selection moves).</summary>
    public class EditorModel : ViewModelBase
    {
        private FieldBase _curField;

        public EditorModel()
        {
            EventAggregator.ev.GetEvent<ValueChangedMessage>().Subscribe(ValuePublished);
        }

        public Dispatcher Dispatcher { get; set; }

        public FieldBase CurField
        {
            get { return _curField; }
            set { Set(ref _curField, value); }
        }

        public FieldBase PreviousField { get; set; }

        // once a change is published it is no longer pending
        private void ValuePublished(VPObject obj)
        {
            if (obj is FieldBase field)
            {
                field.IsValueChanged = false;
            }
        }
    }
}
