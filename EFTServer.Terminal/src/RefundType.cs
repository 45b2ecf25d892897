namespace EFTServer.Terminal
{
    /// <summary>
    /// The values of ITerminalState.RefundType, as EFT.Init sets them: no refund, a refund that
    /// the program starts, or a refund made on the device.
    /// </summary>
    public enum RefundType
    {
        None = 0,
        AutoNoConfirm = 1,
        OnDevice = 2
    }
}
