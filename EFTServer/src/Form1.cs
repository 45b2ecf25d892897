/*
 * The main window sets up one terminal and its helpers, then hands them to an EFT object that does
 * the work. The constructor resolves the stored terminal name to an interface, falling back to a
 * Dummy terminal, and loads its configuration. It then builds logging, both journals, the
 * semaphore, the display and the printer, and creates the EFT; Load runs its Init. The EFT's
 * OnStateChanged event drives UpdateLayoutForTerminal, which enables menus by the terminal's
 * support flags and starts or stops MessageReceiverForm. A settings change tears the EFT down and
 * rebuilds the same chain in the same order. Closing only hides the window unless an exit menu
 * item allowed it.
 */
using System;
using System.Configuration;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenroNo;
using EFTServer.Terminal;
using EFTServer.Terminal.Dummy;
using Microsoft.Win32;
using System.Reflection;
using System.IO;
using System.Diagnostics;

namespace EFTServer
{
	public partial class Form1 : Form, ITerminalHost
	{
		/// <summary>
		/// Each property opens the registry key on every get and set, with no caching; a missing
		/// value falls back to the default written in the getter.
		/// </summary>
		private class TerminalState : ITerminalState
		{
			public int Status
			{
				get { return ReadValueFromRegistry("TerminalStatus") ?? TerminalStatus.NotConnected; }
				set { WriteValueToRegistry("TerminalStatus", value); }
			}

			public int RefundType
			{
				get { return ReadValueFromRegistry("TerminalRefundType") ?? (int)(EFTServer.Terminal.RefundType.AutoNoConfirm); }
				set { WriteValueToRegistry("TerminalRefundType", value); }
			}

			public TerminalType Type
			{
				get { return (TerminalType)(ReadValueFromRegistry("TerminalType") ?? (int)TerminalType.None); }
				set { WriteValueToRegistry("TerminalType", (int)value); }
			}

			private static void WriteValueToRegistry(string sKey, int nValue)
			{
				Logging.WriteToMainLog("WriteValueToRegistry: " + sKey + ": " + nValue);

				using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\LORROLIO\\EFTServer"))
				{
					key?.SetValue(sKey, nValue);
				}
			}

			private static int? ReadValueFromRegistry(string sKey)
			{
				Logging.WriteToMainLog("ReadValueFromRegistry: " + sKey);

				using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\LORROLIO\\EFTServer"))
				{
					// The as int? cast turns a value stored as any other kind, such as a string,
					// into null, so the caller's default applies.
					return key?.GetValue(sKey) as int?;
				}
			}
		}

		/// <summary>
		/// Set only by the two exit handlers; while false, FormClosing cancels the close and hides
		/// the window instead.
		/// </summary>
		private bool _bCanClose;
		/// <summary>
		/// Makes the startup timer hide the window once only.
		/// </summary>
		private bool _bHiddenAtStartup;

		// A pointer back to the owner EFT object
		private EFT _eft;

		// Logging for failure journal and others
		private IEJournal _eJournal;

		// Customer info journal (contains everything the customer has seen on the terminal display)
		private IJournal _journal;

		// Display class for this terminal
		private IDisplay _display;

		// Printer class for this terminal
		private IPrinter _printer;

		/// <summary>
		/// Always false in the constructor; passed unchanged to every Init call.
		/// </summary>
		private readonly bool _testEnvironment;

		private void UpdateLayoutForTerminal(ITerminal terminal)
		{
			// OnStateChanged can be raised off the UI thread, so the control updates are
			// marshalled to this form's thread, or run directly when already on it.
			ThreadSafe.InvokeOnMainThread(this, () =>
			{
				var bConnected = terminal?.Connected ?? false;
				var support = terminal?.GetTerminalAttribute()?.TerminalSupport ?? TerminalSupport.None;

				// This block runs only when the connection state differs from
				// TerminalMenu.Enabled, so it refreshes the items on a connect or disconnect
				// change and leaves them as they are otherwise.
				if (TerminalMenu.Enabled != bConnected)
				{
					// Toolbar buttons need both a connection and the support flag, while the menu
					// items below check only support because their parent TerminalMenu is disabled
					// when not connected.
					toolStripButtonPay.Enabled = bConnected && support.HasFlag(TerminalSupport.Payment);
					toolStripButtonReprint.Enabled = bConnected && support.HasFlag(TerminalSupport.Reprint);
					toolStripButtonSummaryReport.Enabled = bConnected && support.HasFlag(TerminalSupport.Reconciliation);
					TerminalInfoMenuItem.Enabled = bConnected && support.HasFlag(TerminalSupport.TerminalInfo);

					TerminalMenu.Enabled = bConnected;
					PaymentMenuItem.Enabled = support.HasFlag(TerminalSupport.Payment);
					RefundMenuItem.Enabled = support.HasFlag(TerminalSupport.Refund);
					ReprintMenuItem.Enabled = support.HasFlag(TerminalSupport.Reprint);
					PrintSummaryReportMenuItem.Enabled = support.HasFlag(TerminalSupport.Reconciliation);
					PrintSummaryReportWithParametersMenuItem.Enabled = support.HasFlag(TerminalSupport.ReconciliationWithParam);
					PrintSummaryReportWithParametersMenuItem.Visible = support.HasFlag(TerminalSupport.ReconciliationWithParam);
					listBoxReceipt.Enabled = bConnected;
				}

				// Each change that reports a connection re-stores the current EFT, form, display
				// and printer; Stop clears them all.
				if (bConnected)
				{
					MessageReceiverForm.Start(_eft, this, _display, _printer);
				}
				else
				{
					MessageReceiverForm.Stop();
				}
			});
		}

		public Form1()
		{
			WorkStationID = Environment.MachineName;
			var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			Logging.WriteToMainLog("EFTServer " + version + " started");

			_testEnvironment = false;

			// The UI culture is set before InitializeComponent so the designer's localized
			// resources load in that culture.
			SetThreadCultureFromOpenstore();

			InitializeComponent(); // Nodig voor VisualStudio. Maakt denk ik componenten aan

			toolTipButtonClearReceipt.SetToolTip(buttonClearReceipt, strings.MSG_CLEAR_RECEIPT);
			toolTipButtonClearReceipt.SetToolTip(buttonClearJournal, strings.MSG_CLEAR_JOURNAL);

			// Make sure the data folder is accessible for all users.
			Tools.SetAllUsersFullControlAccessRights(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\LORROLIO");

			if (string.IsNullOrEmpty(MyAppSettings.TerminalName))
			{
				MyAppSettings.TerminalName = "Dummy";
			}

			var dict = Tools.GetTerminals();

			// A name that is neither an interface nor a saved device name gives a null interface;
			// if CreateTerminal then returns null, the Dummy branch below takes over.
			var deviceInterface = dict.ContainsKey(MyAppSettings.TerminalName) ? dict[MyAppSettings.TerminalName] : null;

			ITerminal selectedTerminal = TerminalHelper.CreateTerminal(deviceInterface);
			var terminalInfo = selectedTerminal?.GetTerminalAttribute();

			IConfiguration config;
			if (selectedTerminal == null)
			{
				selectedTerminal = new DummyTerminal("Dummy");
				terminalInfo = selectedTerminal.GetTerminalAttribute();
				MyAppSettings.TerminalName = selectedTerminal.Id; // Something is wrong, no terminal. Choose Dummy
				config = Tools.LoadConfig(terminalInfo.Interface, typeof(EFTServer.Terminal.Dummy.Configuration));
			}
			else
			{
				config = Tools.LoadConfig(terminalInfo.Interface, TerminalHelper.GetTerminalConfigType(deviceInterface));
			}

			// The terminal keeps the stored name, which may be a saved device name, so a later
			// config save records that name against its interface.
			selectedTerminal.Id = MyAppSettings.TerminalName;

			var logging = new Logging(terminalInfo.Interface, config.Logging);
			_eJournal = new EJournal(terminalInfo.Interface, logging);

			_journal = new Journal(terminalInfo.Interface, listViewJournal, logging);

			// The semaphore is keyed by interface name, so each terminal interface keeps its own
			// interrupted-transaction marker.
			var semaphore = new Semaphore(terminalInfo.Interface + ".EFT");
			_display = new DisplayForm(logging);
			// Without a handle, InvokeRequired reports false, and calls from terminal threads
			// would run on those threads instead of this one.
			var displayHandle = ((DisplayForm)_display).Handle; // Create handle in main thread

			// The printer is told whether receipts are integrated; listBoxReceipt is the list it
			// is given to write to.
			_printer = new Printer(config.ReceiptOutput == ReceiptOutputEnum.integrated, listBoxReceipt, logging);

			_eft = new EFT(selectedTerminal, config, _journal, _eJournal, new TerminalState(), logging, semaphore);
			_eft.OnStateChanged += UpdateLayoutForTerminal;
			// Sets the initial layout directly, because the event has not fired yet.
			UpdateLayoutForTerminal(selectedTerminal);
		}

		private async void Form1_Load(object sender, EventArgs e)
		{
			Text = "EFTServer .NET - " + _eft.Terminal.Id;

			await _eft.Init(this, _display, _printer, "terminal", new SocketLocalCreator(), _testEnvironment, true, CancellationToken.None);
		}

		/// <summary>
		/// Editors are correct set the culture depending on OpenStore path
		/// 
		/// Example:
		/// HKEY_LOCAL_MACHINE\SOFTWARE\LORROLIO\AppStatus\OpenStore
		/// Path = "C:\LORROLIO\1043.opt"
		/// Thread culture set to 1043 (dutch)
		/// </summary>
		private void SetThreadCultureFromOpenstore()
		{
			Logging.WriteToMainLog("SetThreadCultureFromOpenstore");
			using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\LORROLIO\\AppStatus\\OpenStore", false))
			{
				// With a Path of "C:\X\1043.opt", the split on ".opt" gives "C:\X\1043", whose
				// last segment "1043" parses to locale 1043; a missing value, a non-numeric
				// segment or zero leaves the culture unchanged.
				if (key?.GetValue("Path") is string value)
				{
					var args = value.Split(new[] { ".opt" }, StringSplitOptions.RemoveEmptyEntries);
					if (args.Length > 0)
					{
						var parts = args[0].Split(new[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
						if (int.TryParse(parts[parts.Length - 1], out var locale) && locale > 0)
						{
							Logging.WriteToMainLog("Thread culture set to " + locale);
							var ci = new System.Globalization.CultureInfo(locale);
							Thread.CurrentThread.CurrentCulture = ci;
							Thread.CurrentThread.CurrentUICulture = ci;
						}
					}
				}
			}
		}

		/// <summary>
		/// Catch internal WM_...
		/// </summary>
		/// <param name="m"></param>
		protected override void WndProc(ref Message m)
		{
			// The base handler runs first so normal messages are processed; messages that arrive
			// while _eft is null are not acted on.
			base.WndProc(ref m);

			if (_eft == null)
			{
				return;
			}

			if (m.Msg == NativeMethods.WM_SHOWME)
			{
				_eft?.Logging.WriteToLog("WM_SHOWME");
				ShowMe();
			}
		}

		void ShowMe()
		{
			Logging.WriteToMainLog("ShowMe");
			if (WindowState == FormWindowState.Minimized)
			{
				WindowState = FormWindowState.Normal;
			}
			Show();
			// Switching TopMost on and back brings the window to the front without leaving it
			// always on top.
			bool topMost = TopMost;
			// Make us topmost
			TopMost = true;
			// Restore previous state
			TopMost = topMost;
		}

		private async void ExitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("Exit");

			// Stop polling relevant socket connection first (in case we were listening for MSG_INIT)
			await _eft.Disconnect();

			_bCanClose = true;
			Application.Exit();
		}

		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			Logging.WriteToMainLog("Form1_FormClosing");

			try
			{
				// The configuration is saved on every close attempt, including ones that only hide
				// the window; a failed save is logged and does not stop the close.
				_eft.Config.Save(_eft.Terminal);
			}
			catch (Exception ex)
			{
				Logging.WriteToMainLog("Failed to save settings: " + ex.Message);
			}

			// Alleen echt afsluiten nadat gebruiker dit uit het menu heeft geselecteerd.
			if (!_bCanClose)
			{
				// Cancelling the close keeps the process running with only the tray icon.
				Hide();
				e.Cancel = true;
			}
			else
			{
				// The tray icon goes with the program; under Mono a visible one keeps the process alive.
				notifyIcon1.Visible = false;
			}
		}

		private void NotifyIcon1_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("NotifyIcon1_Click: Show");
			Show();
		}

		/// <summary>
		/// Unlike the other exit handler, this one exits without disconnecting the EFT first.
		/// </summary>
		private void ExitToolStripMenuItem1_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("Exit");
			_bCanClose = true;
			Application.Exit();
		}

		private void AboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var about = new AboutBox1();
			about.ShowDialog();
		}

		private async void SettingsToolStripMenuItem1_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("Settings");

			var sf = new SettingsForm(_eft.Terminal.Id, _eft.Info.Interface, _eft.Config);

			// Nothing is rebuilt unless the dialog returns OK and reports a change.
			if (sf.ShowDialog() == DialogResult.OK && sf.Modified)
			{
				// Add a log entry in the visible journal first
				listViewJournal.DisplayText(DateTime.Now, strings.JOURNAL_BEGIN_DISCONNECT, JournalIcons.GreenPlus);
				// The old terminal is disconnected and its config saved before the views are
				// cleared and the new terminal is built.
				await _eft.Disconnect();
				_eft.Config.Save(_eft.Terminal);
				listBoxReceipt.Items.Clear();
				listViewJournal.Items.Clear();

				var terminal = TerminalHelper.CreateTerminal(sf.NewInterfaceName);
				var terminalInfo = terminal?.GetTerminalAttribute();

				IConfiguration config;
				if (terminal == null)
				{
					terminal = new DummyTerminal("Dummy");
					terminalInfo = terminal.GetTerminalAttribute();
					MyAppSettings.TerminalName = terminal.Id; // Something is wrong, no terminal. Choose Dummy
					config = Tools.LoadConfig(terminalInfo.Interface, typeof(EFTServer.Terminal.Dummy.Configuration));
				}
				else
				{
					// The new device name is set before the save, so SaveConfig records that name
					// against the new interface.
					terminal.Id = sf.NewDeviceName;
					MyAppSettings.TerminalName = terminal.Id;

					sf.NewConfiguration.Save(terminal);

					config = Tools.LoadConfig(terminalInfo.Interface, TerminalHelper.GetTerminalConfigType(sf.NewInterfaceName));
				}

				//
				// Recreate EFT object
				//
				await _eft.Disconnect();

				// Dispose runs after a second Disconnect, so the old EFT is stopped before it is
				// released.
				await _eft.Dispose(true);

				_eft = null;
				// While _eft is null, WndProc ignores messages and MessageReceiverForm holds no
				// EFT, so neither reaches the disposed instance during the rebuild.
				MessageReceiverForm.UpdateEFT(null);

				var logging = new Logging(terminalInfo.Interface, config.Logging);
				_eJournal = new EJournal(terminalInfo.Interface, logging);
				_journal = new Journal(terminalInfo.Interface, listViewJournal, logging);
				var semaphore = new Semaphore(terminalInfo.Interface + ".EFT");
				_display = new DisplayForm(logging);
				// Forces the new display's handle onto this thread, as in the constructor.
				var displayHandle = ((DisplayForm)_display).Handle;
				_printer = new Printer(config.ReceiptOutput == ReceiptOutputEnum.integrated, listBoxReceipt, logging);
				_eft = new EFT(terminal, config, _journal, _eJournal, new TerminalState(), logging, semaphore);
				MessageReceiverForm.UpdateEFT(_eft);
				Text = @"EFTServer .NET - " + _eft.Terminal.Id;
				
				// Update the UI
				_eft.OnStateChanged += UpdateLayoutForTerminal;
				UpdateLayoutForTerminal(terminal);
				await _eft.Init(this, _display, _printer, "terminal", new SocketLocalCreator(), _testEnvironment, true, CancellationToken.None);
			}
		}

		private async void ToolStripButtonPay_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("Pay");

			var bConnectViaNet = false;

			{
				var frm = new FormPayment();

				// A zero or negative amount starts no payment.
				if (frm.ShowDialog() == DialogResult.OK && frm.Amount > 0)
				{
					var localReceipt = CreateReceiptNumber();
					await _eft.StartPayment(_display, _printer, bConnectViaNet, frm.Amount, localReceipt, DateTime.Now /* Doesn't really matter here */, CancellationToken.None);
				}
			}
		}

		private async void ToolStripButtonReprint_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("Reprint");

			var localReceipt = CreateReceiptNumber();

			await _eft.Reprint(_display, _printer, localReceipt, DateTime.Now /* Doesn't really matter here */, CancellationToken.None);
		}

		private void ToolStripButtonViewJournal_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("ViewJournal");

			var frmJournal = new JournalForm( _eft.Info.Interface, listViewJournal, _printer);
			frmJournal.ShowDialog();
		}

		private void ButtonClearReceipt_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("ClearReceipt");
			listBoxReceipt.Items.Clear();
		}

		private void ButtonClearJournal_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("ClearJournal");
			listViewJournal.Items.Clear();
		}

		private async void PrintSummaryReportToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("PrintSummary");

			var localReceipt = CreateReceiptNumber();
			await _eft.PrintSummaryReport(_display, _printer, localReceipt, null, DateTime.Now, CancellationToken.None);
		}

		private void ToolStripButtonSummaryReport_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("SummaryReport");
			// Reuses the menu handler; that handler is async void, so its work is not awaited
			// here.
			PrintSummaryReportToolStripMenuItem_Click(sender, e);
		}

		private void Timer1_Tick(object sender, EventArgs e)
		{
			// The first tick hides the window once and the timer is stopped, so later ticks do not
			// occur.
			if (!_bHiddenAtStartup)
			{
				Logging.WriteToMainLog("Autohide");
				_bHiddenAtStartup = true;
				Hide();
			}

			tmrHideAtStartup.Stop();
		}

		private async void ReconciliatieMetParametersAfdrukkenToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("ReconciliatieMetParametersAfdrukken");

			// The dialog starts from the configured shift number; the value picked there is what
			// goes to the report.
			var frmReconciliation = new ReconciliationForm( _eft.Config.ShiftNumber);
			if (frmReconciliation.ShowDialog() == DialogResult.OK)
			{
				var localReceipt = CreateReceiptNumber();
				await _eft.PrintSummaryReport(_display, _printer, localReceipt, frmReconciliation.ShiftNumber, DateTime.Now, CancellationToken.None);
			}
		}

		private async void RefundToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Logging.WriteToMainLog("Refund");

			// The loop asks again after each wrong password and ends only on a match or when the
			// dialog is cancelled.
			while (true)
			{
				var frmPassword = new FormPassword();
				// ask for the refund password
				if (frmPassword.ShowDialog() != DialogResult.OK)
				{
					// Return without making changes.
					return;
				}

				// The check is an exact string match against the configured refund password.
				if (frmPassword.Password == _eft.Config.RefundPassword)
				{
					break;
				}

				MessageBox.Show(strings.MSG_REFUND_AUTH_MESSAGE, "INFO", MessageBoxButtons.OK,
					MessageBoxIcon.Asterisk);
				Logging.WriteToMainLog(strings.MSG_REFUND_AUTH_MESSAGE);
			}

			Logging.WriteToMainLog("Refund started");

			var bConnectViaNet = false;

			{
				var frm = new FormPayment {IsRefund = true};

				if (frm.ShowDialog() == DialogResult.OK)
				{
					var localReceipt = CreateReceiptNumber();
					await _eft.StartRefund(_display, _printer, bConnectViaNet, frm.Amount, localReceipt, DateTime.Now /* Doesn't really matter here */, CancellationToken.None);
				}
			}
		}

		private string CreateReceiptNumber()
		{
			// At 14:07:09 the transaction number is 14 and the time is 7*100+9 = 709, so two calls
			// within the same second give the same receipt number, and the same numbers come back
			// the next day.
			var transActionNumber = DateTime.Now.Hour; // Use time for unique transactionnumbers
			var time = DateTime.Now.Minute * 100 + DateTime.Now.Second; 
			return Helper.BuildReceiptNumber(0, transActionNumber, time);
		}

		public string WorkStationID { get; }

		private async void deviceInfoToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The token cancels the request after ten seconds; a timeout or any other failure
			// shows the same error box.
			using var cts = new CancellationTokenSource(10 * 1000);
			try
			{
				
				var frm = new DeviceInfo(await _eft.TerminalInfo(cts.Token));
				frm.ShowDialog();
			}
			catch (Exception)
			{
				MessageBox.Show("Unable to retreive device information", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		/// <summary>
		/// This host takes no action on callback registration, so terminals get no callbacks
		/// through it.
		/// </summary>
		public void RegisterCallbackWorldLine(ITerminal terminal, string terminalId, Action<string> callback)
		{
		}

		public void RegisterCallbackAdyen(ITerminal terminal, string poiId, Action<string> callback)
		{
		}

		public void UnregisterCallback(ITerminal terminal)
		{
		}

		private void updateToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// Any result but Abort returns silently; Abort is thrown so it ends in the same
				// failure message as any exception.
				if ((ProgressForm.ShowDialog("Downloading", "Downloading EFTServer Update", 
						false, TimeSpan.FromSeconds(120), DownloadUpdate) != DialogResult.Abort))
					return;

				throw new Exception();
			}
			catch (Exception)
			{
				MessageBox.Show(strings.UpdateFailed, strings.Error, MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}
		
		private async Task DownloadUpdate(CancellationToken token, SetStateDelegate onState, SetProgressDelegate onProgress)
		{
			// The ".exe" suffix makes the downloaded file start as an executable through
			// Process.Start.
			string tempFile = Path.GetTempFileName() + ".exe";

			using (var client = new WebClient())
			using (token.Register(client.CancelAsync))
			{
				client.DownloadProgressChanged += (s, e) => { onProgress?.Invoke(e.ProgressPercentage, 110); };

				// The address comes from the UpdateUrl app setting when present, otherwise from
				// the built-in address.
				await client.DownloadFileTaskAsync(ConfigurationManager.AppSettings["UpdateUrl"] ?? "https://download.example/EFTServer/EFTServer.exe", tempFile);
			}

			var fileInfo = new FileInfo(tempFile);

			// The download is started only when the file exists and is not empty; otherwise the
			// exception reaches the caller.
			if (fileInfo.Exists && fileInfo.Length > 0)
			{
				var lcid = 1043;

				Process.Start(tempFile, $"/clone_wait /L{lcid} /z\"Unattended\"");

				// Environment.Exit does not raise FormClosing, so the configuration is not saved
				// on this path.
				Environment.Exit(0);
			}
			else
				throw new Exception("Executable not found");
			
		}
	}
}
