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

        #region BaseServer and Terminal references

        /// <summary>
        /// Set outside this file; Form1 holds the references that tie the terminal, logging and
        /// printer parts together.
        /// </summary>
        private BaseServer _baseServer;
        private Terminal.Terminal _terminal;

        #endregion

        #region Logging

        private Logging _logging;

        #endregion

        #region Printer

        private Printer _printer;
        /// <summary>
        /// Preview list on the form that Printer writes receipts into through IPrinterPreview.
        /// </summary>
        private PrinterControl _printerControl;

        #endregion
    }
}
