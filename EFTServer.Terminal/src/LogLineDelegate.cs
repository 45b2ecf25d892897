/*
 * Log callback whose parameters carry no caller-info attributes, so file, member and line stay
 * null or 0 unless the caller passes them.
 */
using System;
using System.Runtime.CompilerServices;

namespace EFTServer.Terminal
{
    public delegate void LogLineDelegate(string message, Exception ex = null,
        string callerFilePath = null,
        string methodName = null,
        int lineNumber = 0);
}
