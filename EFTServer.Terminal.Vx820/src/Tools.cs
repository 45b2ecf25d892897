using EFTServer.Comm.Vx820.Commands;
using DeviceRequestOutput = EFTServer.Comm.Vx820.Commands.DeviceRequest.DeviceRequestOutput;
using System.Collections.Generic;

namespace EFTServer.Terminal.Vx820
{
	static class Tools
	{
		/// <summary>Get a result from the overall result sent by the terminal.</summary>
		/// <param name="result">The result sent by the terminal.</param>
		/// <param name="message">Additional information.</param>
		/// <returns>The result of the transaction.</returns>
		public static (TransactionResultEnum, string) ParseResult(OverallResult? result, string message) {
			// With no result from the terminal, the outcome counts as aborted and takes the same
			// message as an explicit abort.
			if (!result.HasValue) {
				// A null message adds nothing after the abort text; otherwise the device error
				// heading goes after a blank line and before the message.
				return (TransactionResultEnum.Aborted, string.Concat(ConfigRes.TransactionAborted, message == null ? null : Helper.Prepend(message, "\r\n\r\n" + ConfigRes.DeviceErrorCode + ":\r\n")));
			}
			switch (result) {
			case OverallResult.Success:
				return (TransactionResultEnum.Success, null);
			case OverallResult.Aborted:
				return (TransactionResultEnum.Aborted, string.Concat(ConfigRes.TransactionAborted, message == null ? null : Helper.Prepend(message, "\r\n\r\n" + ConfigRes.DeviceErrorCode + ":\r\n")));
			case OverallResult.Failure:
				return (TransactionResultEnum.Failed, string.Concat(ConfigRes.TransactionFailed, message == null ? null : Helper.Prepend(message, "\r\n\r\n" + ConfigRes.DeviceErrorCode + ":\r\n")));
			// Any result value not listed counts as aborted rather than failed.
			default:
				return (TransactionResultEnum.Aborted, string.Concat(ConfigRes.TransactionAborted, message == null ? null : Helper.Prepend(message, "\r\n\r\n" + ConfigRes.DeviceErrorCode + ":\r\n")));
			}
		}

		/// <summary>Parse a receipt.</summary>
		/// <param name="output">The contents of the receipt.</param>
		/// <param name="receiptNumber">The receipt number.</param>
		/// <param name="receiptType">The default receipt type. If the actual receipt type is known, it will be used instead.</param>
		/// <returns>The parsed receipt.</returns>
		public static EFTReceipt ParseReceipt(DeviceRequestOutput output, string receiptNumber, ReceiptType receiptType) {
			// A signature request of either kind marks the receipt as one needing a signature.
			var signature = output.RequestMerchantSignature | output.RequestSignature;
			var lines = new List<PrintLine>();
			foreach (var line in output.TextLine) {
				// Null line data prints as an empty line; only the exact value "Double" gives
				// double height or width.
				lines.Add(new PrintLine(line.Data ?? "", false, line.Height == "Double", line.Width == "Double"));
			}
			// A merchant ticket type overrides the given receipt type, so the signature check
			// below affects only customer receipts.
			if (output.TicketType == "MerchantReceipt") {
				receiptType = signature ? ReceiptType.MerchantReceiptSignature : ReceiptType.MerchantReceipt;
			}
			if (receiptType == ReceiptType.CustomerReceipt && signature) {
				receiptType = ReceiptType.CustomerReceiptSignature;
			}
			return new EFTReceipt(receiptNumber, receiptType, lines, true);
		}
	}
}
