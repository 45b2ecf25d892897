using System;
using System.Windows.Forms;

namespace EFTServer
{
    /// <summary>
    /// A button of the display with a bar under it that counts down the seconds (Value) left of
    /// its timeout (Max). Its members may be set from any thread.
    /// </summary>
    public class CustomButton : UserControl
    {
        private readonly ProgressBar _progressBar = new ProgressBar { Dock = DockStyle.Bottom, Height = 5 };

        public CustomButton()
        {
            Button = new Button { Dock = DockStyle.Fill, UseVisualStyleBackColor = true };
            Button.Click += (s, e) => ButtonClick?.Invoke(this, e);
            Controls.Add(Button);
            Controls.Add(_progressBar);
        }

        public event EventHandler ButtonClick;

        public Button Button { get; }

        public int Max
        {
            get => this.InvokeOnMainThread(() => _progressBar.Maximum);
            set => this.InvokeOnMainThread(() =>
            {
                _progressBar.Maximum = Math.Max(0, value);
                _progressBar.Visible = value > 0;
            });
        }

        public int Value
        {
            get => this.InvokeOnMainThread(() => _progressBar.Value);
            set => this.InvokeOnMainThread(() => _progressBar.Value = Math.Min(Math.Max(0, value), _progressBar.Maximum));
        }

        public override string Text
        {
            get => Button.Text;
            set => this.InvokeOnMainThread(() => Button.Text = value);
        }
    }
}
