/*
 * Result codes carried in JSON as upper-case strings; Undefined is the zero default and has no
 * explicit string name.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EFTServer.Comm.CyviVia
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResultCode
    {
        Undefined,
        [EnumMember(Value = "SUCCESS")] Success,
        [EnumMember(Value = "FAILED")] Failed,
        [EnumMember(Value = "SYSTEM_ERROR")] SystemError,
        [EnumMember(Value = "UNKNOWN_DEVICE")] UnknownDevice
    }
}
