/*
 * Where a button sits on the display; DemoTerminal puts Abort on the Left, Deny in the Middle and
 * Approve on the Right.
 */
namespace EFTServer.Terminal
{
    public enum EFTButtonPosition
    {
        Left,
        Middle,
        Right
    }
}
