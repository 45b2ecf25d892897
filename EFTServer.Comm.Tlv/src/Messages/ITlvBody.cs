namespace EFTServer.Comm.Tlv.Messages
{
    /// <summary>
    /// Marks the body classes that a TlvMessage can carry; the class name is its MessageType.
    /// </summary>
    public interface ITlvBody
    {
    }
}
