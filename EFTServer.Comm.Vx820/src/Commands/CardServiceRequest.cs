/*
 * Defines the XML message a point-of-sale workstation sends to the card terminal to start a card
 * operation such as a payment or refund, shaped for XmlSerializer in the IXRetail namespace. The
 * convenience constructor fills the header attributes and a POSdata block stamped with the current
 * local time. It adds a TotalAmount only for payment and refund types. The parameterless
 * constructors exist so XmlSerializer can create the types, and the nested classes map one-to-one
 * onto the child elements POSdata, TotalAmount and CardValue.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EFTServer.Comm.Vx820.Commands
{
    [XmlRoot(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    public class CardServiceRequest : IVx820Command
    {
        [XmlAttribute]
        public string WorkstationID { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }

        /// <summary>
        /// XmlSerializer writes the enum member name, so CardRequestType.CardPayment appears as
        /// RequestType="CardPayment".
        /// </summary>
        [XmlAttribute]
        public CardRequestType RequestType { get; set; }

        /// <summary>
        /// Null child properties are left out of the XML entirely, so a request built by the
        /// constructor carries no CardValue, and for non-payment types no TotalAmount either.
        /// </summary>
        [XmlElement]
        public CardServiceRequestPOSdata POSdata { get; set; }

        [XmlElement]
        public CardServiceRequestTotalAmount TotalAmount { get; set; }

        [XmlElement]
        public CardServiceRequestCardValue CardValue { get; set; }

        /// <summary>
        /// Serialized as a CardCircuitCollection wrapper with one CardCircuit element per string;
        /// the constructor does not set it, so it stays null and the wrapper is omitted.
        /// </summary>
        [XmlArray("CardCircuitCollection")]
        [XmlArrayItem("CardCircuit")]
        public List<string> CardCircuitCollection { get; set; }
        public CardServiceRequest()
        { }

        public CardServiceRequest(string workstationID, int requestID, CardRequestType requestType, int shiftNumber,
            string merchantReference, string languageCode, decimal amount)
        {
            WorkstationID = workstationID;
            // Converts the numeric counter to the string attribute, e.g. 42 becomes "42".
            RequestID = "" + requestID;
            RequestType = requestType;
            POSdata = new CardServiceRequestPOSdata();
            // Only CardPayment and PaymentRefund carry an amount; for every other type the amount
            // argument is ignored and TotalAmount stays null.
            if (requestType == CardRequestType.CardPayment || requestType == CardRequestType.PaymentRefund)
                TotalAmount = new CardServiceRequestTotalAmount(amount);
            POSdata = new CardServiceRequestPOSdata(languageCode,shiftNumber,merchantReference);
        }

        [XmlRoot]
        public class CardServiceRequestCardValue
        {
            [XmlElement]
            public string CardPAN { get; set; }
            [XmlElement]
            public string ExpiryDate { get; set; }
        }

        [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
        public class CardServiceRequestTotalAmount
        {
            /// <summary>
            /// Written by name, so EUR appears as Currency="EUR" and the numeric enum value never
            /// reaches the XML.
            /// </summary>
            [XmlAttribute]
            public CurrencyCode Currency;
            /// <summary>
            /// The decimal becomes the element's text, e.g. an amount of 12.50m gives
            /// &lt;TotalAmount Currency="EUR"&gt;12.50&lt;/TotalAmount&gt;.
            /// </summary>
            [XmlText]
            public decimal Value;

            public CardServiceRequestTotalAmount()
            { }

            public CardServiceRequestTotalAmount(decimal amount)
            {
                // Currency is fixed to euros; this constructor has no parameter to choose another.
                Currency = CurrencyCode.EUR;
                Value = amount;
            }
        }

        [XmlRoot(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
        [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
        public class CardServiceRequestPOSdata
        {
            [XmlAttribute]
            public string LanguageCode { get; set; }

            [XmlAttribute]
            public string ApprovalCode { get; set; }

            [XmlElement]
            public DateTime POSTimeStamp { get; set; }

            [XmlElement]
            public int ShiftNumber { get; set; }

            [XmlElement]
            public string ClerkID { get; set; }

            [XmlElement]
            public string PrinterStatus { get; set; }

            [XmlElement]
            public string JournalPrinterStatus { get; set; }

            [XmlElement(ElementName = "E-JournalStatus")]
            public string EJournalStatus { get; set; }

            [XmlElement]
            public string VoiceReferral { get; set; }

            [XmlElement]
            public string MerchantReference { get; set; }

            public CardServiceRequestPOSdata()
            {}

            public CardServiceRequestPOSdata(string languageCode, int shiftNumber, string merchantReference)
            {
                LanguageCode = languageCode;
                // Taken from the local clock when the object is built, not when it is sent, so a
                // request built early and sent later carries the earlier stamp.
                POSTimeStamp = DateTime.Now;
                ShiftNumber = shiftNumber;
                // Both printers are reported as available unconditionally; ApprovalCode, ClerkID
                // and the other status strings stay null and are omitted.
                PrinterStatus = "Available";
                JournalPrinterStatus = "Available";
                MerchantReference = merchantReference;
            }
        }
    }
}
