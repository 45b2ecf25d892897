/*
 * Print outcome BrivaLor sends back to the terminal, carried in JSON as upper-case string names.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EFTServer.Comm.CyviVia
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PrintResultCode
    {
        Undefined,
        [EnumMember(Value = "SUCCESS")] Success,
        [EnumMember(Value = "FAILED")] Failed
    }
}
