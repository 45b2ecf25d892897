using Microsoft.Win32;

// ReSharper disable once CheckNamespace
// ReSharper disable once InheritdocConsiderUsage
namespace EFTServer
{
    /// <summary>
    /// Easy access to application settings in the registry under SOFTWARE/LORROLIO/EFTServer.NET
    /// </summary>
    public static class MyAppSettings
    {
        /// <summary>
        /// The first (and only) terminal name currently. This might have to change in the future.
        /// </summary>
        public static string TerminalName
        {
            get
            {
                // CreateSubKey opens the key or creates it, so reading never fails for lack of the
                // key; it needs write access to HKLM.
                using (var myKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\LORROLIO\\EFTServer.NET"))
                {
                    // Null when the value is absent or not stored as a string.
                    return (myKey?.GetValue("terminalName", null) as string);
                }
            }
            set
            {
                using (var myKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\LORROLIO\\EFTServer.NET"))
                {
                    // Stored as a registry string value; a null value would throw from SetValue.
                    myKey?.SetValue("terminalName", value);
                }
            }

        }

    }
}
