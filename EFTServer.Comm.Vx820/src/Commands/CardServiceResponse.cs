/*
 * Receiving side of a card operation: the XML reply the terminal returns for a CardServiceRequest,
 * read back through XmlSerializer into this object graph. Only parameterless constructors exist
 * because instances come from deserialization, and WorkstationID and RequestID mirror the request
 * attributes of the same names. OverallResult holds the outcome, Terminal identifies the device,
 * Tender carries amount and authorisation details, and OriginalHeader holds a second header with
 * its own type and result.
 */
using System.Xml.Serialization;

namespace EFTServer.Comm.Vx820.Commands
{
    [XmlRoot(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    public class CardServiceResponse : IVx820Command
    {
        [XmlAttribute]
        public string WorkstationID { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }

        [XmlAttribute]
        public CardRequestType RequestType { get; set; }

        /// <summary>
        /// Parsed by member name; text that matches no OverallResult member makes deserialization
        /// throw an InvalidOperationException.
        /// </summary>
        [XmlAttribute]
        public OverallResult OverallResult { get; set; }

        [XmlElement]
        public CardServiceResponseTerminal Terminal { get; set; }

        /// <summary>
        /// Any child element missing from the reply leaves its property null, so callers must check
        /// Terminal, Tender and OriginalHeader before use.
        /// </summary>
        [XmlElement]
        public CardServiceResponse.CardServiceResponseTender Tender { get; set; }

        [XmlElement]
        public CardServiceResponseOriginalHeader OriginalHeader { get; set; }
        public CardServiceResponse()
        { }

        public class CardServiceResponseTerminal
        {
            [XmlAttribute]
            public string TerminalID { get; set; }

            [XmlAttribute]
            public string STAN { get; set; }
        }

        public class CardServiceResponseTender
        {
            [XmlAttribute]
            public string LanguageCode { get; set; }

            [XmlElement]
            public TenderTotalAmount TotalAmount { get; set; }

            [XmlElement]
            public TenderAuthorisation Authorisation { get; set; }

            public class TenderTotalAmount
            {
                /// <summary>
                /// Currency is read as plain text here, unlike the request side's CurrencyCode
                /// enum, so any code the terminal sends is accepted without enum parsing.
                /// </summary>
                [XmlAttribute]
                public string Currency { get; set; }

                /// <summary>
                /// Parsed from the element text as a decimal, e.g. "12.50" gives 12.50m.
                /// </summary>
                [XmlText]
                public decimal Amount { get; set; }
            }

            public class TenderAuthorisation
            {
                /// <summary>
                /// Kept as raw text; no date parsing happens during deserialization.
                /// </summary>
                [XmlAttribute]
                public string TimeStamp { get; set; }
                [XmlAttribute]
                public string CardCircuit { get; set; }
                [XmlAttribute]
                public string ApprovalCode { get; set; }
                [XmlAttribute]
                public string AcquirerBatch { get; set; }
                [XmlAttribute]
                public string MaskedCardNumber { get; set; }
                [XmlAttribute]
                public string AcquirerBatchPending { get; set; }
                [XmlAttribute]
                public string RelatedRequestType { get; set; }
                /// <summary>
                /// Missing numeric and boolean attributes keep their defaults, 0 and false, so an
                /// absent RequestSignature reads the same as RequestSignature="false".
                /// </summary>
                [XmlAttribute]
                public int ReceiptCopies { get; set; }
                [XmlAttribute]
                public bool RequestSignature { get; set; }
                [XmlAttribute]
                public bool RequestIdentification { get; set; }
                [XmlAttribute]
                public bool RequestMerchantSignature { get; set; }
            }
        }

        /// <summary>
        /// Separate from the reply's top-level attributes of the same names; both sets are read
        /// independently and may differ.
        /// </summary>
        public class CardServiceResponseOriginalHeader
        {
            [XmlAttribute]
            public CardRequestType RequestType { get; set; }
            [XmlAttribute]
            public string WorkstationID { get; set; }
            [XmlAttribute]
            public string RequestID { get; set; }
            [XmlAttribute]
            public OverallResult OverallResult { get; set; }
            [XmlAttribute]
            public string ApplicationID { get; set; }
        }
    }
}
