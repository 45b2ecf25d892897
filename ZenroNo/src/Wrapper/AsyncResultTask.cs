/*
 * Adapts a Task to IAsyncResult. Completion and state come from the task, or are false and null
 * without one; there is no wait handle and no synchronous completion.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenroNo.Wrapper
{
    public class AsyncResultTask : IAsyncResult
    {
        public Task Task { get; }
        public bool IsCompleted => Task?.IsCompleted ?? false;
        public WaitHandle AsyncWaitHandle => null;
        public object AsyncState => Task?.AsyncState;
        public bool CompletedSynchronously => false;

        public AsyncResultTask(Task task)
        {
            Task = task;
        }
    }
}
