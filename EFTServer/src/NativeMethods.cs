using System.Runtime.InteropServices;

namespace EFTServer
{
    /// <summary>
    /// wrapper for native windows api methods from user32.dll
    /// </summary>
    // ReSharper disable once InheritdocConsiderUsage
    public static class NativeMethods
    {
        public const int WM_USER = 0x0400;
        /// <summary>
        /// Broadcast target, so every top-level window receives the message, not just this
        /// application's.
        /// </summary>
        public const int HWND_BROADCAST = 0xffff;
        
        [DllImport("user32")]
        public static extern bool PostMessage(System.IntPtr hwnd, int msg, System.IntPtr wparam,
            System.IntPtr lparam);

        // Register a unique window message number used to show the running instance
        [DllImport("user32")]
        private static extern int RegisterWindowMessage(string message);

        /// <summary>
        /// Registered once per process; every instance that registers the same string gets the same
        /// number, which is what lets a second instance reach the first.
        /// </summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_EFTSERVER_SHOWME");
    }
}
