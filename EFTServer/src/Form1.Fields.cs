/*
 * Declares Form1 state: the terminal interface name, printer flags and printer name, the shared
 * Logging instance and the PrinterControl list box that shows receipt previews.
 */
using System.Windows.Forms;
using EFTServer.Terminal;

namespace EFTServer
{
    // ReSharper disable once InheritdocConsiderUsage
    public partial class Form1 : Form
    {
        private string _terminalInterface;
        private bool _printerEnabled;
        private bool _integratedReceiptAllowed;
        private bool _showPrintPreview;
        private string _printerName;

        #region Logging

        private Logging _logging;

        #endregion

        #region Printer

        private PrinterControl _printerControl;

        #endregion
    }
}
