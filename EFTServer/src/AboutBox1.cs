/*
 * Builds a fixed-size About dialog in code, centred on screen: one label with the product text and
 * the executing assembly's version, and an OK button.
 */
using System.Reflection;
using System.Windows.Forms;

namespace EFTServer
{
    public class AboutBox1 : Form
    {
        public AboutBox1()
        {
            Text = "About EFTServer .NET";
            var label = new Label
            {
                Text = "EFTServer .NET\r\nVersion " + Assembly.GetExecutingAssembly().GetName().Version + "\r\n\r\nDrives the payment terminal of this workstation.",
                Left = 12, Top = 12, Width = 300, Height = 80
            };
            var ok = new Button { Text = "OK", Left = 237, Top = 100, DialogResult = DialogResult.OK };
            Controls.AddRange(new Control[] { label, ok });
            // Enter and Escape both press OK, whose DialogResult closes the dialog when it is
            // shown modally.
            AcceptButton = CancelButton = ok;
            ClientSize = new System.Drawing.Size(324, 135);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
        }
    }
}
