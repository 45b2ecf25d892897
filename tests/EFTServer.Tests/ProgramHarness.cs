/*
 * Builds an EFT over a given terminal plug-in with the same collaborators the main window wires
 * up, so tests drive the real job flow and read back what was printed and journalled. All controls
 * live on one shared host form, whose STA thread runs a message loop for the whole test run. The
 * constructor creates the controls on that thread, then passes Semaphore, Printer, Journal,
 * EJournal and Form1's private terminal state to EFT. Start adds Init, Click polls the display for
 * a button, and Dispose shuts EFT down and detaches the controls so the next harness can add its
 * own. StartStub launches a device stub, and Plugin loads a plug-in's terminal and configuration
 * by name.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EFTServer.Terminal;
using ZenroNo;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EFTServer.Tests
{
    /// <summary>
    /// Joins an EFT to the program's own classes as Form1 does (Logging, EJournal, Journal over a
    /// JournalControl, Semaphore, DisplayForm, Printer over a PrinterControl, Form1's
    /// TerminalState), with the controls on a UI thread of their own.
    /// </summary>
    public sealed class ProgramHarness : IDisposable
    {
        /// <summary>
        /// Both controls are created on the UI thread and added to the shared host form;
        /// ReceiptLines and JournalRows read them back on that thread.
        /// </summary>
        public JournalControl JournalControl;
        public PrinterControl PrinterControl;
        public DisplayForm Display;
        public Printer Printer;
        public EFT Eft;
        public Semaphore Semaphore;
        /// <summary>
        /// Interface name from the terminal's attribute; it also becomes the terminal's Id and
        /// names the log, the semaphore and the journal path the tests read.
        /// </summary>
        public string Interface;

        /// <summary>
        /// One hidden host form serves every harness and test in the process; it is created on
        /// first use, and all harnesses add their controls to it.
        /// </summary>
        internal static readonly Lazy<Form> UiHost = new Lazy<Form>(() =>
        {
            Form host = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                host = new Form();
                // Reading Handle creates the window now, which binds the form to this thread
                // before the waiting caller receives it.
                var handle = host.Handle;
                ready.Set();
                // Runs the message loop with no main form, so it keeps pumping for as long as the
                // process lives.
                Application.Run();
            });
            // Windows Forms controls need a single-threaded apartment; the thread is a background
            // thread so the loop does not keep the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Blocks the first caller until the form and its handle exist, so Value never returns
            // null.
            ready.Wait();
            return host;
        });

        public ProgramHarness(ITerminal terminal, IConfiguration config)
        {
            Interface = terminal.GetTerminalAttribute().Interface;
            terminal.Id = Interface;
            var logging = new Logging(Interface, true);
            // The controls and DisplayForm are built on the UI thread, because a control belongs
            // to the thread that creates its window.
            UiHost.Value.InvokeOnMainThread(() =>
            {
                JournalControl = new JournalControl();
                PrinterControl = new PrinterControl();
                Display = new DisplayForm(logging);
                UiHost.Value.Controls.Add(JournalControl);
                UiHost.Value.Controls.Add(PrinterControl);
                // Reading each Handle forces its window to be created on this thread now; the sum
                // itself is not used.
                var handles = Display.Handle.ToInt64() + JournalControl.Handle.ToInt64() + PrinterControl.Handle.ToInt64();
            });

            Semaphore = new Semaphore(Interface + ".EFT");
            // The first Printer argument is true only when ReceiptOutput is integrated.
            Printer = new Printer(config.ReceiptOutput == ReceiptOutputEnum.integrated, PrinterControl, logging);
            // Form1's TerminalState is a non-public nested type, so it is looked up and created
            // through reflection.
            var state = (ITerminalState) Activator.CreateInstance(typeof(Form1).GetNestedType("TerminalState", BindingFlags.NonPublic));
            Eft = new EFT(terminal, config, new Journal(Interface, JournalControl, logging), new EJournal(Interface, logging), state, logging, Semaphore);
        }

        /// <summary>
        /// A harness over the terminal with its EFT initialised.
        /// </summary>
        public static async Task<ProgramHarness> Start(ITerminal terminal, IConfiguration config)
        {
            // Construction alone leaves EFT uninitialised; a test that needs only the display uses
            // the constructor directly.
            var harness = new ProgramHarness(terminal, config);
            await harness.Init();
            return harness;
        }

        /// <summary>
        /// Takes the pair that Plugin returns, so Start(Plugin(...)) reads as a single call.
        /// </summary>
        public static Task<ProgramHarness> Start((ITerminal Terminal, IConfiguration Config) plugin) => Start(plugin.Terminal, plugin.Config);

        /// <summary>
        /// Every harness initialises with the local socket creator and the Host below; the other
        /// arguments are fixed for all tests.
        /// </summary>
        public Task Init() => Eft.Init(new Host(), Display, Printer, "terminal", new SocketLocalCreator(), false, true, CancellationToken.None);

        /// <summary>
        /// The items are turned into strings on the UI thread, one per printed line.
        /// </summary>
        public string[] ReceiptLines => PrinterControl.InvokeOnMainThread(() => PrinterControl.Items.Cast<object>().Select(o => o.ToString()).ToArray());

        /// <summary>
        /// Only the last column of each journal row is returned, and that is the text the tests
        /// compare.
        /// </summary>
        public string[] JournalRows => JournalControl.InvokeOnMainThread(() =>
            JournalControl.Items.Cast<ListViewItem>().Select(i => i.SubItems[i.SubItems.Count - 1].Text).ToArray());

        /// <summary>
        /// Waits until the display shows a button with this text and clicks it.
        /// </summary>
        public async Task Click(string text, EFTButtonPosition? position = null, int timeoutMs = 30000)
        {
            // Polls every 100 ms, so the default 30000 ms allows about 300 attempts before the
            // TimeoutException is thrown.
            for (var waited = 0; waited < timeoutMs; waited += 100)
            {
                var clicked = Display.InvokeOnMainThread(() =>
                {
                    var buttons = new[] { Display.btnCustomLeft, Display.btnCustomMiddle, Display.btnCustomRight };
                    // When a position is given, only the button whose index here (0 left, 1
                    // middle, 2 right) equals the position's int value is considered; a match also
                    // needs the display visible, the button visible and the exact text.
                    var button = buttons.Where((b, i) => position == null || (int) position == i)
                        .FirstOrDefault(b => Display.Visible && b.Visible && b.Text == text);
                    // PerformClick raises the button's Click event on the UI thread, as a user's
                    // click would.
                    button?.Button.PerformClick();
                    return button != null;
                });
                if (clicked)
                    return;
                await Task.Delay(100);
            }
            throw new TimeoutException("No button " + text);
        }

        public void Dispose()
        {
            // Gives EFT up to 10 seconds to shut down before its controls are taken off the shared
            // host.
            Eft.Dispose(true).Wait(10000);
            UiHost.Value.InvokeOnMainThread(() =>
            {
                // Removing the controls leaves the shared host empty for the next harness.
                UiHost.Value.Controls.Remove(JournalControl);
                UiHost.Value.Controls.Remove(PrinterControl);
            });
        }

        /// <summary>
        /// Starts a stand-in program of stubs/ from the output folder and waits until it listens
        /// on the port (port 0: one that connects in, not waited for).
        /// </summary>
        public static System.Diagnostics.Process StartStub(string exe, int port, string arguments)
        {
            // Stubs run under mono from the folder that holds the test assembly, with their
            // standard output redirected.
            var folder = System.IO.Path.GetDirectoryName(typeof(ProgramHarness).Assembly.Location);
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"{exe} {arguments}")
                { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
            // With port 0 the stub connects to the plug-in itself, so there is nothing to wait
            // for.
            if (port == 0)
                return process;
            // Makes up to 100 connection attempts 100 ms apart, about 10 seconds in all; the first
            // accepted connection is closed at once and the process is returned.
            for (var tries = 0; tries < 100; tries++)
            {
                try
                {
                    using (new System.Net.Sockets.TcpClient("127.0.0.1", port))
                        return process;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // A stub that never listens is killed so that it does not keep its ports from later
            // tests.
            process.Kill();
            throw new TimeoutException(exe + " does not listen on " + port);
        }

        /// <summary>
        /// A plug-in's terminal and configuration as the program loads them, by interface name.
        /// </summary>
        public static (ITerminal, IConfiguration) Plugin(string name, params (string Property, object Value)[] settings)
        {
            // The configuration type comes from the plug-in name. Each setting names a property
            // that is set by reflection, so an unknown name fails with a NullReferenceException.
            var config = (IConfiguration) Activator.CreateInstance(TerminalHelper.GetTerminalConfigType(name));
            foreach (var (property, value) in settings)
                config.GetType().GetProperty(property).SetValue(config, value);
            return (TerminalHelper.CreateTerminal(name), config);
        }

        /// <summary>
        /// Reports workstation TEST, the same WorkstationID that the Vx820 test sends to the
        /// plug-in's listening port.
        /// </summary>
        private class Host : ITerminalHost
        {
            public string WorkStationID => "TEST";
        }
    }
}
