namespace EFTServer.Terminal
{
    /// <summary>
    /// The values of ITerminalState.Status.
    /// </summary>
    public static class TerminalStatus
    {
        public const int NotConnected = 0;
        public const int TS_OPEN = 1;
        public const int TS_BUSY = 2;
    }
}
