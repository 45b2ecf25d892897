using System;

namespace EFTServer.Comm.CyviVia
{
    /// <summary>
    /// CyviVia specific communication exception.
    /// </summary>
    public class CyviViaException : Exception
    {
        /// <summary>
        /// Failed CyviVia transaction result
        /// </summary>
        public CyviViaTransactionResult TransactionResult { get;}
        
        /// <summary>
        /// Create CyviVia communication exception with failed transaction result.
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="transactionResult">Failed CyviVia transaction result</param>
        public CyviViaException(string message, CyviViaTransactionResult transactionResult) : base(message)
        {
            // The property is get-only, so only this constructor can set the result.
            TransactionResult = transactionResult;
        }

        /// <summary>
        /// These constructors leave TransactionResult at its default, so callers cannot rely on a
        /// failed result being attached.
        /// </summary>
        public CyviViaException() { }
        public CyviViaException(string message)
            : base(message) { }

        /// <summary>
        /// This wraps an underlying error and still leaves TransactionResult at its default.
        /// </summary>
        public CyviViaException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
