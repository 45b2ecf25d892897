/*
 * Icon shown beside a journal line. None is -1, so the default value 0 means Failed.
 */
namespace EFTServer.Terminal
{
    public enum JournalIcons
    {
        None = -1,
        Failed = 0,
        OK = 1,
        Info = 2,
        Printer = 3,
        GreenArrow = 4,
        Notepad = 5,
        GreenPlus = 6,
        Document = 7
    }
}
