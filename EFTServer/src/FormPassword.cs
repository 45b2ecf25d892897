using System.Windows.Forms;

namespace EFTServer
{
    /// <summary>
    /// Asks for the refund password.
    /// </summary>
    public class FormPassword : Form
    {
        /// <summary>
        /// The entry is masked with '*'.
        /// </summary>
        private readonly TextBox _password = new TextBox { Left = 12, Top = 32, Width = 200, PasswordChar = '*' };

        public FormPassword()
        {
            Text = "Refund";
            var ok = new Button { Text = "OK", Left = 56, Top = 64, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 137, Top = 64, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { new Label { Text = "Password:", Left = 12, Top = 12, Width = 200 }, _password, ok, cancel });
            // Enter confirms and Esc cancels.
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new System.Drawing.Size(224, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
        }

        /// <summary>
        /// Returns the text as typed; nothing here checks it.
        /// </summary>
        public string Password => _password.Text;
    }
}
