namespace EFTServer.Terminal
{
    /// <summary>
    /// Values start at 1, so 0 is not a valid type.
    /// </summary>
    public enum TerminalType
    {
        Gekoppeld = 1,
        Geintegreerd = 2
    }
}
