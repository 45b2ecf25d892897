/*
 * Callback that hands journal lines to a printer and returns a bool.
 */
using System.Collections.Generic;

namespace EFTServer.Terminal
{
    public delegate bool JournalPrinterDelegate(ITerminal sender, IEnumerable<PrintLine> lines);
}
