/*
 * Models the XML message asking the workstation side to drive one of its output devices, such as a
 * printer or a display, as read by XmlSerializer. DeviceRequestOutput keeps the target device as
 * raw attribute text and turns it into an OutputDevice only when OutDeviceTarget is read. Its
 * TextLine list holds the lines to render. The matching reply is DeviceResponse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace EFTServer.Comm.Vx820.Commands
{
    [XmlRoot(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    public class DeviceRequest : IVx820Command
    {
        [XmlAttribute]
        public string WorkstationID { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }

        /// <summary>
        /// A plain string, not an enum, so any request type text deserializes without error.
        /// </summary>
        [XmlAttribute]
        public string RequestType { get; set; }

        [XmlElement]
        public DeviceRequestOutput Output { get; set; }

        public DeviceRequest()
        { }
        [XmlRoot("Output", Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
        [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
        public class DeviceRequestOutput
        {
            [XmlAttribute]
            public bool RequestSignature;

            [XmlAttribute]
            public bool RequestIdentification;

            [XmlAttribute]
            public bool RequestMerchantSignature;

            [XmlAttribute]
            public string TicketType;

            /// <summary>
            /// Raw attribute text is kept so values the enum cannot represent still deserialize;
            /// OutDeviceTarget interprets it.
            /// </summary>
            [XmlAttribute("OutDeviceTarget")]
            public string OutDeviceTargetXml { get; set; }

            [XmlIgnore]
            public OutputDevice OutDeviceTarget
            {
                // Hyphens are stripped before parsing, e.g. "E-Journal" becomes "EJournal" and
                // maps to OutputDevice.EJournal; null, or text matching no member
                // (case-sensitive), gives Unknown. Enum.TryParse also accepts digit strings, so
                // "2" yields JournalPrinter.
                get {
                    OutputDevice device;
                    if (OutDeviceTargetXml == null || !Enum.TryParse(OutDeviceTargetXml.Replace("-", ""), out device))
                        return OutputDevice.Unknown;
                    return device;
                }
            }

            /// <summary>
            /// With DefaultValue(0), XmlSerializer leaves the attribute out when writing 0, and the
            /// constructor's 0 is what a missing attribute reads as.
            /// </summary>
            [DefaultValue(0)]
            [XmlAttribute]
            public int ReceiptCopies { get; set; }

            /// <summary>
            /// One TextLine element per entry with no wrapper element; entries keep document order.
            /// </summary>
            [XmlElement]
            public List<DeviceRequestOutputTextLine> TextLine { get; set; }

            public DeviceRequestOutput()
            { ReceiptCopies = 0; }

            [XmlRoot(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
            [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
            public class DeviceRequestOutputTextLine
            {
                /// <summary>
                /// Width and Height stay strings; nothing here converts them to numbers.
                /// </summary>
                [XmlAttribute]
                public string Width { get; set; }

                [XmlAttribute]
                public string Height { get; set; }

                [XmlText]
                public string Data { get; set; }
            }
        }
    }
}
