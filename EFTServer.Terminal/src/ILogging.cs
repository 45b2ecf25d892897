/*
 * Log writer. C# caller-info attributes fill in the caller's file path, member name and line
 * number when those arguments are left out.
 */
using System;
using System.Runtime.CompilerServices;

namespace EFTServer.Terminal
{
    public interface ILogging
    {
        void CleanUpLogging();
        void WriteToLog(string message, Exception ex = null, [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string methodName = null, [CallerLineNumber] int lineNumber = 0);
    }
}
