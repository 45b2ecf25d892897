using System.Windows.Forms;
using EFTServer.Terminal;

namespace EFTServer
{
    /// <summary>
    /// Holds the running EFT, main form, display and printer while a terminal is connected, for
    /// messages that reach the program from outside; it lets go of them on Stop.
    /// </summary>
    public class MessageReceiverForm : Form
    {
        private static readonly object Lock = new object();

        public static EFT Eft { get; private set; }
        public static Form1 MainForm { get; private set; }
        public static IDisplay Display { get; private set; }
        public static IPrinter Printer { get; private set; }

        public static void Start(EFT eft, Form1 mainForm, IDisplay display, IPrinter printer)
        {
            lock (Lock)
            {
                Eft = eft;
                MainForm = mainForm;
                Display = display;
                Printer = printer;
            }
        }

        public static void Stop()
        {
            lock (Lock)
            {
                Eft = null;
                MainForm = null;
                Display = null;
                Printer = null;
            }
        }

        public static void UpdateEFT(EFT eft)
        {
            lock (Lock)
                Eft = eft;
        }
    }
}
