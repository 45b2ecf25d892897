/*
 * Converts what a payment terminal reports into the application's receipt and transaction-result
 * types. ParseReceipts turns each ticket's header, body and footer into print lines.
 * ExtractCardType scans those receipts for a card identifier in parentheses and falls back to
 * matching brand names through TryMatchCardByAID and TryMatchCardByName. ParseTransactionResult
 * maps the terminal's result to a status and message, and uses ParseResultCode for declines. All
 * members are static and keep no state; the card-matching methods share the value (CardType)999999
 * as their "no card found" marker.
 */
using EFTServer.Comm.Tlv.Messages.Groups;
using EFTServer.Comm.Tlv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EFTServer.Terminal.Tlv;

public static class Tools
{
    /// <summary>
    /// Returns the no-match marker when receipts is empty or no line matches. Within one receipt,
    /// AID matching runs over every line before any name matching, so an AID on a later line wins
    /// over a brand name on an earlier one.
    /// </summary>
    public static CardType ExtractCardType(IEnumerable<EFTReceipt> receipts)
    {
        var result = (CardType)999999;
        // The first receipt that names a card decides the card type; later receipts that name
        // none leave it as it is.
        foreach (var receipt in receipts)
        {
            // Count() walks the Lines sequence; receipts without lines are skipped.
            if (receipt.Lines.Count() > 0 && result == (CardType)999999)
            {

                // DefaultIfEmpty stops First from throwing when no line matches, and First takes
                // the earliest matching line.
                result = receipt.Lines.Select(l => TryMatchCardByAID(l.Value)).Where(c => c != (CardType)999999).DefaultIfEmpty((CardType)999999).First();

                if (result == (CardType)999999)
                {
                    result = receipt.Lines.Select(l => TryMatchCardByName(l.Value)).Where(c => c != (CardType)999999).DefaultIfEmpty((CardType)999999).First();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Journal tickets, and tickets whose header, body and footer are all null or blank, produce no
    /// receipt. Every receipt gets the same receiptNumber, and each line becomes a PrintLine with
    /// all three flags false.
    /// </summary>
    public static IEnumerable<EFTReceipt> ParseReceipts(List<TicketData> ticketData, string receiptNumber)
    {
        List<EFTReceipt> receipts = new();

        foreach (var ticket in ticketData)
        {
            List<string> lines = new();
            if (!string.IsNullOrWhiteSpace(ticket.TicketHeader))
            {
                // '\r' and '\n' split separately, so a "\r\n" pair leaves an empty entry between
                // them: "A\r\nB" gives "A", "", "B". The empty entries are kept as blank lines.
                lines.AddRange(ticket.TicketHeader?.Split(new[] { '\r', '\n' }));
            }
            if (!string.IsNullOrWhiteSpace(ticket.TicketBody))
            {
                lines.AddRange(ticket.TicketBody?.Split(new[] { '\r', '\n' }));
            }
            if (!string.IsNullOrWhiteSpace(ticket.TicketFooter))
            {
                lines.AddRange(ticket.TicketFooter?.Split(new[] { '\r', '\n' }));
            }

            if (lines.Count > 0)
            {
                var receiptType = ReceiptType.CustomerReceipt;
                switch (ticket.TicketType)
                {
                    case Comm.Tlv.TicketType.Journal:
                        // continue skips the Add below, so journal tickets never become receipts.
                        continue;
                    case Comm.Tlv.TicketType.CardHolder:
                        receiptType = ReceiptType.CustomerReceipt;
                        break;
                    case Comm.Tlv.TicketType.Merchant:
                        receiptType = ReceiptType.MerchantReceipt;
                        break;
                    // Any ticket type not listed here (totals) stays a customer receipt.
                }
                receipts.Add(new EFTReceipt(receiptNumber, receiptType, lines.Select(l => new PrintLine(l, false, false, false)), true));
            }
        }

        return receipts;
    }

    /// <summary>
    /// Lowercases the line and strips spaces, underscores, dots and hyphens, so "Master-Card"
    /// becomes "mastercard". Checks run in order and each later match overwrites an earlier one, so
    /// a line containing both "maestro" and "visa" yields CreditVISA, and "vpay" and "chipknip"
    /// have the final say.
    /// </summary>
    public static CardType TryMatchCardByName(string printLine)
    {
        var result = (CardType)999999;
        var lower = printLine.ToLower()
            .Replace(" ", "")
            .Replace("_", "")
            .Replace(".", "")
            .Replace("-", "");

        if (lower.Contains("maestro"))
        {
            result = CardType.CreditEDCMAESTRO;
        }
        if (lower.Contains("mastercard"))
        {
            result = CardType.CreditMASTER;
        }
        if (lower.Contains("diners"))
        {
            result = CardType.CreditDINERS;
        }
        if (lower.Contains("americanexpress"))
        {
            result = CardType.CreditAMEX;
        }
        if (lower.Contains("amex"))
        {
            result = CardType.CreditAMEX;
        }
        if (lower.Contains("visa"))
        {
            result = CardType.CreditVISA;
        }

        if (lower.Contains("vpay"))
        {
            result = CardType.VPay;
        }

        if (lower.Contains("chipknip"))
        {
            result = CardType.Chipknip;
        }

        return result;
    }

    public static CardType TryMatchCardByAID(string aidLine)
    {
        var result = (CardType)999999;

        // Only the first "(A0" is used, and the text between it and the next ')' goes to
        // CardTypeHelper without the parenthesis. For example, "x (A0123) y" passes "A0123".
        if (aidLine != null && aidLine.Contains("(A0"))
        {
            var aidStart = aidLine.IndexOf("(A0", StringComparison.Ordinal);
            var aidEnd = aidLine.IndexOf(")", aidStart, StringComparison.Ordinal);
            // IndexOf returns -1 when no ')' follows, which this check rejects.
            if (aidStart >= 0 && aidEnd > aidStart)
            {
                result = CardTypeHelper.GetCardInfoByAId(aidLine.Substring(aidStart + 1, aidEnd - aidStart - 1));
            }
        }
        return result;
    }

    /// <summary>
    /// Uppercases only the first character and keeps the rest as given. For one character or an
    /// empty string, ToUpper on the whole string gives the same result.
    /// </summary>
    public static string? FirstLetterToUpper(string? str)
    {
        if (str == null)
            return null;

        if (str.Length > 1)
            return char.ToUpper(str[0]) + str.Substring(1);

        return str.ToUpper();
    }

    /// <summary>
    /// Card problem, invalid card, blocked and rejected codes give Failed with the terminal's last
    /// message. Card removed, busy and aborted codes give Aborted with a resource text.
    /// NotAvailable and any unlisted code put the code on the error-label line with no detail line.
    /// </summary>
    public static (TransactionResultEnum resultEnum, string message) ParseResultCode(EFTServer.Comm.Tlv.ResultCode resultCode, string lastMessage)
    {
        switch (resultCode)
        {
            case EFTServer.Comm.Tlv.ResultCode.CtapCardProblem:
            case EFTServer.Comm.Tlv.ResultCode.CtapCardInvalid:
            case EFTServer.Comm.Tlv.ResultCode.CtapBlocked:
            case EFTServer.Comm.Tlv.ResultCode.Rejected:
                return (TransactionResultEnum.Failed, $"{ConfigRes.TransactionFailed}\r\n\r\n{ConfigRes.DeviceErrorCode}:\r\n{lastMessage} ({resultCode})");

            case EFTServer.Comm.Tlv.ResultCode.CtapCardRemoved:
                return (TransactionResultEnum.Aborted, $"{ConfigRes.TransactionAborted}\r\n\r\n{ConfigRes.DeviceErrorCode}:\r\n{ConfigRes.CardRemoved} ({resultCode})");

            case EFTServer.Comm.Tlv.ResultCode.CtapBusy:
                return (TransactionResultEnum.Aborted, $"{ConfigRes.TransactionAborted}\r\n\r\n{ConfigRes.DeviceErrorCode}:\r\n{ConfigRes.DeviceBusy} ({resultCode})");
            case EFTServer.Comm.Tlv.ResultCode.NotAvailable:
                return (TransactionResultEnum.Aborted, $"{ConfigRes.TransactionAborted}\r\n\r\n{ConfigRes.DeviceErrorCode}: {resultCode}");

            case EFTServer.Comm.Tlv.ResultCode.CtapCustomerAborted:
                return (TransactionResultEnum.Aborted, $"{ConfigRes.TransactionAborted}\r\n\r\n{ConfigRes.DeviceErrorCode}:\r\n{ConfigRes.TransactionAbortedByCustomer} ({resultCode})");
            case EFTServer.Comm.Tlv.ResultCode.CtapMerchantAborted:
                return (TransactionResultEnum.Aborted, $"{ConfigRes.TransactionAborted}\r\n\r\n{ConfigRes.DeviceErrorCode}:\r\n{ConfigRes.TransactionAbortedByMerchant} ({resultCode})");

            default:
                return (TransactionResultEnum.Failed, $"{ConfigRes.TransactionFailed}\r\n\r\n{ConfigRes.DeviceErrorCode}: {resultCode}");
        }
    }

    /// <summary>
    /// Only Declined consults resultCode and lastMessage; the other results get fixed resource
    /// messages. The card type, amount, receipt number and receipts pass through unchanged.
    /// </summary>
    public static TransactionResult ParseTransactionResult(EFTServer.Comm.Tlv.TransactionResult result, EFTServer.Comm.Tlv.ResultCode resultCode, string lastMessage, CardType cardType, int amountInCents, string receiptNumber, IEnumerable<EFTReceipt> receipts)
    {
        TransactionResultEnum resultEnum;
        // Every branch of the switch overwrites this initial empty value.
        string message = "";

        switch (result)
        {
            case EFTServer.Comm.Tlv.TransactionResult.Approved:
                resultEnum = TransactionResultEnum.Success;
                message = ConfigRes.TransactionSuccess;
                break;

            case EFTServer.Comm.Tlv.TransactionResult.Declined:
                (resultEnum, message) = ParseResultCode(resultCode, lastMessage);
                break;

            case EFTServer.Comm.Tlv.TransactionResult.Error:
                resultEnum = TransactionResultEnum.Failed;
                message = ConfigRes.TransactionFailed;
                break;

            case EFTServer.Comm.Tlv.TransactionResult.Stopped:
                resultEnum = TransactionResultEnum.Aborted;
                message = ConfigRes.TransactionAborted;
                break;

            // An unrecognised terminal result is reported as Unknown with an "unknown result"
            // message rather than as a failure.
            default:
                resultEnum = TransactionResultEnum.Unknown;
                message = ConfigRes.TransactionResultUnknown;
                break;
        }

        return new TransactionResult(resultEnum, message, receiptNumber, amountInCents, receipts, cardType);
    }
}
