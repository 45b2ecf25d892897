/*
 * Exercises Form1's menu handlers on the shared UI thread of ProgramHarness.UiHost while the test
 * answers the dialogs those handlers open. Run starts a handler with BeginInvoke so the modal
 * dialogs it opens do not block the test, and Answer polls the open forms until the expected one
 * shows up. Private fields and handlers are reached by reflection. The last tests check that a
 * chosen shift reaches a terminal's bucket and that ProgressForm reports a failed job as Abort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EFTServer.Terminal;
using EFTServer.Terminal.Dummy;
using Xunit;

namespace EFTServer.Tests
{
    /// <summary>
    /// The jobs behind Form1's dialogs: Form1's own handlers run on the UI thread and the test
    /// answers the dialogs they open.
    /// </summary>
    [Collection("program")]
    public class DialogJobTests
    {
        /// <summary>
        /// Every form in these tests is created and touched on this host's thread.
        /// </summary>
        private static Form Ui => ProgramHarness.UiHost.Value;

        private static Form1 NewForm1(string terminalName)
        {
            // Form1 picks its terminal from this setting, which the restart step later relies on.
            MyAppSettings.TerminalName = terminalName;
            return Ui.InvokeOnMainThread(() =>
            {
                var form = new Form1();
                // Reading Handle creates the window on the UI thread, so later calls through the
                // form can marshal to that thread.
                var handle = form.Handle;
                return form;
            });
        }

        private static T Field<T>(Form1 form, string name) =>
            (T) typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// BeginInvoke returns without waiting, because the handler shows modal dialogs that only
        /// return once the test has answered them. The handler is given a null sender.
        /// </summary>
        private static void Run(Form1 form, string handler) => Ui.BeginInvoke((Action) (() =>
            typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty })));

        /// <summary>
        /// Waits for an open dialog of this kind, answers it on the UI thread and closes it.
        /// </summary>
        private static async Task Answer<T>(Action<T> answer, DialogResult result = DialogResult.OK, string typeName = null) where T : Form
        {
            // Polls every 100 ms for up to 20 s before giving up with TimeoutException.
            for (var waited = 0; waited < 20000; waited += 100)
            {
                var done = Ui.InvokeOnMainThread(() =>
                {
                    // Only visible dialogs whose DialogResult is still None count, so a dialog
                    // answered but not yet closed is not answered twice. typeName narrows the
                    // match by class name when T is just Form.
                    var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.DialogResult == DialogResult.None && (typeName == null || f.GetType().Name == typeName));
                    if (dialog == null)
                        return false;
                    answer(dialog);
                    // Any value other than None closes a modal dialog, and passing None leaves it
                    // open.
                    dialog.DialogResult = result;
                    return true;
                });
                if (done)
                    return;
                await Task.Delay(100);
            }
            throw new TimeoutException("No dialog " + typeof(T).Name);
        }

        private static async Task Close(Form1 form)
        {
            // The form's EFT is disposed before the form itself.
            await Field<EFT>(form, "_eft").Dispose(true);
            Ui.InvokeOnMainThread(form.Dispose);
        }

        [Fact]
        public async Task RefundAsksThePasswordAgainUntilItIsRight()
        {
            var form = NewForm1("Demo");
            var eft = Field<EFT>(form, "_eft");
            string message = null;

            // The flow: a wrong password is entered, a message box appears (its text read through
            // reflection), the right password is entered, and the payment form gets 5,00. The
            // payment form is kept open with None so that its own accept button submits it.
            Run(form, "RefundToolStripMenuItem_Click");
            await Answer<FormPassword>(f => f.Controls.OfType<TextBox>().Single().Text = "12345");
            await Answer<Form>(f => message = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string, DialogResult.OK, "MessageBoxForm");
            await Answer<FormPassword>(f => f.Controls.OfType<TextBox>().Single().Text = eft.Config.RefundPassword);
            await Answer<FormPayment>(f => f.Controls.OfType<TextBox>().Single().Text = "5,00", DialogResult.None);
            Ui.InvokeOnMainThread(() => ((Button) Application.OpenForms.OfType<FormPayment>().Single().AcceptButton).PerformClick());

            var journal = Field<JournalControl>(form, "listViewJournal");
            // Waits up to 30 s for the journal to show "Result: OK".
            for (var waited = 0; waited < 30000 && !Rows(journal).Contains("Result: OK"); waited += 200)
                await Task.Delay(200);
            Assert.Contains(strings.MSG_REFUND_AUTH_MESSAGE, message ?? "");
            Assert.Contains(Rows(journal), r => r.StartsWith("Refund"));
            Assert.Contains("Result: OK", Rows(journal));
            await Close(form);
        }

        /// <summary>
        /// Takes the last column of each journal row, read on the control's thread.
        /// </summary>
        private static List<string> Rows(JournalControl journal) => journal.InvokeOnMainThread(() =>
            journal.Items.Cast<ListViewItem>().Select(i => i.SubItems[i.SubItems.Count - 1].Text).ToList());

        [Fact]
        public async Task SettingsSwitchTheTerminalAndTheChoiceHoldsAfterARestart()
        {
            // The terminal setting is shared by all tests, so its current value is restored at the
            // end.
            var before = MyAppSettings.TerminalName ?? "Dummy";
            var form = NewForm1("Dummy");
            Run(form, "SettingsToolStripMenuItem1_Click");
            // Selecting Demo alone is expected to switch the terminal. The loop waits until the
            // form's EFT holds a DemoTerminal.
            await Answer<SettingsForm>(f => f.Controls.OfType<ComboBox>().Single().SelectedItem = "Demo");
            for (var waited = 0; waited < 10000 && !(Field<EFT>(form, "_eft")?.Terminal is Terminal.Demo.DemoTerminal); waited += 100)
                await Task.Delay(100);
            Assert.IsType<Terminal.Demo.DemoTerminal>(Field<EFT>(form, "_eft").Terminal);
            Assert.Equal("Demo", MyAppSettings.TerminalName);
            await Close(form);

            // A new Form1 built from the stored name plays the restart and must come up with Demo.
            var restarted = NewForm1(MyAppSettings.TerminalName);
            Assert.IsType<Terminal.Demo.DemoTerminal>(Field<EFT>(restarted, "_eft").Terminal);
            await Close(restarted);
            MyAppSettings.TerminalName = before;
        }

        /// <summary>
        /// Dummy with the summary report: records the bucket it is asked to report on.
        /// </summary>
        [EFTTerminal("ShiftRecorder", TerminalType.Geintegreerd, TerminalSupport.Reconciliation)]
        private class ShiftRecorder : DummyTerminal, ITerminal
        {
            /// <summary>
            /// Holds the bucket from the latest reconciliation call.
            /// </summary>
            public IBucket Bucket;

            public ShiftRecorder() : base("Dummy") { }

            /// <summary>
            /// new hides the base method. Because the class re-lists ITerminal, interface calls on
            /// SendReconciliation reach this version.
            /// </summary>
            public new Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken token)
            {
                Bucket = bucket;
                // Reports success with the bucket's own receipt number.
                return Task.FromResult(new TransactionResult(TransactionResultEnum.Success, "", bucket.ReceiptNumber));
            }
        }

        [Fact]
        public async Task AChosenShiftReachesTheTerminalsBucket()
        {
            var terminal = new ShiftRecorder();
            // No save callback, and shift 5 as the starting point.
            var config = new Configuration(null) { ShiftNumber = 5 };
            using (var h = await ProgramHarness.Start(terminal, config))
            {
                var shift = Ui.InvokeOnMainThread(() =>
                {
                    // The dialog is never shown: its spinner is set to 2 and ShiftNumber is read
                    // back on the UI thread.
                    using (var dialog = new ReconciliationForm(config.ShiftNumber))
                    {
                        dialog.Controls.OfType<NumericUpDown>().Single().Value = 2;
                        return dialog.ShiftNumber;
                    }
                });
                // Shift 2 reaches the terminal's bucket, and the summary report leaves
                // ShiftReconciliated false.
                var result = await h.Eft.PrintSummaryReport(h.Display, h.Printer, "1", shift, DateTime.Now, CancellationToken.None);

                Assert.Equal(TransactionResultEnum.Success, result.Result);
                Assert.Equal(2, terminal.Bucket.ShiftNumber);
                Assert.False(config.ShiftReconciliated);
            }
        }

        [Fact]
        public void ProgressFormAbortsWhenItsWorkFails()
        {
            // A job that throws makes ShowDialog return Abort, and one that completes returns OK.
            Assert.Equal(DialogResult.Abort, Ui.InvokeOnMainThread(() => ProgressForm.ShowDialog("t", "x", false, TimeSpan.FromSeconds(5),
                async (token, state, progress) => { await Task.Delay(10); throw new InvalidOperationException(); })));
            Assert.Equal(DialogResult.OK, Ui.InvokeOnMainThread(() => ProgressForm.ShowDialog("t", "x", false, TimeSpan.FromSeconds(5),
                (token, state, progress) => Task.Delay(10))));
        }
    }
}
