/*
 * Starts a Func<T> or Action through the delegate's own BeginInvoke and hands back its
 * IAsyncResult, so callers can follow the Begin/End pattern.
 */
using System;
using ZenroNo.Wrapper;

namespace ZenroNo
{
    public static class AsyncHelper
    {
        public static IAsyncResult BeginInvoke<T>(Func<T> f, AsyncCallback callback, Object state)
        {
            return f.BeginInvoke(callback, state);
        }

        public static IAsyncResult BeginInvoke(Action f, AsyncCallback callback, Object state)
        {
            return f.BeginInvoke(callback, state);
        }
    }
}
