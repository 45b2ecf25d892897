namespace EFTServer.Terminal
{
    /// <summary>
    /// Values of real types start at 1; None (0) stands where no type is known.
    /// </summary>
    public enum TerminalType
    {
        None = 0,
        Gekoppeld = 1,
        Geintegreerd = 2
    }
}
