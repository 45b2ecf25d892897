using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EFTServer
{
    public delegate void SetStateDelegate(string state);

    public delegate void SetProgressDelegate(int value, int maximum);

    /// <summary>
    /// Runs a piece of work with a progress bar; the dialog ends with OK when the work is done and
    /// with Abort when it fails, times out or is cancelled.
    /// </summary>
    public class ProgressForm : Form
    {
        private readonly Label _state = new Label { Left = 12, Top = 12, Width = 360 };
        private readonly ProgressBar _progress = new ProgressBar { Left = 12, Top = 40, Width = 360 };

        private ProgressForm(string title, string text, bool canCancel, TimeSpan timeout,
            Func<CancellationToken, SetStateDelegate, SetProgressDelegate, Task> work)
        {
            Text = title;
            _state.Text = text;
            var cancel = new Button { Text = "Cancel", Left = 297, Top = 72, Enabled = canCancel };
            Controls.AddRange(new Control[] { _state, _progress, cancel });
            ClientSize = new System.Drawing.Size(384, 107);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;

            var cts = new CancellationTokenSource(timeout);
            cancel.Click += (s, e) => cts.Cancel();
            Shown += async (s, e) =>
            {
                var result = DialogResult.Abort;
                try
                {
                    await work(cts.Token, SetState, SetProgress);
                    result = cts.IsCancellationRequested ? DialogResult.Abort : DialogResult.OK;
                }
                catch (Exception ex)
                {
                    Logging.WriteToMainLog($"{title}: {ex.Message}");
                }
                // Posted, so that the dialog's message loop wakes up to close it.
                BeginInvoke((Action) (() => DialogResult = result));
            };
        }

        private void SetState(string state) => this.InvokeOnMainThread(() => _state.Text = state);

        private void SetProgress(int value, int maximum) => this.InvokeOnMainThread(() =>
        {
            _progress.Maximum = Math.Max(1, maximum);
            _progress.Value = Math.Min(Math.Max(0, value), _progress.Maximum);
        });

        public static DialogResult ShowDialog(string title, string text, bool canCancel, TimeSpan timeout,
            Func<CancellationToken, SetStateDelegate, SetProgressDelegate, Task> work)
        {
            using (var form = new ProgressForm(title, text, canCancel, timeout, work))
                return form.ShowDialog();
        }
    }
}
