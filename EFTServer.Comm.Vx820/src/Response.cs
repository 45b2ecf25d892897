/*
 * Declares callback signatures that each take a DeviceRequestOutput and return a bool, plus the
 * OutputDevice set that DeviceRequestOutput.OutDeviceTarget parses into.
 */
using EFTServer.Comm.Vx820.Commands;

namespace EFTServer.Comm.Vx820
{
    public delegate bool DisplayMessagedelegate(DeviceRequest.DeviceRequestOutput output);
    public delegate bool JournalPrinterDelegate(DeviceRequest.DeviceRequestOutput output);
    public delegate bool PrintReceiptDelegate(DeviceRequest.DeviceRequestOutput output);
    public enum OutputDevice
    {
        /// <summary>
        /// Returned for null or unrecognised device text; the other names match attribute values
        /// once hyphens are removed.
        /// </summary>
        Unknown = 0,
        Printer,
        JournalPrinter,
        CashierDisplay,
        EJournal,
    }
}
