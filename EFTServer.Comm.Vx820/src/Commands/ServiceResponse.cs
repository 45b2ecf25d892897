/*
 * Receiving type for the terminal's reply to a ServiceRequest, filled by XmlSerializer through the
 * parameterless constructors. Besides the header attributes and OverallResult, it holds three
 * optional parts: reconciliation totals, a list of card circuits, and a terminal status snapshot
 * with identification and reader details. When Reconciliation or OverallStatus is absent from the
 * XML its property stays null, so readers check the part they expect before use.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EFTServer.Comm.Vx820.Commands
{
    [XmlRoot(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    public class ServiceResponse : IVx820Command
    {
        [XmlAttribute]
        public string WorkstationID { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }

        [XmlAttribute]
        public string ApplicationID { get; set; }

        /// <summary>
        /// Parsed by name; text outside the five ServiceRequestRequestType members makes
        /// deserialization fail.
        /// </summary>
        [XmlAttribute]
        public ServiceRequestRequestType RequestType { get; set; }

        [XmlAttribute]
        public OverallResult OverallResult { get; set; }

        [XmlElement]
        public ServiceResponseReconciliation Reconciliation { get; set; }

        /// <summary>
        /// Each CardCircuit child carries DisplayName and Module attributes, whereas in
        /// CardServiceRequest the same element names hold plain strings.
        /// </summary>
        [XmlArray("CardCircuitCollection")]
        [XmlArrayItem("CardCircuit")]
        public List<ServiceResponseCardCircuit> CardCircuitCollection { get; set; }

        [XmlElement]
        public ServiceResponseOverallStatus OverallStatus { get; set; }

        public ServiceResponse()
        {}

        public class ServiceResponseOverallStatus
        {
            [XmlElement]
            public ServiceResponseOverallStatusIdentification Identification { get; set; }

            [XmlElement]
            public string ConfigurationName { get; set; }

            [XmlElement]
            public string ConfigurationVersion { get; set; }

            [XmlElement]
            public string TerminalStatus { get; set; }

            [XmlElement]
            public string TerminalSubStatus { get; set; }

            [XmlElement]
            public ServiceResponseOverallStatusReaderStatus ReaderStatus { get; set; }

            [XmlElement]
            public string LocalPrinterStatus { get; set; }
            /// <summary>
            /// The Reader attribute and the element text are read from the same ReaderStatus
            /// element into two separate properties.
            /// </summary>
            public class ServiceResponseOverallStatusReaderStatus
            {
                [XmlAttribute]
                public string Reader { get; set; }
                [XmlText]
                public string ReaderStatus { get; set; }
            }
            /// <summary>
            /// The element text goes to Identification, while Hardware and SerialNumber come from
            /// attributes of the same element.
            /// </summary>
            public class ServiceResponseOverallStatusIdentification
            {
                [XmlAttribute]
                public string Hardware { get; set; }
                [XmlAttribute]
                public string SerialNumber { get; set; }
                [XmlText]
                public string Identification { get; set; }
            }
        }

        public class ServiceResponseReconciliation
        {
            /// <summary>
            /// Kept as text, whereas the requests send ShiftNumber as an int.
            /// </summary>
            [XmlElement]
            public string ShiftNumber { get; set; }

            [XmlElement]
            public string Status { get; set; }

            [XmlElement]
            public string ClerkID { get; set; }

            /// <summary>
            /// A missing date element leaves DateTime.MinValue, the value type's default.
            /// </summary>
            [XmlElement]
            public DateTime FirstTransactionDate { get; set; }

            [XmlElement]
            public DateTime LastTransactionDate { get; set; }

            /// <summary>
            /// Each CircuitTotal element inside the CircuitTotals wrapper becomes one entry, with
            /// its circuit, count and amount read from that element.
            /// </summary>
            [XmlArray("CircuitTotals")]
            [XmlArrayItem("CircuitTotal")]
            public List<CircuitTotal> CircuitTotals { get; set; }

            public class CircuitTotal
            {
                [XmlAttribute]
                public string CardCircuit { get; set; }

                /// <summary>
                /// Parsed as int; an absent attribute reads as 0, while non-numeric text makes
                /// deserialization throw.
                /// </summary>
                [XmlAttribute]
                public int NumberOfPayments { get; set; }

                [XmlAttribute]
                public string Acquirer { get; set; }

                [XmlElement]
                public CircuitTotalTotalAmount TotalAmount { get; set; }

                /// <summary>
                /// Same XML shape as the request's TotalAmount, but Currency is plain text, so
                /// codes outside CurrencyCode are accepted.
                /// </summary>
                public class CircuitTotalTotalAmount
                {
                    [XmlText]
                    public decimal Value { get; set; }

                    [XmlAttribute]
                    public string Currency { get; set; }
                }
            }
        }

        public class ServiceResponseCardCircuit
        {
            [XmlAttribute]
            public string DisplayName { get; set; }
            [XmlAttribute]
            public string Module { get; set; }
        }
    }
}
