using System;
using System.Windows.Forms;

namespace EFTServer
{
    /// <summary>
    /// Asks for the shift whose summary report is printed; it starts at the current shift.
    /// </summary>
    public class ReconciliationForm : Form
    {
        private readonly NumericUpDown _shift = new NumericUpDown { Left = 12, Top = 32, Width = 200, Minimum = 1, Maximum = 999 };

        public ReconciliationForm(int currentShift)
        {
            Text = "Summary report";
            _shift.Value = Math.Min(999, Math.Max(1, currentShift));
            var ok = new Button { Text = "OK", Left = 56, Top = 64, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 137, Top = 64, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { new Label { Text = "Shift number:", Left = 12, Top = 12, Width = 200 }, _shift, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new System.Drawing.Size(224, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
        }

        public int ShiftNumber => (int) _shift.Value;
    }
}
