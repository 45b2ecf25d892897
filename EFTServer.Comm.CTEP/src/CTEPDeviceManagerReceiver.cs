/*
 * Relays CTEP service and terminal callbacks into the manager's device list: service start, stop
 * or error set the running flag and clear the list, a connect wraps the terminal in a new device
 * for the manager, and a disconnect or event is matched to a listed device by identifier.
 */
using CTEPDotNetLib;
using System.Linq;

namespace EFTServer.Comm.CTEP
{
	public class CTEPDeviceManagerReceiver : IServiceListener, IServiceNotificationsListener
	{
		#region Fields and Constructor
		private bool _running;
		public bool Running => _running;

		private readonly CTEPDeviceManager _manager;

		public CTEPDeviceManagerReceiver (CTEPDeviceManager manager)
		{
			_manager = manager;
		}
		#endregion

		#region Public Methods
		public void OnServiceStart() {
			_running = true;
			_manager.Devices?.Clear ();
		}

		public void OnServiceStop () {
			_running = false;
			_manager.Devices.Clear ();
		}

		public void OnServiceError () {
			_running = false;
			_manager.Devices.Clear ();
		}

		public void OnTerminalConnect(Terminal terminal) {
			_manager.OnDeviceConnected (new CTEPPosDevice (terminal));
		}

		public void OnTerminalDisconnect(Terminal terminal) {
			var id = terminal.identifier ();
			// Matched by Id; a terminal that is not in the list is skipped, so nothing is
			// disconnected or removed.
			var device = _manager.Devices.FirstOrDefault (t => t.Id == id);
			if (device != null) {
				device.DoDisconnect ();
				_manager.Devices.Remove (device);
			}
		}

		public void OnTerminalEvent(TerminalEvent terminalEvent) {
			var id = terminalEvent.terminalIdentifier ();
			var device = _manager.Devices.FirstOrDefault (t => t.Id == id);
			// Events from terminals with no listed device are dropped.
			device?.EventOccured (terminalEvent);
		}
		#endregion
	}
}
