/*
 * Starts the application as a single instance. A named mutex decides whether this process runs
 * Form1 or only signals a copy that is already running. A second process broadcasts the registered
 * WM_SHOWME message to top-level windows and then exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace EFTServer
{
    static class Program
    {
        /// <summary>
        /// single instance of application https://stackoverflow.com/a/19148164
        /// </summary>
        private static readonly Mutex Mutex = new Mutex(true, "{1DB1784C-4A23-4127-A913-08DF35B17F87}");

        [STAThread]
        static void Main()
        {
            // With a zero timeout WaitOne returns at once; true means no other process holds the
            // mutex.
            if (Mutex.WaitOne(TimeSpan.Zero, true))
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Released after Run returns or after an error is shown, so a later start can
                // acquire it.
                Mutex.ReleaseMutex();
            }
            else
            {
                NativeMethods.PostMessage(
                    (IntPtr)NativeMethods.HWND_BROADCAST,
                    NativeMethods.WM_SHOWME,
                    IntPtr.Zero,
                    IntPtr.Zero);
            }
        }
    }
}
