/*
 * Defines the XML message for terminal-level operations not tied to a card, such as
 * reconciliation, status or menu requests, selected by ServiceRequestRequestType. The constructor
 * fills the header attributes and builds a POSdata block stamped with local time. Target is not
 * set there and is omitted from the XML while null.
 */
using System;
using System.Xml.Serialization;

namespace EFTServer.Comm.Vx820.Commands
{
    [XmlRoot(Namespace = "http://www.nrf-arts.org/IXRetail/namespace", IsNullable = false)]
    [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    public class ServiceRequest : IVx820Command
    {
        [XmlAttribute]
        public string WorkstationID { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }

        [XmlAttribute]
        public ServiceRequestRequestType RequestType { get; set; }

        [XmlElement]
        public ServiceRequestPOSdata POSdata { get; set; }

        [XmlElement]
        public string Target { get; set; }

        public ServiceRequest()
        {}

        public ServiceRequest(string workstationID, int requestID, ServiceRequestRequestType requestType, int shiftNumber,
            string languageCode, DateTime? dateOfShift)
        {
            WorkstationID = workstationID;
            // E.g. a request counter of 15 becomes RequestID="15".
            RequestID = "" + requestID;
            RequestType = requestType;
            POSdata = new ServiceRequestPOSdata(languageCode, shiftNumber, dateOfShift);
        }

        [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
        public class ServiceRequestPOSdata
        {
            [XmlAttribute]
            public string LanguageCode { get; set; }

            /// <summary>
            /// DateTime and int are value types, so each of these elements is always written, even
            /// when never set.
            /// </summary>
            [XmlElement]
            public DateTime POSTimeStamp { get; set; }

            [XmlElement]
            public DateTime DateOfShift { get; set; }

            [XmlElement]
            public int ShiftNumber { get; set; }

            /// <summary>
            /// Not set by the constructor, so it goes out as &lt;ClerkID&gt;0&lt;/ClerkID&gt;.
            /// </summary>
            [XmlElement]
            public int ClerkID { get; set; }

            [XmlElement]
            public string PrinterStatus { get; set; }

            [XmlElement]
            public string JournalPrinterStatus { get; set; }

            /// <summary>
            /// Left null by the constructor, so it is omitted from the XML.
            /// </summary>
            [XmlElement]
            public string EJournalPrinterStatus { get; set; }
            public ServiceRequestPOSdata()
            {}

            public ServiceRequestPOSdata(string languageCode, int shiftNumber, DateTime? dateOfShift)
            {
                LanguageCode = languageCode;
                // Local time of construction; XmlSerializer writes a Local DateTime together with
                // its UTC offset.
                POSTimeStamp = DateTime.Now;
                ShiftNumber = shiftNumber;
                // Without a shift date the element still appears, carrying DateTime.MinValue,
                // written as 0001-01-01T00:00:00.
                DateOfShift = dateOfShift.HasValue ? dateOfShift.Value : DateTime.MinValue;
                PrinterStatus = "Available";
                JournalPrinterStatus = "Available";
            }
        }
    }
}
