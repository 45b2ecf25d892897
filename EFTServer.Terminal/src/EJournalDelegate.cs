/*
 * Callback through which a terminal hands over electronic-journal text, returning a bool.
 */
namespace EFTServer.Terminal
{
    public delegate bool EJournalDelegate(ITerminal sender, string data);
}
