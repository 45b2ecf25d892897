/*
 * Settings for one terminal: refund password, receipt output, logging, language, currency and
 * shift state. Save takes the terminal, and OnSave is an Action that receives the terminal and
 * this configuration.
 */
using System;

namespace EFTServer.Terminal
{
    public interface IConfiguration
    {
        string RefundPassword { get; set; }

        ReceiptOutputEnum ReceiptOutput { get; set; }

        bool Logging { get; set; }

        string LanguageCode { get; set; }

        CurrencyEnum Currency { get; set; }

        bool Equals(object obj);

        Action<ITerminal, IConfiguration> OnSave { get; set; }
        void Save(ITerminal terminal);

        int ShiftNumber { get; set; }
        bool ShiftReconciliated { get; set; }
    }
}
