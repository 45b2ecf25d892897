using System;
using System.ComponentModel;
using System.Xml.Serialization;

using EFTServer.Comm.CyviVia;

namespace EFTServer.Terminal.CyviVia
{
	/// <summary>
	/// We have an Id and a URL that we must enter here. We will then use these two to talk to CyviVia.
	/// </summary>
	[XmlRoot("Configuration")]
	public class Configuration : ConfigurationBase
	{
		/// <summary>
		/// CyviVia Terminal Id
		/// </summary>
		[ResDisplayName(typeof(CyviViaRes), "ECR")]
		[Browsable(true)]
		public string ECRId { get; set; }

        /// <summary>
        /// Webservice Url
        /// </summary>
        [ResDisplayName(typeof(CyviViaRes), "Url")]
        [Browsable(true)]
        public string Address {get;set;}

		/// <summary>
		/// XmlSerializer needs a parameterless constructor; this one passes a null save action, so
		/// no save callback is set.
		/// </summary>
		public Configuration()
			: this(null)
		{
			ECRId = "";
            Address = "https://ecr.cyvivia.com:32002/ecr-ws-4.0/rest/ecr/4.0/";
		}

		/// <summary>
		/// Defaults give an empty ECR id, the standard service URL, separate receipts, logging on, Dutch
		/// language and euro currency.
		/// </summary>
		public Configuration(Action<ITerminal, IConfiguration> save, string ecrId = "" , string url = "https://ecr.cyvivia.com:32002/ecr-ws-4.0/rest/ecr/4.0/", ReceiptOutputEnum receiptOutput = ReceiptOutputEnum.separate, bool logging = true, string languageCode = "NL", CurrencyEnum currency = CurrencyEnum.EUR, string password = "99999")
			: base(save, receiptOutput, logging, languageCode, currency, password)
		{
			ECRId = ecrId;
            Address = url;
		}

		public override bool Equals(object other)
		{
            // Equality covers base state plus ECRId and Address; any field added here must also go
            // into GetHashCode.
            var rightType = other as Configuration; return base.Equals(rightType) && rightType != null && Equals(ECRId, rightType.ECRId) && Equals(Address, rightType.Address);
		}

		public override int GetHashCode()
		{
            // unchecked lets the multiplications wrap instead of throwing on overflow; a null
            // field adds 0.
            unchecked { return (((base.GetHashCode() * 32) + (ECRId != null ? ECRId.GetHashCode() : 0)) * 32) + (Address != null ? Address.GetHashCode() : 0); }
		}
    }
}
