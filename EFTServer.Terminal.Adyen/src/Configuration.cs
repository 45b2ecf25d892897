/*
 * Holds the settings for an Adyen terminal (address, store, merchant, username and password) on
 * top of the shared base settings, and is read from and written to XML under a "Configuration"
 * root. Equality and hashing both cover the base fields plus the same five strings, so
 * configurations that compare equal also hash alike.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace EFTServer.Terminal.Adyen
{
  [XmlRoot("Configuration")]
  public class Configuration : ConfigurationBase, IConfiguration, IEquatable<Configuration>
  {
    [ResDisplayName(typeof(AdyenRes), nameof(AdyenRes.Address))]
    [Browsable(true)]
    public string Address { get; set; }

    [ResDisplayName(typeof(AdyenRes), nameof(AdyenRes.Store))]
    [Browsable(true)]
    public string Store { get; set; }

    [ResDisplayName(typeof(AdyenRes), nameof(AdyenRes.Merchant))]
    [Browsable(true)]
    public string Merchant { get; set; }

    [ResDisplayName(typeof(AdyenRes), nameof(AdyenRes.Username))]
    [Browsable(true)]
    [XmlElement("Username")]
    public string AdyenUsername { get; set; }

    /// <summary>
    /// PasswordPropertyText masks the value when it is edited in a property grid; in the XML it is
    /// stored under the element "Password".
    /// </summary>
    [ResDisplayName(typeof(AdyenRes), nameof(AdyenRes.Password))]
    [Browsable(true)]
    [PasswordPropertyText(true)]
    [XmlElement("Password")]
    public string AdyenPassword { get; set; }

    public override bool Equals(object obj)
    {
      // The "as" cast gives null for a null argument or any other type, so those cases return
      // false without reaching the typed Equals.
      var configuration = obj as Configuration;

      if (configuration != null)
        return Equals(configuration);

      return false;
    }

    public bool Equals(Configuration other)
    {
      // The null check comes after base.Equals, so base.Equals receives the null first.
      return base.Equals(other) && 
             other != null &&
             Equals(Address, other.Address) &&
             Equals(Store, other.Store) &&
             Equals(Merchant, other.Merchant) &&
             Equals(AdyenUsername, other.AdyenUsername) &&
             Equals(AdyenPassword, other.AdyenPassword);
    }

    /// <summary>
    /// This parameterless constructor is there for XmlSerializer; it sets the same defaults as the
    /// optional arguments below, with no save callback.
    /// </summary>
    public Configuration() : base(null, ReceiptOutputEnum.integrated, true, "NL", CurrencyEnum.EUR, "99999")
    {
      // Empty strings rather than nulls, so a freshly built configuration hashes each field by its
      // string value.
      Address = "0.0.0.0";
      Merchant = "";
      AdyenUsername = "";
      AdyenPassword = "";
      Store = "";
    }

    public Configuration(Action<ITerminal, IConfiguration> save, string address = "0.0.0.0", string merchant = "", string adyenUsername = "", string adyenPassword = "", string store = "", ReceiptOutputEnum receiptOutput = ReceiptOutputEnum.integrated, bool logging = true, string languageCode = "NL", CurrencyEnum currency = CurrencyEnum.EUR, string password = "99999") : base(save, receiptOutput, logging, languageCode, currency, password)
    {
      Address = address;
      Merchant = merchant;
      AdyenUsername = adyenUsername;
      AdyenPassword = adyenPassword;
      Store = store;
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Starting from the base hash makes the base fields count too. As an example, with a base
        // hash of 1 and all five fields null, the result is 1 × 32⁵ = 33554432.
        var result = base.GetHashCode();
        // Multiplying by 32 shifts the previous hash five bits before adding the next field;
        // unchecked lets it wrap on overflow, and null fields count as 0.
        result = (result * 32) + (Address?.GetHashCode() ?? 0);
        result = (result * 32) + (Store?.GetHashCode() ?? 0);
        result = (result * 32) + (Merchant?.GetHashCode() ?? 0);
        result = (result * 32) + (AdyenUsername?.GetHashCode() ?? 0);
        result = (result * 32) + (AdyenPassword?.GetHashCode() ?? 0);
        return result;
      }
    }
  }
}
