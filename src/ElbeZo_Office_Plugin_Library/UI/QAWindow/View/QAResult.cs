/*
 * One QA finding, made of the field and its message. ToString shows the field's display name, a
 * colon and the message, for example "Area: No value".
 */
using ElbeZo_Office_Plugin_Library.Model;

namespace ElbeZo_Office_Plugin_Library.UI.QAWindow.View
{
    /// <summary>One finding of the QA checks.</summary>
    public class QAResult
    {
        public QAResult(FieldBase field, string message)
        {
            Field = field;
            Message = message;
        }

        public FieldBase Field { get; }
        public string Message { get; }

        public override string ToString()
        {
            return Field.DisplayName + ": " + Message;
        }
    }
}
