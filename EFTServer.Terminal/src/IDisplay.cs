/*
 * A window that can be shown, hidden, and updated with text, an image and buttons.
 */
using System;
using System.Drawing;

namespace EFTServer.Terminal
{
    public interface IDisplay : IDisposable
    {
        void ShowWindow();
        void HideWindow();
        void Update(string sText, Image image, params IButton[] buttons);
    }
}
