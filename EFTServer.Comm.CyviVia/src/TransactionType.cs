/*
 * Lets Newtonsoft write and read transaction types as "PURCHASE" or "REFUND"; Undefined, with
 * value 0, has no mapped text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;


namespace EFTServer.Comm.CyviVia
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TransactionType
    {
        Undefined,
        [EnumMember(Value = "PURCHASE")]
        Purchase,
        [EnumMember(Value = "REFUND")]
        Refund
    }
}
