/*
 * A display button: its position, its label, a click handler that receives the button itself, a
 * timeout in seconds, and accept and decline flags.
 */
using System;
using System.Threading.Tasks;

namespace EFTServer.Terminal
{
    public interface IButton
    {
        EFTButtonPosition Position { get; set; }

        string Text { get; set; }

        Func<IButton, Task> OnClick { get; }

        // seconds: 0 for none -1 for continious button
        int Timeout { get; set; }

        bool IsAcceptButton { get; set; }
        bool IsDeclineButton { get; set; }
    }
}
