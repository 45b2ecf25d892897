using System;
using System.Globalization;
using System.Windows.Forms;

namespace EFTServer
{
    /// <summary>
    /// Asks for the amount of a payment or refund; Amount is in cents, 0 when none was given.
    /// </summary>
    public class FormPayment : Form
    {
        private readonly TextBox _amount = new TextBox { Left = 12, Top = 32, Width = 200, TextAlign = HorizontalAlignment.Right };
        private readonly Label _label = new Label { Left = 12, Top = 12, Width = 200 };

        public FormPayment()
        {
            var ok = new Button { Text = "OK", Left = 56, Top = 64, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 137, Top = 64, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => Amount = ParseAmount(_amount.Text);
            Controls.AddRange(new Control[] { _label, _amount, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new System.Drawing.Size(224, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            IsRefund = false;
        }

        public int Amount { get; private set; }

        public bool IsRefund
        {
            get => Text == "Refund";
            set
            {
                Text = value ? "Refund" : "Payment";
                _label.Text = value ? "Refund amount (EUR):" : "Amount to pay (EUR):";
            }
        }

        private static int ParseAmount(string text)
        {
            return decimal.TryParse(text?.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount > 0
                ? (int) Math.Round(amount * 100) : 0;
        }
    }
}
