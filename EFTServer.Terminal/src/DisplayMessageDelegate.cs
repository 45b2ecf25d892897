/*
 * Callback a terminal uses to show a message, an optional image, and any number of buttons.
 */
using System.Drawing;

namespace EFTServer.Terminal
{
    public delegate bool DisplayMessageDelegate(ITerminal sender, string message, Image image = null,
        params IButton[] buttons);
}
