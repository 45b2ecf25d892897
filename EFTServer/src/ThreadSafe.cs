using System;
using System.Windows.Forms;

namespace EFTServer
{
    /// <summary>
    /// Runs code on the thread that owns a control; called from the terminal's threads.
    /// </summary>
    public static class ThreadSafe
    {
        public static void InvokeOnMainThread(this Control control, Action action)
        {
            if (control.InvokeRequired)
                control.Invoke(action);
            else
                action();
        }

        public static T InvokeOnMainThread<T>(this Control control, Func<T> func)
        {
            return control.InvokeRequired ? (T) control.Invoke(func) : func();
        }
    }
}
