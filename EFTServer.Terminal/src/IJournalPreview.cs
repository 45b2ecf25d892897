/*
 * An IJournal whose lines can also be cleared.
 */
using System;

namespace EFTServer.Terminal
{
    public interface IJournalPreview : IJournal, IDisposable
    {
        void ClearLines();
    }
}
