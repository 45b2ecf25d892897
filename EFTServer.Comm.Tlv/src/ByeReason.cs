using System;

namespace EFTServer.Comm.Tlv
{
    /// <summary>
    /// The values start at 1, so 0 has no name in this enum.
    /// </summary>
    public enum ByeReason : UInt16
    {
        Deactivate = 0x0001,
        Shutdown = 0x0002,
        Reboot = 0x0003,
        Reconnect = 0x0004,
        BatteryEmpty = 0x0005,
    }
}
