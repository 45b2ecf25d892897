/*
 * Builds the reply the workstation returns after handling a DeviceRequest, reporting whether the
 * named output device did its work. Both constructors fix RequestType to "Output" and copy the
 * device target into the nested Output element, so callers only choose the identifiers and the
 * result. The parameterless constructors are there for XmlSerializer.
 */
using System.Xml.Serialization;

namespace EFTServer.Comm.Vx820.Commands
{
    [XmlRoot(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
    public class DeviceResponse : IVx820Command
    {
        [XmlAttribute]
        public string WorkstationID { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }

        [XmlAttribute]
        public string RequestType { get; set; }

        [XmlAttribute]
        public OverallResult OverallResult { get; set; }

        [XmlElement]
        public DeviceResponseOutput Output { get; set; }

        public DeviceResponse()
        { }

        /// <summary>
        /// Shortcut for a successful output: the int request ID is turned into text, e.g. 7 becomes
        /// "7", and both result fields are Success.
        /// </summary>
        public DeviceResponse(string workstationID, int requestID, string outputDeviceTarget)
        {
            WorkstationID = workstationID;
            RequestID = "" + requestID;
            RequestType = "Output";
            OverallResult = OverallResult.Success;
            Output = new DeviceResponseOutput(outputDeviceTarget, OutResult.Success);
        }

        /// <summary>
        /// Takes the request ID as text, so a value read from an incoming DeviceRequest can be
        /// passed straight through.
        /// </summary>
        public DeviceResponse(string workstationID, string requestID, string outputDeviceTarget, OutResult result)
        {
            WorkstationID = workstationID;
            RequestID = requestID;
            RequestType = "Output";
            // Only OutResult.Success maps to OverallResult.Success; DeviceUnavailable and Failure
            // both become OverallResult.Failure, while Output.OutResult keeps the specific value.
            OverallResult = result == OutResult.Success ? OverallResult.Success : OverallResult.Failure;
            Output = new DeviceResponseOutput(outputDeviceTarget, result);
        }

        [XmlRoot("Output", Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
        [XmlType(Namespace = "http://www.nrf-arts.org/IXRetail/namespace")]
        public class DeviceResponseOutput
        {
            [XmlAttribute]
            public string OutDeviceTarget { get; set; }

            [XmlAttribute]
            public OutResult OutResult { get; set; }

            public DeviceResponseOutput()
            { }

            public DeviceResponseOutput(string outputDeviceTarget, OutResult result)
            {
                OutDeviceTarget = outputDeviceTarget;
                OutResult = result;
            }
        }
    }
}
