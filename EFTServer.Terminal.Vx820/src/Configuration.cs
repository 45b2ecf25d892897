using System;
using System.Xml.Serialization;

namespace EFTServer.Terminal.Vx820
{
	/// <summary>
	/// The configuration for Vx820 EFT devices
	/// </summary>
	[XmlRoot("Configuration")]
	public class Configuration : ConfigurationBase
	{
		/// <summary>Gets or sets the IP address of the terminal</summary>
		[ResDisplayName(typeof(Vx820Res), nameof(Vx820Res.Address))]
		[System.ComponentModel.Browsable(true)]
		public string Address {
			get;
			set;
		}

		/// <summary>Gets or sets the port of the terminal</summary>
		[System.ComponentModel.Browsable(false)]
		public int Port {
			get;
			set;
		}

		/// <summary>Gets or sets the port on which EFTServer will listen to Status updates from the terminal</summary>
		[System.ComponentModel.Browsable(false)]
		public int ListeningPort {
			get;
			set;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Configuration"/> class
		/// </summary>
		public Configuration() : base(null, ReceiptOutputEnum.integrated, true, "NL", CurrencyEnum.EUR, "99999") {
			// Parameterless constructor for XML deserialization; it fills the same defaults as the
			// optional arguments of the other constructor, so a missing element keeps them.
			Address = "0.0.0.0";
			Port = 4100;
			ListeningPort = 4102;
			// The password is also passed to the base constructor; it is set again here as
			// RefundPassword.
			RefundPassword = "99999";
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Configuration"/> class
		/// </summary>
		public Configuration(Action<ITerminal, IConfiguration> save, int requestId, string address = "0.0.0.0", int port = 4100, int listeningPort = 4102, ReceiptOutputEnum receiptOutput = ReceiptOutputEnum.integrated, bool logging = true, string languageCode = "NL", CurrencyEnum currency = CurrencyEnum.EUR, string password = "99999") : base(save, receiptOutput, logging, languageCode, currency, password) {
			Address = address;
			Port = port;
			ListeningPort = listeningPort;
			RefundPassword = password;
		}

		///<inheritdoc/>
		public override bool Equals(object other) {
			// A null or foreign type gives null here, so base.Equals runs before the null check
			// and sees null for any non-Configuration argument.
			var o = other as Configuration;
			return base.Equals(o) && o != null &&
				object.Equals(Address, o.Address) &&
				object.Equals(Port, o.Port) &&
				object.Equals(ListeningPort, o.ListeningPort);
		}

		///<inheritdoc/>
		public override int GetHashCode() {
			// Combines the base hash with each compared field so that equal configurations hash
			// alike; a null Address adds zero.
			return ((base.GetHashCode() * 32 + (Address?.GetHashCode() ?? 0)) * 32 + Port.GetHashCode()) * 32 + ListeningPort.GetHashCode();
		}
	}
}
