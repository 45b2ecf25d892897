/*
 * Writes timestamped lines to daily log files named yyyyMMdd.log. Instance writes go to the
 * terminal's log folder, and static writes go to a shared main folder under CommonApplicationData.
 * Each path serializes writes with its own lock and retries on IOException up to 25 times, 50 ms
 * apart. CleanUpLogging scans both folders and deletes files whose name-encoded date is more than
 * 60 days old, logging each deletion. GetExeptionMessage flattens an exception chain into one
 * string.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using EFTServer.Terminal;
using System.Diagnostics.CodeAnalysis;

namespace EFTServer
{
    // ReSharper disable once InheritdocConsiderUsage
    public class Logging : ILogging
    {
        // ReSharper disable once InconsistentNaming
        public static object _mainLogfileLock = new object();
        /// <summary>
        /// When false, WriteToLog returns without writing; WriteToMainLog does not consult it.
        /// </summary>
        private readonly bool _enabled;
        private readonly string _terminalInterface;
        /// <summary>
        /// Per-instance lock, so it serializes only writes made through this Logging object, not
        /// writes from other instances.
        /// </summary>
        readonly object _logfileLock = new object();

        public Logging(string terminalInterface, bool enabled)
        {
            _enabled = enabled;
            _terminalInterface = terminalInterface;
        }

        /// <summary>
        /// CleanUp old log files
        /// </summary>
        public void CleanUpLogging()
        {// Clean up old logs, older than 60 days
            // ToList gives a mutable list so the main-folder files can be appended; both scans are
            // non-recursive and match only .log files.
            var utslogs = Directory.EnumerateFiles(KnownPaths.TerminalLogsPath(_terminalInterface), "*.log").ToList();
            var hlrmlogs =
                Directory.EnumerateFiles(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ACA\EFTServer.NET\",
                    "*.log");
            utslogs.AddRange(hlrmlogs);

            foreach (var sFile in utslogs)
            {
                try
                {
                    string sBaseFilename = Path.GetFileNameWithoutExtension(sFile) ?? sFile;
                    // The first eight characters of the name must be digits in yyyyMMdd order; a
                    // name such as abc.log throws in Substring or Convert and is reported to the
                    // main log by the outer catch.
                    int year = Convert.ToInt32(sBaseFilename.Substring(0, 4));
                    int month = Convert.ToInt32(sBaseFilename.Substring(4, 2));
                    int day = Convert.ToInt32(sBaseFilename.Substring(6, 2));

                    DateTime d = new DateTime(year, month, day);
                    // Days counts whole elapsed days, so a file dated 61 days back is deleted and
                    // one dated 60 days back is kept.
                    if ((DateTime.Now - d).Days > 60)
                    {
                        // Up to three attempts 50 ms apart; a file still locked after the third
                        // stays until the next cleanup.
                        for (var i = 0; i < 3; i++)
                        {
                            try
                            {
                                File.Delete(sFile);
                                WriteToLog("Deleted: " + sBaseFilename + ".log");
                                break;
                            }
                            catch (Exception)
                            {
                                WriteToLog("Unable to delete: " + sBaseFilename + ".log");
                                Thread.Sleep(50);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteToMainLog("CleanUpLogging Error, file " + sFile + ": " + ex.Message);
                }

            }

            WriteToLog("CleanUpLogging()");
        }


        public string GetExeptionMessage(Exception ex)
        {
            if (ex == null)
                return null;
            try
            {
                string s = "";
                Exception e = ex;
                // Walks the InnerException chain from outer to inner, joining messages with " > ".
                // For example, an outer "A" wrapping "B" builds "A > B > ", and the trailing
                // separator is trimmed below to give "A > B".
                do
                {
                    s += e.Message + " > ";
                    e = e.InnerException;
                } while (e != null);
                s = s.Substring(0, s.Length - 3);
                return s;
            }
            catch (Exception)
            {
                return ex?.Message;
            }
        }

        /// <summary>
        /// Write the message to the log. An exception underlying the message (as in a catch block) can be provided in the ex param.
        /// </summary>
        public void WriteToLog(string message, Exception ex = null, [CallerFilePath] string callerFilePath = null, [CallerMemberName] string methodName = null, [CallerLineNumber]int lineNumber = 0)
        {
            lock (_logfileLock)
            {
                if (!_enabled) return;

                // Up to 25 tries, 50 ms apart (about 1.25 s), after which the message is dropped
                // without error. Only IOException and its subclasses are caught; other exceptions
                // reach the caller.
                for (var i = 0; i < 25; i++)
                {
                    try
                    {
                        // The file name takes the date at write time, so writes after midnight
                        // start a new day's file.
                        File.AppendAllText(
                            Path.Combine(
                                Path.GetFullPath(KnownPaths.TerminalLogsPath(_terminalInterface)),
                                string.Format("{0:yyyyMMdd}.log", DateTime.Now)),
                            string.Format("{0}:{1}\r\n", DateTime.Now, message));
                        break;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
        }
        /// <summary>
        /// Static, with one lock shared across all instances, so it can be called where no Logging
        /// object exists.
        /// </summary>
        public static void WriteToMainLog(string sMessage)
        {
            lock (_mainLogfileLock)
            {
                for (var i = 0; i < 25; i++)
                {
                    try
                    {
                        var logFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ACA\EFTServer.NET\";
                        // GetDirectoryName on a path ending in a backslash returns that same
                        // folder without the trailing separator.
                        var directory = Path.GetDirectoryName(logFolder);
                        // Runs on every attempt so the first write succeeds even on a fresh
                        // machine; it does nothing when the folder exists.
                        Directory.CreateDirectory(logFolder);
                        File.AppendAllText(
                            Path.Combine(
                                Path.GetFullPath(directory),
                                string.Format("{0:yyyyMMdd}.log", DateTime.Now)),
                            string.Format("{0}:{1}\r\n", DateTime.Now, sMessage));
                        break;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
        }
    }
}
