/*
 * Holds the settings of a serial-linked payment terminal: the base class's receipt output,
 * logging, language, currency and password, plus the port the terminal uses. The port is stored in
 * XML as CommunicationDevice and shown in property editors through SerialPortConverter. Equality
 * and hashing both add the port to what the base class compares.
 */
namespace EFTServer.Terminal.EasyBPI
{
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;

    [XmlRoot("Configuration")]
    public class Configuration : ConfigurationBase, IConfiguration, IEquatable<Configuration>
    {
        [DisplayName("SerialPort")]
        [Browsable(true)]
        [TypeConverter(typeof(SerialPortConverter))]
        [XmlElement("CommunicationDevice")]
        public SerialPort SerialPort { get; set; }


        public override bool Equals(object obj)
        {
            if (obj is Configuration other)
            {
                return Equals(other);
            }

            return false;
        }


        public bool Equals(Configuration other)
        {
            // Two configurations are equal only when the base settings match and both name the
            // same port.
            return base.Equals(other) && other != null && object.Equals(SerialPort, other?.SerialPort);
        }

        #region Constructor & Overrides
        /// <summary>
        /// The XML serializer uses this parameterless form, which has no save callback and the same
        /// defaults as the other constructor's optional arguments.
        /// </summary>
        public Configuration() : base(null, ReceiptOutputEnum.integrated, true, "NL", CurrencyEnum.EUR, "99999")
        {
            SerialPort = SerialPort.COM1;
        }


        public Configuration(Action<ITerminal, IConfiguration> save, SerialPort serialPort = SerialPort.COM1, ReceiptOutputEnum receiptOutput = ReceiptOutputEnum.integrated, bool logging = true, string languageCode = "NL", CurrencyEnum currency = CurrencyEnum.EUR, string password = "99999")
            : base(save, receiptOutput, logging, languageCode, currency, password)
        {
            SerialPort = serialPort;
        }


        public override int GetHashCode()
        {
            // Mixes the base hash with the port's hash; the multiplication is unchecked, so large
            // base hashes wrap instead of throwing.
            return (base.GetHashCode() * 32) + SerialPort.GetHashCode();
        }

        #endregion
    }

}
