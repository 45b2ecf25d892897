namespace EFTServer.Terminal
{
    /// <summary>
    /// Unknown is 0, which is also the default value of a field that has not been set.
    /// </summary>
    public enum TransactionResultEnum
    {
        Unknown = 0, // Denkbaar, Te Laat
        Success = 1,
        Failed = 2,
        Aborted = 3,
        Busy = 4,
        Started = 5,
        Timeout = 6,
        Offline = 7 //Denkbaar, terminal (bic) niet gereed 
    }
}
