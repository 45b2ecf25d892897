namespace EFTServer.Comm.Tlv.Messages
{
    /// <summary>
    /// Every message has a header and a footer around its own body content.
    /// </summary>
    public interface ITlvMessage
    {
        TlvHeader Header { get; set; }
        TlvFooter Footer { get; set; }
    }
}
