/*
 * Mutable result that BrivaLor's handlers fill in as a session proceeds and that every public
 * operation returns.
 */
using System.Collections.Generic;

namespace EFTServer.Comm.CyviVia
{
    public class CyviViaTransactionResult
    {
        /// <summary>
        /// Print handlers fill this only while it is Undefined, whereas transaction-complete, abort
        /// and failure paths overwrite it.
        /// </summary>
        public TransactionStatus Result { get; set; }
        /// <summary>
        /// Status copied from the terminal's print command.
        /// </summary>
        public TransactionStatus Status { get; set; }
        public string OrderRef { get; set; }
        public string AidCard { get; set; }
        public string AppPreferredName { get; set; }
        public int? AmountInCents { get; set; }
        public string Reason { get; set; }
        public List<CyviViaReceipt> Receipts { get; set; }
        public bool IsRecovery { get; set; }

        public CyviViaTransactionResult(TransactionStatus result = TransactionStatus.Undefined,
            int? amountInCents = null, string orderRef = null, string aidCard = null, string appPreferredName = null, TransactionStatus status = TransactionStatus.Undefined, List<CyviViaReceipt> receipts = null, bool isRecovery = false)
        {
            Result = result;
            AmountInCents = amountInCents;
            OrderRef = orderRef;
            AidCard = aidCard;
            AppPreferredName = appPreferredName;
            Status = status;
            // A null receipts argument yields an empty list, so handlers can add receipts without
            // a check.
            Receipts = receipts ?? new List<CyviViaReceipt>();
            IsRecovery = isRecovery;
        }
    }
}
