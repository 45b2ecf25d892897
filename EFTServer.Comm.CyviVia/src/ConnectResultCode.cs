/*
 * Connect outcome from the terminal, carried in JSON as upper-case string names.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EFTServer.Comm.CyviVia
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectResultCode
    {
        Undefined,
        [EnumMember(Value = "READY")] Ready,
        [EnumMember(Value = "PRINT_RECEIPT")] PrintReceipt
    }
}
