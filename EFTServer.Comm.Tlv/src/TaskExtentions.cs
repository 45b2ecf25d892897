/*
 * Lets a caller start a task without awaiting it; the attached continuation runs only if the task
 * faults and does nothing.
 */
using System.Threading.Tasks;

namespace EFTServer.Comm.Tlv
{
    public static class TaskExtentions
    {
        public static void NoWait<T>(this Task<T> task)
        {
            task.ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public static void NoWait(this Task task)
        {
            task.ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
