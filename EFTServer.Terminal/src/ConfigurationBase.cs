using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Security.Principal;
using System.Xml.Serialization;

namespace EFTServer.Terminal
{
    /// <summary>
    //  Terminal configuration base
    /// </summary>
    public abstract class ConfigurationBase : IConfiguration
    {
        /// <summary>
        /// the refund password
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public string RefundPassword
        {
            // Excluded from XML serialization, yet it is still compared in Equals and hashed, so
            // two configs can differ only by this value.
            get;
            set;
        }

        /// <summary>
        /// Receipt output
        /// </summary>
        [ResDisplayName(typeof(ConfigRes), "ReceiptOutput")]
        [TypeConverter(typeof(EnumDescriptionConverter))]
        [Browsable(true)]
        public ReceiptOutputEnum ReceiptOutput
        {
            get;
            set;
        }

        /// <summary>
        /// Logging
        /// </summary>
        [ResDisplayName(typeof(ConfigRes), "Logging")]
        [Browsable(true)]
        public bool Logging
        {
            get;
            set;
        }

        /// <summary>
        /// the device language
        /// </summary>
        [Browsable(false)]
        public string LanguageCode
        {
            get;
            set;
        }

        /// <summary>
        /// the device currency
        /// </summary>
        [Browsable(false)]
        public CurrencyEnum Currency
        {
            get;
            set;
        }

        /// <summary>
        /// the current shift number, limited to 1 to 999
        /// </summary>
        [Browsable(false)]
        public int ShiftNumber
        {
            // Not set by the constructor, so it starts at 0 until ShiftHelper first advances it to
            // 1.
            get;
            set;
        }

        /// <summary>
        /// wether the current shift number has been reconciliated
        /// </summary>
        [Browsable(false)]
        public bool ShiftReconciliated
        {
            get;
            set;
        }

        /// <summary>
        /// the {OnSave} action
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public Action<ITerminal, IConfiguration> OnSave
        {
            // Not serialized and left out of Equals and GetHashCode. Configs with different
            // callbacks can still compare equal.
            get;
            set;
        }

        /// <summary>
        /// constructor
        /// </summary>
        protected ConfigurationBase(Action<ITerminal, IConfiguration> onSave,
            ReceiptOutputEnum receiptOutput=ReceiptOutputEnum.integrated,
            bool logging=true,
            string languageCode="NL",
            CurrencyEnum currency=CurrencyEnum.EUR,
            string refundPassword="99999")
        {
            // ShiftNumber and ShiftReconciliated are not set here and keep their defaults, 0 and
            // false.
            ReceiptOutput = receiptOutput;
            Logging = logging;
            LanguageCode = languageCode;
            Currency = currency;
            RefundPassword = refundPassword;
            this.OnSave = onSave;
        }

        /// <summary>
        /// calls through to {OnSave}
        /// </summary>
        /// <param name="terminal">the terminal whose configuration we're saving</param>
        public void Save(ITerminal terminal)
        {
            // Does nothing when no callback was supplied, so the change then stays only in memory.
            OnSave?.Invoke(terminal, this);
        }

        /// <summary>
        /// compare equality
        /// </summary>
        /// <param name="other">who are we comparing against</param>
        /// <returns>true iff identical</returns>
        public override bool Equals(Object other)
        {
            if (other == null)
            {
                return false;
            }

            // Any ConfigurationBase subclass can compare equal to another subclass. Only the base
            // fields below are checked.
            var otherConfig = other as ConfigurationBase;
            if (otherConfig == null)
            {
                return false;
            }

            // The same fields are hashed in GetHashCode. Adding a field to one method without the
            // other breaks the rule that equal objects give equal hashes.
            return object.Equals(ReceiptOutput, otherConfig.ReceiptOutput) &&
                object.Equals(Logging, otherConfig.Logging) &&
                object.Equals(LanguageCode, otherConfig.LanguageCode) &&
                object.Equals(RefundPassword, otherConfig.RefundPassword) &&
                object.Equals(ShiftNumber, otherConfig.ShiftNumber) &&
                object.Equals(ShiftReconciliated, otherConfig.ShiftReconciliated) &&
                object.Equals(Currency, otherConfig.Currency);
        }

        /// <summary>
        /// compute based on current values
        /// </summary>
        /// <returns>hash code</returns>
        public override int GetHashCode()
        {
            // Overflow is expected and wraps in the default unchecked context. Null strings
            // contribute 0, matching Equals, where two nulls are equal.
            return (((((
                    (17
                        * 32 + Logging.GetHashCode())
                        * 32 + ReceiptOutput.GetHashCode())
                        * 32 + (LanguageCode == null ? 0 : LanguageCode.GetHashCode()))
                        * 32 + Currency.GetHashCode())
                        * 32 + (RefundPassword == null ? 0 : RefundPassword.GetHashCode()))
                        * 32 + ShiftNumber.GetHashCode())
                        * 32 + ShiftReconciliated.GetHashCode();
        }
    }
}
