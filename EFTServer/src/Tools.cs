using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;
using EFTServer.Terminal;
using Microsoft.Win32;

using EFTServer.Comm.CyviVia;
using EFTServer.Terminal.CyviVia;

namespace EFTServer
{
	/// <summary>
	/// Diverse tools:
	/// 
	/// <code>
	/// 
	///		FilesAreEqual(FileInfo,FileInfo)
	///		GetTransactionStatusDescription(TransactionStatus)
	///		ConvertToSecureString(string)
	///		
	/// </code>
	/// </summary>
	/// 
	internal static class Tools
	{
		private const int BYTES_TO_READ = 8;
		private const string TerminalsKey = "SOFTWARE\\LORROLIO\\EFTServer.NET\\Terminals";

		/// <summary>
		/// Device name to terminal interface: every interface under its own name, and each named
		/// device that a configuration was saved for.
		/// </summary>
		public static Dictionary<string, string> GetTerminals()
		{
			var terminals = TerminalHelper.Terminals.ToDictionary(t => t.Interface, t => t.Interface);
			using (var key = Registry.LocalMachine.CreateSubKey(TerminalsKey))
			{
				foreach (var name in key?.GetValueNames() ?? new string[0])
				{
					if (key.GetValue(name) is string terminalInterface && terminals.ContainsKey(terminalInterface))
						terminals[name] = terminalInterface;
				}
			}
			return terminals;
		}

		/// <summary>
		/// The saved configuration of a terminal interface, or a new one; Save writes it back and
		/// records the device name of the terminal it is saved for.
		/// </summary>
		public static IConfiguration LoadConfig(string terminalInterface, Type configType)
		{
			var file = ConfigFile(terminalInterface);
			IConfiguration config = null;
			if (File.Exists(file))
			{
				try
				{
					using (var stream = File.OpenRead(file))
						config = (IConfiguration)new XmlSerializer(configType).Deserialize(stream);
				}
				catch (Exception e)
				{
					Logging.WriteToMainLog($"LoadConfig {file}: {e.Message}");
				}
			}
			config = config ?? (IConfiguration)Activator.CreateInstance(configType);
			config.OnSave = (terminal, c) => SaveConfig(terminal, c);
			return config;
		}

		private static void SaveConfig(ITerminal terminal, IConfiguration config)
		{
			var terminalInterface = terminal.GetTerminalAttribute().Interface;
			using (var stream = File.Create(ConfigFile(terminalInterface)))
				new XmlSerializer(config.GetType()).Serialize(stream, config);
			if (!string.IsNullOrEmpty(terminal.Id))
			{
				using (var key = Registry.LocalMachine.CreateSubKey(TerminalsKey))
					key?.SetValue(terminal.Id, terminalInterface);
			}
		}

		private static string ConfigFile(string terminalInterface)
		{
			var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LORROLIO", "EFTServer");
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, terminalInterface + ".config.xml");
		}

		/// <summary>
		/// Makes the folder, and gives all users full control of it where the platform keeps
		/// access rules.
		/// </summary>
		public static void SetAllUsersFullControlAccessRights(string path)
		{
			var directory = Directory.CreateDirectory(path);
			try
			{
				var security = directory.GetAccessControl();
				security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
					FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
					PropagationFlags.None, AccessControlType.Allow));
				directory.SetAccessControl(security);
			}
			catch (Exception e) when (e is PlatformNotSupportedException || e is NotImplementedException || e is UnauthorizedAccessException)
			{
				Logging.WriteToMainLog($"SetAllUsersFullControlAccessRights {path}: {e.Message}");
			}
		}

		/// <summary>
		/// to compare two files in C# we can use the FileInfo to get the details for the files and then compare, 
		/// first the size, then the full path and lastly the contents for the complete size of the file. 
		/// </summary>
		public static bool FilesAreEqual(FileInfo first, FileInfo second)
		{
			// Checking sizes first lets files of different length return without opening either
			// one.
			if (first.Length != second.Length)
				return false;

			// The same path means the same file, so the contents need not be read.
			if (string.Equals(first.FullName, second.FullName, StringComparison.OrdinalIgnoreCase))
				return true;

			// Rounds up so a partial last block is still read, e.g. a 20-byte file gives 20/8 =
			// 2.5, so 3 reads.
			int iterations = (int)Math.Ceiling(first.Length / (double)BYTES_TO_READ);

			using (FileStream fs1 = first.OpenRead())
			using (FileStream fs2 = second.OpenRead())
			{
				byte[] one = new byte[BYTES_TO_READ];
				byte[] two = new byte[BYTES_TO_READ];

				for (int i = 0; i < iterations; i++)
				{
					fs1.Read(one, 0, BYTES_TO_READ);
					fs2.Read(two, 0, BYTES_TO_READ);

					// Compares eight bytes at once as a single long instead of byte by byte.
					if (BitConverter.ToInt64(one, 0) != BitConverter.ToInt64(two, 0))
						return false;
				}
			}

			return true;
		}

		/// <summary>
		/// We derive the description from the enum NAME
		/// </summary>
		public static string GetTransactionStatusDescription(TransactionStatus transactionStatus)
		{
			var enumName = Enum.GetName(typeof(TransactionStatus), transactionStatus);
			// A value with no enum name yields "UNKNOWN_ID:" plus the number, e.g.
			// "UNKNOWN_ID:99"; any other value looks up the resource "TS_" + name, so each new
			// enum member needs a matching TS_ entry.
			return enumName == null ? "UNKNOWN_ID:" + (int)transactionStatus : CyviViaRes.ResourceManager.GetString("TS_" + enumName);
		}

		/// <summary>
		/// We need the password converted to a secure string.
		/// SecureString is an IDisposable.
		/// </summary>
		public static System.Security.SecureString ConvertToSecureString(string password)
		{
			if (password == null)
				throw new ArgumentNullException("password");

			var securePassword = new System.Security.SecureString();
			foreach (var c in password)
				securePassword.AppendChar(c);
			// Read-only, so callers cannot append further characters to the returned string.
			securePassword.MakeReadOnly();
			return securePassword;
		}
	}
}
