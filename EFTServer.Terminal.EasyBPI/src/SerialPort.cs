/*
 * Names serial ports COM1 to COM16, each valued at its port number, which EasyBPITerminal passes
 * on as an int.
 */
namespace EFTServer.Terminal.EasyBPI
{
    public enum SerialPort
    {
        COM1 = 1,
        COM2 = 2,
        COM3 = 3,
        COM4 = 4,
        COM5 = 5,
        COM6 = 6,
        COM7 = 7,
        COM8 = 8,
        COM9 = 9,
        COM10 = 10,
        COM11 = 11,
        COM12 = 12,
        COM13 = 13,
        COM14 = 14,
        COM15 = 15,
        COM16 = 16
    }
}
