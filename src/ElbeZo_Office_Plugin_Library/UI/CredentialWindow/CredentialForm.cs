/*
 * A fixed-size dialog that edits a CredentialModel. Its boxes start from the model's user name,
 * password and message. OK copies the typed values back and calls Save, which checks them with the
 * server or, when the server is unreachable or offline mode is set, against the fingerprint of the
 * credentials last accepted. The dialog closes with OK only when Save succeeds; otherwise it stays
 * open and shows the model's reason. Cancel closes without saving.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElbeZo_Office_Plugin_Library.UI.CredentialWindow
{
    /// <summary>The credentials window: asks for the user name and password and keeps them once the server accepts them.</summary>
    public class CredentialForm : Form
    {
        private readonly CredentialModel _model;
        private readonly TextBox _userName = new TextBox { Left = 110, Top = 15, Width = 200 };
        private readonly TextBox _password = new TextBox { Left = 110, Top = 45, Width = 200, UseSystemPasswordChar = true };
        private readonly Label _message = new Label { Left = 15, Top = 75, Width = 300, Height = 35, ForeColor = Color.DarkRed };

        public CredentialForm(CredentialModel model)
        {
            _model = model;
            Text = "ElbeZo credentials";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(330, 150);
            _userName.Text = model.UserName;
            _password.Text = model.Password;
            _message.Text = model.Message;
            // OK has no DialogResult of its own, so clicking it does not close the form;
            // SaveAndClose sets the result only on success.
            var ok = new Button { Text = "OK", Left = 154, Top = 115, Width = 75 };
            var cancel = new Button { Text = "Cancel", Left = 235, Top = 115, Width = 75, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => SaveAndClose();
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[]
            {
                new Label { Text = "User name", Left = 15, Top = 18, Width = 90 }, _userName,
                new Label { Text = "Password", Left = 15, Top = 48, Width = 90 }, _password, _message, ok, cancel
            });
        }

        /// <summary>Shows the window; true when credentials the server accepts were saved.</summary>
        public static bool Prompt(CredentialModel model = null)
        {
            // Without a model, a new one loads the stored credentials. A caller's model is reused,
            // so the reason its last check failed shows at once.
            using (var form = new CredentialForm(model ?? new CredentialModel()))
                return form.ShowDialog() == DialogResult.OK;
        }

        private void SaveAndClose()
        {
            _model.UserName = _userName.Text;
            _model.Password = _password.Text;
            // Save blocks the UI thread during the server call, which can last up to its 10-second
            // timeout, so the wait cursor is the only feedback.
            Cursor = Cursors.WaitCursor;
            var saved = _model.Save();
            Cursor = Cursors.Default;
            if (saved)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
                _message.Text = _model.Message;
        }
    }
}
