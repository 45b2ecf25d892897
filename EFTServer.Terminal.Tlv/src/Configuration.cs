using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace EFTServer.Terminal.Tlv;

/// <summary>
/// The configuration for TLV terminals: the port on which EFTServer listens for them.
/// </summary>
[XmlRoot("Configuration")]
public class Configuration : ConfigurationBase
{
    [DisplayName("ListeningPort")]
    [Browsable(true)]
    public int ListeningPort { get; set; }

    public Configuration() : base(null, ReceiptOutputEnum.integrated, true, "NL", CurrencyEnum.EUR, "99999")
    {
        ListeningPort = 4200;
    }

    public override bool Equals(object other)
    {
        return other is Configuration o && base.Equals(o) && ListeningPort == o.ListeningPort;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode() * 32 + ListeningPort.GetHashCode();
    }
}
