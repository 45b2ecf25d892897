/*
 * Dummy variant of the XML-serializable terminal configuration. The parameterless constructor,
 * used by XmlSerializer, supplies no save callback and enables logging. The callback-taking
 * constructor leaves logging off by default.
 */
using System;
using System.Xml.Serialization;

namespace EFTServer.Terminal.Dummy
{
    [XmlRoot("Configuration")]
    public class Configuration : ConfigurationBase
    {
        public Configuration() : base(null, ReceiptOutputEnum.integrated, true, "NL", CurrencyEnum.EUR, "99999")
        {
        }

        public Configuration(Action<ITerminal, IConfiguration> save, ReceiptOutputEnum receiptOutput = ReceiptOutputEnum.integrated, bool logging = false, string languageCode = "NL", CurrencyEnum currency = CurrencyEnum.EUR, string password = "99999")
        : base(save, receiptOutput, logging, languageCode, currency, password)
        {            
        }
    }
}
