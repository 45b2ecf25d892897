/*
 * One receipt's lines, plus the flag BrivaLor sets for merchant receipts.
 */
using System.Collections.Generic;

namespace EFTServer.Comm.CyviVia
{
    public class CyviViaReceipt
    {
        public IEnumerable<string> Lines;
        public bool IsMerchantReceipt;

        public CyviViaReceipt(List<string> lines, bool isMerchantReceipt)
        {
            Lines = lines;
            IsMerchantReceipt = isMerchantReceipt;
        }
    }
}
