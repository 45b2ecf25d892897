/*
 * Transaction kinds passed to OpenTransaction of IJournal and IEJournal; TT_UNKNOWN is 0, so it is
 * also the default value.
 */
namespace EFTServer.Terminal
{
    public enum JRNL_TransactionType
    {
        TT_UNKNOWN = 0,
        TT_PAYMENT = 1,
        TT_REPRINT = 2,
        TT_SUMMARY_REPORT = 3,
        TT_DIAGNOSIS = 4,
        TT_INIT = 5,
        TT_CANCELATION = 6,
        TT_REFUND = 7,
        TT_TEST_HOSTCONNECTION = 8,
        TT_LIST_UNSEND_TRANSACTIONS = 9,
        TT_CONNECT = 10,
        TT_DISCONNECT = 11,
        TT_RECOVERY = 12
    }
}
