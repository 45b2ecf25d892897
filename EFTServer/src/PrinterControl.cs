using System;
using System.Linq;
using System.Windows.Forms;
using EFTServer.Terminal;

namespace EFTServer
{
    // ReSharper disable once InheritdocConsiderUsage
    public class PrinterControl : ListBox, IPrinterPreview
    {
        public void Begin()
        {
            // Marshals onto the UI thread, because the printer calls these methods from other
            // threads.
            ThreadSafe.InvokeOnMainThread(this, () =>
                Items.Clear());
        }

        public void ClearLines()
        {
            ThreadSafe.InvokeOnMainThread(this, () =>
                Items.Clear());
        }

        public void PrintReceipt(ReceiptType receiptType, System.Collections.Generic.IEnumerable<PrintLine> lines,
            string receiptNumber)
        {
            ThreadSafe.InvokeOnMainThread(this, () =>
            {
                foreach (var t in lines.Select(l => l.Value))
                {
                    // skip leading empty lines
                    if ((Items.Count != 0) || (!string.IsNullOrWhiteSpace(t)))
                    {
                        // Vor die Nummer wird in UTS <B> hinzugefügt, darum wird der Text wieder entfernt.
                        // Dies ist der letzte Schritt, so dass ein Nachbearbeiten der Daten, wie hier gewünscht, unproblematisch ist.
                        Items.Add((t?.Replace("<B>", "")?.Replace("<N>", "") ?? ""));
                    }
                }
                // Scrolls to the last line; with an empty list this sets -1.
                TopIndex = Items.Count - 1;
            });
        }

        public void End()
        {
        }
    }
}
