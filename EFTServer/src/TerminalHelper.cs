using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EFTServer.Terminal;

namespace EFTServer
{
    /// <summary>
    /// The terminal kinds the program knows: those built into the core and the program, and each
    /// plug-in DLL (EFTServer.Terminal.*.dll) in the program's folder.
    /// </summary>
    public static class TerminalHelper
    {
        private static readonly Lazy<List<TerminalPlugin>> PluginList = new Lazy<List<TerminalPlugin>>(FindTerminals);

        public static IEnumerable<TerminalPlugin> Terminals => PluginList.Value;

        private static List<TerminalPlugin> FindTerminals()
        {
            var terminals = new List<TerminalPlugin>
            {
                new TerminalPlugin(typeof(Terminal.Dummy.DummyTerminal), typeof(Terminal.Dummy.Configuration)),
                new TerminalPlugin(typeof(Terminal.Demo.DemoTerminal), typeof(Terminal.Demo.Configuration)),
                new TerminalPlugin(typeof(Terminal.Test.TestTerminal), typeof(Terminal.Test.Configuration)),
                new TerminalPlugin(typeof(Terminal.CyviVia.CyviViaTerminal), typeof(Terminal.CyviVia.Configuration))
            };
            var core = Path.GetFileName(typeof(TerminalPlugin).Assembly.Location);
            var folder = Path.GetDirectoryName(typeof(TerminalHelper).Assembly.Location);
            foreach (var file in Directory.GetFiles(folder, "EFTServer.Terminal.*.dll").OrderBy(f => f))
            {
                if (string.Equals(Path.GetFileName(file), core, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    terminals.Add(new TerminalPlugin(file));
                }
                catch (Exception e)
                {
                    Logging.WriteToMainLog($"Terminal plug-in {file} not loaded: {e.Message}");
                }
            }
            return terminals;
        }

        private static TerminalPlugin Find(string terminalInterface)
        {
            return terminalInterface == null ? null : Terminals.FirstOrDefault(t => t.Interface == terminalInterface);
        }

        public static ITerminal CreateTerminal(string terminalInterface)
        {
            return Find(terminalInterface)?.CreateTerminal();
        }

        public static Type GetTerminalConfigType(string terminalInterface)
        {
            return Find(terminalInterface)?.ConfigurationType;
        }
    }
}
