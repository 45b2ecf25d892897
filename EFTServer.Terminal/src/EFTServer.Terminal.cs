/*
 * Supports pluggable EFT terminals by loading a plugin assembly, finding its ITerminal and
 * IConfiguration types, and reading the interface name from EFTTerminalAttribute. Helper provides
 * the routines the other classes rely on: receipt text layout, exception and result messages,
 * cancellable delays, and building and parsing receipt numbers, which Bucket uses in both
 * directions. TransactionResult, EFTReceipt, PrintLine and EFTButton carry transaction outcomes,
 * printable lines and on-screen buttons. The converter and the resource attributes turn enum
 * values and property labels into display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ZenroNo;

namespace EFTServer.Terminal
{
	public class TerminalPlugin
	{
		public Type TerminalType { get; }
		public Type ConfigurationType { get; }
		public string Interface { get; }

		public TerminalPlugin(Type terminalType, Type configurationType)
		{
			TerminalType = terminalType;
			ConfigurationType = configurationType;
			// terminalType must carry EFTTerminalAttribute, because Interface is read directly
			// from the lookup result here.
			Interface = Helper.GetTerminalAttribute(TerminalType).Interface;
		}

		public TerminalPlugin(string libraryFile)
		{
			if (!File.Exists(libraryFile))
				throw new FileNotFoundException(libraryFile);
			
			// The assembly's types are then scanned for the first type assignable to each
			// contract.
			Assembly assembly = Assembly.LoadFrom(libraryFile);
			
			Type terminalInterfaceType = typeof(ITerminal);
			Type terminalConfigurationType = typeof(IConfiguration);
			Type[] types = assembly.GetTypes();
			
			// Array.Find returns the first match in GetTypes order, so if a library holds several
			// terminal types only the first is used.
			TerminalType = Array.Find(types, p => terminalInterfaceType.IsAssignableFrom(p));
			ConfigurationType = Array.Find(types, p => terminalConfigurationType.IsAssignableFrom(p));
			
			// Interface is read only when a terminal type was found, and the null-conditional
			// covers a type without the attribute; any of the three missing rejects the library.
			Interface = TerminalType == null ? null : Helper.GetTerminalAttribute(TerminalType)?.Interface;
			if (TerminalType == null || ConfigurationType == null || Interface == null)
				throw new Exception("Bad Library");
		}

		public ITerminal CreateTerminal()
		{
			// Each call builds a new instance through the type's parameterless constructor.
			return Activator.CreateInstance(TerminalType) as ITerminal;
		}
	}
	
	/// <summary>
	/// Shows enum values as their DescriptionAttribute text and turns that text back into values.
	/// </summary>
	public class EnumDescriptionConverter : EnumConverter
	{
		private readonly Type _enumType;

		public EnumDescriptionConverter(Type type) : base(type)
		{
			// Nullable enums are unwrapped so that fields are looked up on the enum type itself.
			_enumType = Nullable.GetUnderlyingType(type) ?? type;
			
		}
		
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
		{
			return destType == typeof(string);
		}
		
		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
		{
			if (value != null)
			{
				// The value's member name selects the field whose DescriptionAttribute supplies
				// the text; without the attribute the value's ToString is returned.
				FieldInfo field = _enumType.GetField(Enum.GetName(_enumType, value));
				DescriptionAttribute attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
				if (attribute == null)
				{
					return value.ToString();
				}
				return attribute.Description;
			}
			return null;
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
		{
			return srcType == typeof(string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			// Descriptions are matched first with an exact, case-sensitive comparison in field
			// order, so for a member Foo marked [Description("Bar")] both "Bar" and, through
			// Enum.Parse below, "Foo" give Foo.
			foreach (FieldInfo fieldInfo in _enumType.GetFields())
			{
				DescriptionAttribute attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(fieldInfo, typeof(DescriptionAttribute));
				if (attribute != null)
				{
					if ((string)value == attribute.Description)
					{
						return Enum.Parse(_enumType, fieldInfo.Name);
					}
				}
			}
			// Blank or null input returns the boxed int 0, not a value of the enum type.
			if (string.IsNullOrWhiteSpace((string) value))
				return 0;
			// Input that is neither a description nor a member name makes Enum.Parse throw
			// ArgumentException.
			return Enum.Parse(_enumType, (string)value);
		}
	}

	public static class Helper
	{
		
		// Find the EFT Terminal Attribute on a class
		public static EFTTerminalAttribute GetTerminalAttribute<T>()
		{
			return typeof(T).GetCustomAttributes(typeof(EFTTerminalAttribute), true).FirstOrDefault() as EFTTerminalAttribute;
		}

		/// <summary>
		/// The overloads differ only in where the type comes from; inherit is true, so an attribute
		/// on a base class is found, and null is returned when none exists.
		/// </summary>
		public static EFTTerminalAttribute GetTerminalAttribute(Type type)
		{
			return type.GetCustomAttributes(typeof(EFTTerminalAttribute), true).FirstOrDefault() as EFTTerminalAttribute;
		}
		public static EFTTerminalAttribute GetTerminalAttribute(this ITerminal terminal)
		{
			return terminal.GetType().GetCustomAttributes(typeof(EFTTerminalAttribute), true).FirstOrDefault() as EFTTerminalAttribute;
		}

		/// <summary>
		/// "abc".Prepend("x") gives "xabc"; Append gives "abcx".
		/// </summary>
		public static string Prepend(this string text, string val) { return val + text; }
		public static string Append(this string text, string val) { return text + val; }
		
		/// <summary>
		/// Width is size/2 plus half the text length, using integer division: with size 40 and
		/// "HELLO" the result is 22 wide, 17 spaces then the text, and the right side stays
		/// unpadded; null gives 40 spaces, and over-long text is returned unchanged.
		/// </summary>
		public static string ReceiptCenter(string text, int size = 40) { return text?.PadLeft((size / 2) + (text.Length / 2)) ?? new string(' ', size); }
		public static string Receipt2Part(string text1, string text2, int size = 40)
		{
			string t1 = text1 ?? "";
			string t2 = text2 ?? "";
			// The left text keeps its full length; the right text is cut to fit and right-aligned.
			// If the left text fills the line, no room is left for the right text.
			int length = Math.Max(0, size - t1.Length);
			// With size 40, "Total" leaves 35, so "EUR 12,50" is padded to 35 and the line is 40
			// wide; a 42-character left text leaves 0, and the line is 42 wide.
			if (t2.Length > length)
			{
				t2 = t2.Substring(0, length);
			}
			t2 = t2.PadLeft(length);
			return t1 + t2;
		}
		
		/// <summary>
		/// For an AggregateException the outer message is replaced by the inner messages joined
		/// with CRLF; nested aggregates give only their own Message.
		/// </summary>
		public static string FormatMessage(this Exception ex)
		{
			string message = ex.Message;
			if (ex is AggregateException agEx)
			{
				message = string.Join("\r\n", agEx.InnerExceptions.Select(ex1 => ex1.Message));
			}

			return message;
		}

		
		/// <summary>
		/// Success always reads "OK"; the other known results put the resource text first and add
		/// the result's Message when it is not blank.
		/// </summary>
		public static string Translate(this TransactionResult result)
		{
			switch (result.Result)
			{
				case TransactionResultEnum.Success:
					return "OK";
				case TransactionResultEnum.Aborted:
					return !string.IsNullOrWhiteSpace(result.Message) ? $"{ConfigRes.MSG_ABORTED}: {result.Message}" : ConfigRes.MSG_ABORTED ?? "";
				case TransactionResultEnum.Failed:
					return !string.IsNullOrWhiteSpace(result.Message) ? $"{ConfigRes.MSG_FAILED}: {result.Message}" : ConfigRes.MSG_FAILED ?? "";
				case TransactionResultEnum.Unknown:
					return !string.IsNullOrWhiteSpace(result.Message) ? $"{ConfigRes.MSG_UNKNOWN}: {result.Message}" : ConfigRes.MSG_UNKNOWN ?? "";
				default:
					// An undefined enum value yields the literal name "Unknown", not the resource
					// text.
					return TransactionResultEnum.Unknown.ToString();
			}
		}
		
		/// <summary>
		/// Cancellation is swallowed, so a cancelled wait returns normally and the caller has to
		/// check the token itself.
		/// </summary>
		public static async Task Delay(int millisecondsDelay, CancellationToken cancellationToken)
		{
			try
			{
				await Task.Delay(millisecondsDelay, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) { }
		}


		/// <summary>
		/// Store (3 digits), terminal (2) and transaction (4) are zero-padded and followed by a 0
		/// in the tenth position; that string goes to CheckDigit.Luhn, whose result is returned.
		/// Store 12, terminal 3 and transaction 45 give "0120300450" as input.
		/// </summary>
		public static string BuildReceiptNumber(int? storeID = null, int? storeTerminalID = null, int? transactionNumber = null)
		{
			string receiptNumber = null;
			// Lifted comparisons with null are false, so any null or out-of-range argument leaves
			// the result null.
			if (storeID >= 0 && storeID <= 999 && storeTerminalID >= 0 && storeTerminalID <= 99 && transactionNumber >= 0 && transactionNumber <= 9999)
			{
				receiptNumber = CheckDigit.Luhn($"{storeID,3:000}{storeTerminalID,2:00}{transactionNumber,4:0000}0");
			}

			return receiptNumber;
		}
		/// <summary>
		/// Null or non-numeric text throws InvalidCastException; leading zeros are dropped by the
		/// parse, which the numeric overload tolerates.
		/// </summary>
		public static (int storeID, int storeTerminalID, int transactionNumber) ParseReceiptNumber(string receiptNumber = null)
		{
			int storeID = 0;
			int storeTerminalID = 0;
			int transactionNumber = 0;
			if (receiptNumber != null)
			{
				if (long.TryParse(receiptNumber, out long result))
				{
					(storeID, storeTerminalID, transactionNumber) = ParseReceiptNumber(result);
				}
				else
					throw new InvalidCastException();
			}
			else
				throw new InvalidCastException();
			
			return (storeID, storeTerminalID, transactionNumber);
		}
		/// <summary>
		/// The accepted range is 0 to 9999999999, ten digits; null fails the lifted comparison and
		/// throws.
		/// </summary>
		public static (int storeID, int storeTerminalID, int transactionNumber) ParseReceiptNumber(long? receiptNumber = null)
		{
			int storeID;
			int storeTerminalID;
			int transactionNumber;
			if (receiptNumber >= 0 && receiptNumber <= 9999999999)
			{
				// For 120300457: /10000000 gives 12, so store 12; /100000 gives 1203, %100 gives
				// terminal 3; /10 gives 12030045, %10000 gives transaction 45. The last digit is
				// dropped without being checked.
				storeID = (int) (receiptNumber / 10000000 % 1000);
				storeTerminalID = (int) (receiptNumber / 100000 % 100);
				transactionNumber = (int) (receiptNumber / 10 % 10000);
			}
			else
				throw new InvalidCastException();

			return (storeID, storeTerminalID, transactionNumber);
		}
	}
	
	/// <summary>
	/// Both constructors leave OnClick returning a Task, so callers can await either form.
	/// </summary>
	public class EFTButton : IButton
	{
		public EFTButton(EFTButtonPosition position, string text, Action<IButton> onClick = null, int timeout = 0, bool isAcceptButton = false, bool isDeclineButton = false)
		{
			Position = position;
			Text = text;
			// The Action callback is run on the thread pool, and a null callback still yields a
			// task that does nothing.
			OnClick = button => Task.Run(() => onClick?.Invoke(button));
			IsAcceptButton = isAcceptButton;
			IsDeclineButton = isDeclineButton;
			Timeout = timeout;
		}
		
		public EFTButton(EFTButtonPosition position, string text, Func<IButton, Task> onClick = null, int timeout = 0, bool isAcceptButton = false, bool isDeclineButton = false)
		{
			Position = position;
			Text = text;
			// Here the delegate is stored as given, so OnClick is null when no callback is passed.
			OnClick = onClick;
			IsAcceptButton = isAcceptButton;
			IsDeclineButton = isDeclineButton;			
			Timeout = timeout;
		}

		public bool IsAcceptButton { get; set; }

		public bool IsDeclineButton { get; set; }

		public EFTButtonPosition Position { get; set; }
		public string Text { get; set; }
		public int Timeout { get; set; }

		public Func<IButton, Task> OnClick { get; }
	}
	
	public class EFTReceipt
	{
		public IEnumerable<PrintLine> Lines { get; set; }
		public ReceiptType ReceiptType { get; set; }
		public string ReceiptNumber { get; set; }
		public bool Required { get; set; }

		/// <summary>
		/// An empty receipt defaults to a customer receipt that is required.
		/// </summary>
		public EFTReceipt()
		{
			Lines = new List<PrintLine>();
			ReceiptType = ReceiptType.CustomerReceipt;
			Required = true;
		}
		public EFTReceipt(string receiptNumber, ReceiptType receiptType, IEnumerable<PrintLine> lines, bool required = true )
		{
			ReceiptNumber = receiptNumber;
			ReceiptType = receiptType;
			Lines = lines;
			Required = required;
		}
	}

	public class TransactionResult
	{
			/// <summary>
			/// Every constructor chains into the last one, where a null receipt list becomes an
			/// empty list.
			/// </summary>
			public TransactionResult() : this(TransactionResultEnum.Unknown, null, null)
			{

			}
			public TransactionResult(TransactionResultEnum result, string message, string receiptNumber) : this(result,  message, receiptNumber, CardType.Unknown)
			{

			}
			public TransactionResult(TransactionResultEnum result, string message, string receiptNumber, CardType cardType = CardType.Unknown) : this(result, message, receiptNumber, null, (IEnumerable<EFTReceipt>) null, cardType)
			{

			}
			/// <summary>
			/// A single receipt is wrapped in a one-element array.
			/// </summary>
			public TransactionResult(TransactionResultEnum result, string message, string receiptNumber, EFTReceipt receipt, CardType cardType = CardType.Unknown) : this(result, message, receiptNumber, null, new[] {receipt}, cardType)
			{

			}
			public TransactionResult(TransactionResultEnum result, string message, string receiptNumber, IEnumerable<EFTReceipt> receipts, CardType cardType = CardType.Unknown) : this(result, message, receiptNumber, null, receipts, cardType)
			{

			}
			
			public TransactionResult(TransactionResultEnum result, string message, string receiptNumber, int? amountInCents, CardType cardType = CardType.Unknown) : this(result, message, receiptNumber, amountInCents, (IEnumerable<EFTReceipt>) null, cardType)
			{

			}
			public TransactionResult(TransactionResultEnum result, string message, string receiptNumber, int? amountInCents, EFTReceipt receipt, CardType cardType = CardType.Unknown) : this(result, message, receiptNumber, amountInCents, new[] { receipt }, cardType)
			{

			}
			public TransactionResult(TransactionResultEnum result, string message, string receiptNumber, int? amountInCents, IEnumerable<EFTReceipt> receipts, CardType cardType = CardType.Unknown)
			{ 
				AmountInCents = amountInCents;
				Result = result;
				CardType = cardType;
				Message = message;
				ReceiptNumber = receiptNumber;
				Receipts = receipts ?? new List<EFTReceipt>();
			}

			public int? AmountInCents { get; set; }
			public string Message { get; set; }
			public string ReceiptNumber { get; set; }
			public TransactionResultEnum Result { get; set; }
			public CardType CardType { get; set; }
			public IEnumerable<EFTReceipt> Receipts { get; set; }


			public override string ToString()
			{
				// Count() enumerates Receipts each time the text is built.
				return $"Result: {Result}, AmountInCents: {AmountInCents}, ReceiptNumber: {ReceiptNumber}, Card: {CardType}, Message: {Message}, Receipts: {Receipts?.Count()}";
			}

			/// <summary>
			/// Unlike the constructor, a null list is stored as is; a null message keeps the
			/// current Message, and returning this allows chaining.
			/// </summary>
			public TransactionResult SetResult(TransactionResultEnum result, List<EFTReceipt> receipts, string message)
			{ 
				Result = result;
				Receipts = receipts;
				if (message != null)
				{
					Message = message;
				}
				return this;
			}
	}

	public class PrintLine
	{
		public PrintLine()
		{
		}
		
		/// <summary>
		/// The constructor takes dh before dw; each flag is assigned to the property of the same
		/// name.
		/// </summary>
		public PrintLine(string value, bool em = false, bool dh = false, bool dw = false)
		{
			Value = value;
			Em = em;
			Dw = dw;
			Dh = dh;
		}

		public string Value { get; set; }
		public bool Em { get; set; }
		public bool Dw { get; set; }
		public bool Dh { get; set; }
		
	}

	public class Bucket : IBucket
	{
		/// <summary>
		/// Parsing throws InvalidCastException for null, non-numeric or out-of-range receipt
		/// numbers, so a Bucket is never built from a bad string.
		/// </summary>
		public Bucket(int shiftNumber, string receiptNumber, DateTime businessDate)
		{
			(int storeID, int storeTerminalID, int transactionNumber) = Helper.ParseReceiptNumber(receiptNumber);
			StoreID = storeID;
			StoreTerminalID = storeTerminalID;
			TransactionNumber = transactionNumber;
			ShiftNumber = shiftNumber;
			BusinessDate = businessDate;
		}

		public Bucket(int shiftNumber, int storeID, int storeTerminalID, int transactionNumber, DateTime businessDate)
		{
			StoreID = storeID;
			StoreTerminalID = storeTerminalID;
			TransactionNumber = transactionNumber;
			ShiftNumber = shiftNumber;
			BusinessDate = businessDate;
			
		}
		
		/// <summary>
		/// Rebuilt on each read; it is null when a field is out of range, such as a store of 1000
		/// passed to the second constructor.
		/// </summary>
		public string ReceiptNumber => Helper.BuildReceiptNumber(StoreID, StoreTerminalID, TransactionNumber);
		public int StoreID { get; }
		public int StoreTerminalID { get; }
		public int TransactionNumber { get; }
		public int ShiftNumber { get; }
		public DateTime BusinessDate { get; }

		public override string ToString()
		{
			return $"StoreID={StoreID}, StoreTerminalID={StoreTerminalID}, TransactionNumber={TransactionNumber}, ShiftNumber={ShiftNumber}, BusinessDate={BusinessDate}";
		}
	}
	
	public class EFTTerminalAttribute : Attribute
	{
		public string Interface { get; }
		public TerminalType TerminalType { get; }
		public TerminalSupport TerminalSupport { get; }

		public EFTTerminalAttribute(string interfaceName, TerminalType terminalType, TerminalSupport terminalSupport)
		{
			Interface = interfaceName;
			TerminalType = terminalType;
			TerminalSupport = terminalSupport;
		}
	}
	
	public class ReconciliationReport
	{
		public string Shift;
		public string Device;
		private readonly List<ReconciliationCard> _cards;
		/// <summary>
		/// Cards are exposed as a sequence; only Add appends, and duplicates are kept.
		/// </summary>
		public IEnumerable<ReconciliationCard> Cards => _cards;

		public ReconciliationReport(string shift, string device)
		{
			Shift = shift;
			Device = device;
			_cards = new List<ReconciliationCard>();
		}
		
		public void Add(ReconciliationCard card)
		{
			_cards.Add(card);
		}
	}

	public class ReconciliationCard
	{
		public CardType CardType;
		public int TransactionCount;
		public decimal TransactionAmount;
		public bool Debit;

		public ReconciliationCard(CardType cardType, bool debit, int transactionCount, decimal transactionAmount)
		{
			CardType = cardType;
			TransactionCount = transactionCount;
			TransactionAmount = transactionAmount;
			Debit = debit;
		}
	}

	/// <summary>
	/// Resolves its display name from a resource string the first time it is read.
	/// </summary>
	public class ResDisplayNameAttribute : DisplayNameAttribute
	{
		private bool _replaced;
		private readonly string _resourceName;
		private readonly string _resourceType;
		private static readonly object ResourceManagersLock;
		/// <summary>
		/// One manager per resource type is cached across all instances, keyed by the type's simple
		/// Name, so types with the same name in different namespaces share the first manager
		/// registered.
		/// </summary>
		private static readonly Dictionary<string, ResourceManager> ResourceManagers;

		static ResDisplayNameAttribute()
		{
			ResourceManagersLock = new object();
			ResourceManagers = new Dictionary<string, ResourceManager>();
		}

		public ResDisplayNameAttribute(Type resourceType, string resourceName)
		{
			_resourceName = resourceName;
			_resourceType = resourceType.Name;
			lock (ResourceManagersLock)
				if (!ResourceManagers.ContainsKey(resourceType.Name))
					ResourceManagers.Add(_resourceType, new ResourceManager(resourceType));
		}
		
		public override string DisplayName
		{
			get
			{
				if (!_replaced)
				{
					// The flag is set before the lookup, so the string is read once using the UI
					// culture current at that first read, and later culture changes are not
					// reflected.
					_replaced = true;
					lock (ResourceManagersLock)
						DisplayNameValue = ResourceManagers[_resourceType].GetString(_resourceName);
				}

				return DisplayNameValue;
			}
		}
	}

	/// <summary>
	/// Works like ResDisplayNameAttribute for descriptions, with its own static cache and lock.
	/// </summary>
	public class ResDescriptionAttribute : DescriptionAttribute
	{
		private readonly string _resourceName;
		private readonly string _resourceType;
		private bool _replaced;
		private static readonly object ResourceManagersLock;
		private static readonly Dictionary<string, ResourceManager> ResourceManagers;

		static ResDescriptionAttribute()
		{
			ResourceManagersLock = new object();
			ResourceManagers = new Dictionary<string, ResourceManager>();
		}

		public ResDescriptionAttribute(Type resourceType, string resourceName)
		{
			_resourceName = resourceName;
			_resourceType = resourceType.Name;
			lock (ResourceManagersLock)
				if (!ResourceManagers.ContainsKey(resourceType.Name))
					ResourceManagers.Add(_resourceType, new ResourceManager(resourceType));
		}
		
		public override string Description
		{
			get
			{
				// The first read fetches the resource string; later reads return the cached
				// DescriptionValue.
				if (!_replaced)
				{
					_replaced = true;
					lock (ResourceManagersLock)
						DescriptionValue = ResourceManagers[_resourceType].GetString(_resourceName);
				}

				return DescriptionValue;
			}
		}
	}
}

namespace EFTServer.Terminal.Test
{
	/// <summary>
	///     Basic configuration for configured test terminal.
	/// </summary>
	[XmlRoot("Configuration")]
	public class Configuration : ConfigurationBase
	{
		/// <summary>
		/// The parameterless constructor serves XML deserialization; it enables logging and has no
		/// save callback, while the other constructor defaults logging to false.
		/// </summary>
		public Configuration() : base(null, ReceiptOutputEnum.integrated, true, "NL", CurrencyEnum.EUR, "99999")
		{
		}

		public Configuration(Action<ITerminal, IConfiguration> save, ReceiptOutputEnum receiptOutput = ReceiptOutputEnum.integrated, bool logging = false, string languageCode = "NL", CurrencyEnum currency = CurrencyEnum.EUR, string password = "99999") : base(save, receiptOutput, logging, languageCode, currency, password)
		{

		}


	}
}
