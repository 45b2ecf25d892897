using System;
using System.IO;

namespace EFTServer
{
    /// <summary>
    /// Folders the program writes to.
    /// </summary>
    public static class KnownPaths
    {
        /// <summary>
        /// The log folder of a terminal interface, made when missing; its journals live there too.
        /// </summary>
        public static string TerminalLogsPath(string terminalInterface)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ACA", "EFTServer.NET", terminalInterface);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
