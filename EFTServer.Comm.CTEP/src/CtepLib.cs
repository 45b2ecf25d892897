/*
 * Wraps the CTEPDotNetLib payment-terminal library for the rest of the server. CTEPDeviceManager
 * starts the library's listening service and keeps each connected terminal, wrapped in a
 * CTEPPosDevice, in its Devices list. A device turns terminal events into OnProgress calls,
 * creates CTEPTransaction objects for sales and refunds, and runs balance and last-result queries
 * as tasks that block until a library callback delivers the answer. Library results become
 * CTEPTransactionResult, CTEPReceipts and CTEPFinancialCounterInfo values, and the static Tools
 * class maps card brand codes to CardBrandIdentifier and error codes to readable text. InitLibrary
 * must run before ExitLibrary, which uses the service InitLibrary creates.
 */
using CTEPDotNetLib;
using CTEPDotNetLib.Transactions;
using CTEPDotNetLib.Transactions.Balance;
using CTEPDotNetLib.Transactions.Retail;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EFTServer.Comm.CTEP
{
    /// <summary>
    /// Card brands with sequential values 0 to 32; the brand parsing in this file converts to
    /// CardBrandIdentifier, not to this enum.
    /// </summary>
    public enum CTEPCardBrandIdentifier
    {
        Unknown = 0,
        Payconiq = 1,
        BancontactMisterCash = 2,
        Bancontact = 3,
        Maestro = 4,
        MasterCard = 5,
        Visa = 6,
        VisaElectron = 7,
        VPAY = 8,
        AMEX = 9,
        WLCompanyCards = 10,
        WLCompanyCardsInternational = 11,
        CartesBancaires = 12,
        DinersDiscover = 13,
        JCB = 14,
        UnionPay = 15,
        Monizze = 16,
        CMFC = 17,
        BasicCard = 18,
        BuyWay = 19,
        PASS = 20,
        SodexoCard = 21,
        Edenred = 22,
        CCVCard = 23,
        Travelcard = 24,
        CompanyCards = 25,
        WorldlineWL = 26,
        EquensWL = 27,
        Yourgift = 28,
        Giftcard = 29,
        KADOZ = 30,
        RES = 31,
        GoodPay = 32
    }

    /// <summary>
    /// Chooses which SaleAction CTEPTransaction.Start sends; any other value makes Start send
    /// nothing.
    /// </summary>
    public enum TransactionTypeEnum
    {
        Sale = 0,
        Refund = 1
    }

    /// <summary>
    /// Card brands keyed by numeric brand code. Tools.ParseCardBrandIdentifier casts a parsed code
    /// to this type only when Enum.IsDefined finds it here, so a new code reads as Unknown until a
    /// member is added for it.
    /// </summary>
    public enum CardBrandIdentifier
    {
        Unknown = 0,
        Payconiq = 1030,
        BancontactMisterCash = 1001,
        Bancontact = 1013,
        Maestro = 1009,
        MasterCard = 2003,
        Visa = 2002,
        VisaElectron = 1002,
        VPAY = 1003,
        AMEX = 2004,
        WLCompanyCards = 1011,
        WLCompanyCardsInternational = 1012,
        CartesBancaires = 1020,
        DinersDiscover = 2005,
        JCB = 2007,
        UnionPay = 2008,
        Monizze = 2009,
        CMFC = 2012,
        BasicCard = 2014,
        BuyWay = 3001,
        PASS = 3002,
        SodexoCard = 3003,
        Edenred = 3004,
        CCVCard = 3013,
        Travelcard = 3014,
        CompanyCards = 3020,
        WorldlineWL = 3021,
        EquensWL = 3100,
        Yourgift = 3200,
        Giftcard = 3300,
        KADOZ = 3400,
        RES = 3401,
        GoodPay = 1040
    }

    /// <summary>
    /// Progress states raised by CTEPPosDevice.EventOccured, which converts library TerminalEvents
    /// values by name, so each name it meets must exist here for Enum.Parse to succeed.
    /// </summary>
    public enum CTEPTerminalEvents
    {
        TerminalIdle = 0,
        TerminalMaintenance = 1,
        TerminalOutOfOrder = 2,
        TerminalBusy = 3,
        CardReaderIdle = 4,
        CardReaderOutOfOrder = 5,
        PINEntry = 6,
        AdditionalDataEntry = 7,
        InsertCard = 8,
        SwipeCard = 9,
        RemoveCard = 10,
        AwaitingNextCard = 11,
        SlaveCard = 12,
        CardInserted = 13,
        CardRemoved = 14,
        BadReading = 15,
        AmountConfirmation = 16,
        ConfigurationChanged = 17,
        TransactionStarted = 18,
        CurrencySelection = 19
    }

    /// <summary>
    /// Read-only snapshot of one financial counter from a balance consultation, filled from the
    /// library object at construction.
    /// </summary>
    public class CTEPFinancialCounterInfo
    {
        public string Identifier { get; }
        public string CurrencyCode { get; }
        public string Name { get; }
        public int TransactionsNumber { get; }
        public decimal CumulativeTotalAmount { get; }
        public string PeriodNumber { get; }
        public CardBrandIdentifier CardBrand { get; set; }
        public string CardBrandIdentifier { get; }
        public string CardBrandName { get; }
        public string TerminalIdentifier { get; }
        public DateTime? PeriodOpeningDate { get; }
        public DateTime? PeriodClosingDate { get; }
        public string AccountedServicesDescription { get; }

        public CTEPFinancialCounterInfo(FinancialCounterInfo financialCounterInfo)
        {
            Identifier = financialCounterInfo.accountedServicesDescription();
            CurrencyCode = financialCounterInfo.currencyCode();
            Name = financialCounterInfo.name();
            TransactionsNumber = financialCounterInfo.transactionsNumber();
            CumulativeTotalAmount = (decimal)financialCounterInfo.cumulativeTotalAmount();
            PeriodNumber = financialCounterInfo.periodNumber();
            CardBrandIdentifier = financialCounterInfo.cardBrandIdentifier();
            // CardBrand is derived from the raw string read just above, so this line must follow
            // it: "2002" becomes CardBrandIdentifier.Visa, while an undefined or non-numeric code
            // gives Unknown.
            CardBrand = Tools.ParseCardBrandIdentifier(CardBrandIdentifier);
            CardBrandName = financialCounterInfo.cardBrandName();
            TerminalIdentifier = financialCounterInfo.terminalIdentifier();
            PeriodOpeningDate = financialCounterInfo.periodOpeningDate();
            PeriodClosingDate = financialCounterInfo.periodClosingDate();
            AccountedServicesDescription = financialCounterInfo.accountedServicesDescription();
        }
    }

    /// <summary>
    /// Receipt text held as lists of lines for the merchant and cardholder copies, plus whether the
    /// cardholder must sign.
    /// </summary>
    public class CTEPReceipts
    {
        public CTEPReceipts(string merchantReceipt, string cardholderReceipt, Boolean isSignatureRequired)
        {
            // Splitting on CR and LF separately with RemoveEmptyEntries also drops blank lines:
            // "A\r\n\r\nB" becomes ["A", "B"]. A null receipt string throws NullReferenceException
            // here.
            MerchantReceipt = merchantReceipt.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            CardHolderReceipt = cardholderReceipt.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            this.IsSignatureRequired = isSignatureRequired;
        }
        public Boolean IsSignatureRequired { get; set; }

        public CTEPReceipts(List<string> merchantReceipt, List<string> cardholderReceipt, Boolean isSignatureRequired)
        {
            // Keeps the caller's list objects as given, so later changes to those lists show in
            // this object.
            MerchantReceipt = merchantReceipt;
            CardHolderReceipt = cardholderReceipt;
            this.IsSignatureRequired = isSignatureRequired;
        }

        public List<string> MerchantReceipt { get; set; }
        public List<string> CardHolderReceipt { get; set; }
    }

    /// <summary>
    /// Wraps one connected terminal: reads its identity once, turns library terminal events into
    /// OnProgress calls, and starts transactions and queries on it.
    /// </summary>
    public class CTEPPosDevice
    {
        /// <summary>
        /// Library handle that CTEPTransaction and the queries below use to send messages to this
        /// terminal.
        /// </summary>
        internal readonly Terminal Terminal;


        public event Action<CTEPTerminalEvents> OnProgress;
        public event Action OnDisconnect;

        public CTEPPosDevice(Terminal terminal)
        {
            Terminal = terminal;
            Id = terminal.identifier();

            // Terminal notifications are switched on before the descriptive fields are read; the
            // events they produce are what EventOccured translates.
            Terminal.enableNotifications(true);

            Model = Terminal.model();
            SerialNumber = Terminal.serialNumber();
            Identifier = terminal.identifier();
            DeviceType = terminal.deviceType();
            ConnectionDescription = terminal.getConnectionDescription();
            SoftwareVersion = terminal.softwareVersion();
        }

        public string SoftwareVersion { get; }
        public string DeviceType { get; }
        public string ConnectionDescription { get; }
        public string Identifier { get; }
        public string SerialNumber { get; }
        public string Model { get; }
        public string Id { get; }

        /// <summary>
        /// Only raises OnDisconnect for subscribers; it does not close the terminal connection
        /// itself.
        /// </summary>
        public void DoDisconnect()
        {
            OnDisconnect?.Invoke();
        }

        private void DoOnProgress(CTEPTerminalEvents state)
        {
            OnProgress?.Invoke(state);
        }

        /// <summary>
        /// Checks every TerminalEvents value against the event and raises OnProgress once per value
        /// it reports, so one event can produce several progress calls. Each matching name is
        /// parsed into CTEPTerminalEvents; Enum.Parse throws ArgumentException when no member has
        /// that name.
        /// </summary>
        internal void EventOccured(TerminalEvent e)
        {
            foreach (TerminalEvents stateEnumVal in Enum.GetValues(typeof(TerminalEvents)))
            {
                if (e.isEvent(stateEnumVal))
                {
                    var stateEnumText = Enum.GetName(typeof(TerminalEvents), stateEnumVal);
                    // GetName returns null for a value without a name; the empty string used
                    // instead also makes Enum.Parse throw ArgumentException.
                    stateEnumText = stateEnumText ?? "";
                     
                    CTEPTerminalEvents stateText = (CTEPTerminalEvents)System.Enum.Parse(typeof(CTEPTerminalEvents), stateEnumText);

                    DoOnProgress(stateText);

                }
            }


        }

        /// <summary>
        /// requestId becomes the SaleSystemActionIdentifier sent with the transaction, and the new
        /// transaction stays subscribed to this device's OnProgress until it is disposed.
        /// </summary>
        public CTEPTransaction CreateTransaction(string merchantReference, int amountValue, TransactionTypeEnum transactionType, int requestId)
        {
            return new CTEPTransaction(this, merchantReference, amountValue, transactionType, requestId);
        }

        /// <summary>
        /// Runs the library's balance consultation for acquirerId on a pool thread and blocks there
        /// until the callback delivers the result. A non-OK error becomes an Exception whose
        /// message comes from Tools.ParseCTEPError.
        /// </summary>
        public Task<IEnumerable<CTEPFinancialCounterInfo>> GetBalanceTerminalConsultation(string acquirerId)
        {
            return Task.Run(() =>
            {
                // The callback stores the result before calling Set, so it is visible once WaitOne
                // returns. WaitOne has no timeout: the task finishes only when the callback runs.
                var finished = new AutoResetEvent(false);
                BalanceTerminalConsultationResult specialResult = null;
                BalanceTerminalConsultationTransaction.send(Terminal, acquirerId,
                    result =>
                    {
                        specialResult = result;
                        finished.Set();
                    });
                finished.WaitOne();
                CTEPError error = specialResult.error();
                if (error != null && !error.code().Equals(CTEPErrorCode.CTEP_ERROR_OK))
                {
                    // extraInfo starts null, so a merchantText of "Retry" yields " Retry". The
                    // whitespace test below adds an inner exception only when such text was
                    // present.
                    String extraInfo = null;
                    Dictionary<String, String> extraInfos = error.extraInformationData();
                    if (extraInfos.ContainsKey("merchantText"))
                    {
                        extraInfo = extraInfo + " " + extraInfos["merchantText"];
                    }
                    if (!string.IsNullOrWhiteSpace(extraInfo))
                    {
                        throw new Exception(Tools.ParseCTEPError(error), new Exception(extraInfo));
                    }
                    throw new Exception(Tools.ParseCTEPError(error));
                }

                // Select is lazy: the wrappers are built each time the returned sequence is
                // enumerated, not when the task completes.
                return specialResult
                    .financialCounterInfo()
                    .Select(c => new CTEPFinancialCounterInfo(c));
            });
        }

        public Task<CTEPTransactionResult> GetLastTransactionResult()
        {
            return Task.Run(() =>
            {
                var finished = new AutoResetEvent(false);
                LastTransactionResult specialResult = null;
                // Any current transaction is reset first, and errors from the reset are swallowed
                // so the status query is still sent.
                try { Terminal.resetTransaction(); } catch (Exception) { }

                LastTransactionStatusTransaction.send(Terminal,
                    result =>
                    {
                        specialResult = result;
                        finished.Set();
                    });
                finished.WaitOne();

                // Goes through the same constructor as live sale results, so error text, receipts
                // and identifier are read the same way.
                return new CTEPTransactionResult((SaleResult)specialResult);
            });
        }
    }

    /// <summary>
    /// One sale or refund on a CTEPPosDevice, built with its amount and identifier, sent by Start,
    /// cancelled by CancelTransaction and reported through OnCompleted; Dispose detaches it from
    /// the device's progress events.
    /// </summary>
    public class CTEPTransaction : IDisposable
    {
        private readonly CTEPPosDevice _posDevice;
        private readonly SaleTransaction _trans;
        /// <summary>
        /// Public field invoked from OnResult with the converted result; it has to be set before
        /// Start for the caller to receive the outcome.
        /// </summary>
        public Action<CTEPTransactionResult> OnCompleted;

        public String MerchantReference { get; set; }

        public int AmountValue { get; set; }
        public TransactionTypeEnum TransactionType { get; set; }
        public int SaleSystemActionIdentifier { get; set; }
        /// <summary>
        /// Receives each device progress event forwarded while this transaction is subscribed.
        /// </summary>
        public Action<CTEPTerminalEvents> OnProgress { get; set; }

        public CTEPTransaction(CTEPPosDevice posDevice, string merchantReference, int amountValue, TransactionTypeEnum transactionType, int requestId)
        {
            _posDevice = posDevice;
            MerchantReference = merchantReference;
            AmountValue = amountValue;
            TransactionType = transactionType;
            // Because of this subscription every undisposed transaction on the same device
            // receives that device's progress events; Dispose removes the handler.
            _posDevice.OnProgress += DoOnProgress;
            SaleSystemActionIdentifier = requestId;
            // BitConverter returns bytes in machine order. On a little-endian machine requestId
            // 0x01020304 gives {04,03,02,01}, and passing indices 3 down to 0 hands the library
            // 01,02,03,04, most significant byte first.
            byte[] intBytes = BitConverter.GetBytes(SaleSystemActionIdentifier);
            var txId = new CTEPDotNetLib.Transactions.Retail.SaleSystemActionIdentifier(intBytes[3], intBytes[2], intBytes[1], intBytes[0]);

            // The builder records the merchant text, the identifier and OnResult as completion
            // callback; nothing is sent until Start.
            _trans = new SaleTransaction()
                .setMerchantText(MerchantReference)
                .set(txId)
                .set(OnResult);
        }

        private void DoOnProgress(CTEPTerminalEvents obj)
        {
            OnProgress?.Invoke(obj);
        }

        /// <summary>
        /// AmountValue is in hundredths of the currency unit: 1250 is sent as 12.5. A
        /// TransactionType other than Sale or Refund sends nothing.
        /// </summary>
        public void Start()
        {
            switch (TransactionType)
            {
                case TransactionTypeEnum.Sale:
                    _trans?.send(_posDevice.Terminal, SaleAction.CTEP_SALEACTION_SALE, AmountValue / 100.0);
                    break;
                case TransactionTypeEnum.Refund:
                    _trans?.send(_posDevice.Terminal, SaleAction.CTEP_SALEACTION_REFUND, AmountValue / 100.0);
                    break;
            }
        }

        /// <summary>
        /// Sends a cancel for the terminal's retail transaction; the callback ignores its result,
        /// so this method gives callers no confirmation.
        /// </summary>
        public void CancelTransaction()
        {
            CancelRetailTransaction.send(_posDevice.Terminal, result =>
            {
            });
        }


        /// <summary>
        /// Completion callback registered with the library in the constructor; it wraps the result
        /// and passes it to OnCompleted when that is set.
        /// </summary>
        private void OnResult(SaleResult result)
        {
            var ctepResult = new CTEPTransactionResult(result);
            OnCompleted?.Invoke(ctepResult);
        }

        public void Dispose()
        {
            _posDevice.OnProgress -= DoOnProgress;
        }
    }



    /// <summary>
    /// Owns the library Service and the list of connected terminals; InitLibrary starts listening
    /// and ExitLibrary stops it.
    /// </summary>
    public class CTEPDeviceManager
    {
        private Service _service;
        private CTEPDeviceManagerReceiver _receiver;

        /// <summary>
        /// Plain List with no locking; OnDeviceConnected appends without looking for an existing
        /// entry, so a terminal reported twice appears twice.
        /// </summary>
        public List<CTEPPosDevice> Devices { get; set; }
        public Action<CTEPPosDevice> DeviceConnected { get; set; }

        public CTEPDeviceManager()
            {
                Devices = new List<CTEPPosDevice>();
            }

            /// <summary>
            /// Adds the device before invoking DeviceConnected, so the handler already finds it in
            /// Devices.
            /// </summary>
            public void OnDeviceConnected(CTEPPosDevice device)
            {
                Devices.Add(device);
                DeviceConnected?.Invoke(device);
            }



        /// <summary>
        /// Creates the receiver and service, sets the currency and the logging mode, and only then
        /// calls startService, so all settings are in place when the service starts.
        /// </summary>
        public void InitLibrary(int port, string currencyCode, string logDir, bool certificationMode = false)
        {
            _receiver = new CTEPDeviceManagerReceiver(this);
            // The same receiver object is passed for both listener parameters of Service.
            _service = new Service(port, _receiver, _receiver);
            _service.setCurrencyCode(currencyCode);

            if (certificationMode)
            {
                // The log file name is the local date as yyyyMMdd followed by _ctep.log, fixed at
                // the moment InitLibrary runs.
                var logFile = $"{DateTime.Now:yyyyMMdd}_ctep.log";
                _service.enableCertificationMode(logDir, logFile);
            }
            else
            {
                _service.disableCertificationMode();
            }

            _service.startService();

        }

        /// <summary>
        /// Stops the service created by InitLibrary; called before InitLibrary, _service is null
        /// and this throws NullReferenceException.
        /// </summary>
        public void ExitLibrary()
        {
            _service.stopService();
        }
    }

    /// <summary>
    /// Shared helpers that turn library card brand codes and errors into enum values and readable
    /// text.
    /// </summary>
    static class Tools
    {

        /// <summary>
        /// Incident code to text for ParseCTEPError; a code not listed here adds no text to the
        /// message.
        /// </summary>
        private static readonly Dictionary<int, string> IncidentCodes = new Dictionary<int, string>
        {
            { 1802, "Unexpected message" },
            { 1803, "Timeout expiration" },
            { 1811, "Technical problem" },
            { 1822, "Connection failure" },
            { 1823, "Reserved" },
            { 2000, "Unknown acquirer identifier" },
            { 2100, "Action code not supported" },
            { 2625, "Corrupted message" },
            { 2628, "External Equipment Cancellation" },
            { 2629, "User cancellation" },
            { 2630, "Device cancellation" },
            { 2631, "Host cancellation" },
            { 2632, "Host error" },
            { 2633, "Operation already performed" },
            { 2634, "Operation busy" },
            { 2635, "Operation not performed" },
            { 2800, "Doesn’t exist" },
            { 2802, "Not allowed" },
            { 2806, "Bad signature" },
            { 2807, "Conditional field missing" },
            { 2808, "Not found" },
            { 2809, "Dependency not found" },
            { 2810, "Bad value" },
            { 2811, "Bad sequence" },
            { 2812, "Device attachment" },
            { 2813, "Unexpected field" },
            { 3100, "Chip card expected" },
            { 3101, "Card not well read" },
            { 3102, "Condition of use not satisfied" },
            { 4000, "Purse technical problem" },
            { 4001, "Purse host identifier invalid" },
            { 4002, "Purse SDA certificate error" },
            { 4003, "Purse extended SDA certificate error" },
            { 4004, "Purse in red list" },
            { 4005, "Purse is locked for credit" },
            { 4006, "Purse is locked for debit" },
            { 4007, "Purse expired" },
            { 4008, "Purse state error" },
            { 4009, "Purse recovery error" },
            { 4010, "Purse key identifier error" },
            { 4011, "Purse balance too large" },
            { 4012, "Insufficient purse balance" },
            { 4100, "No purse in reader and time out expired" },
            { 4101, "Time-out on fallback card reading" },
            { 4102, "Problem linked to card" },
            { 4103, "Card information not available" },
            { 4200, "Entered amount invalid" },
            { 4201, "Double operation" },
            { 4202, "Invalid currency" },
            { 4203, "Amount higher than authorized amount" },
            { 4204, "Floor limit exceeded in EMV mode" },
            { 4205, "Transaction refused by the terminal in EMV mode" },
            { 4206, "Transaction refused by the card in EMV mode" },
            { 4207, "Product not available" },
            { 4300, "Service (already) activated" },
            { 4301, "Service (already) deactivated" },
            { 4302, "Maximal transaction number per (calendar) month reached" },
            { 4303, "Maximal uncollected journals number reached" },
            { 4304, "Service activation not supported" },
            { 4305, "Maximum transaction records reached" },
            { 4306, "Maximum service activation number reached" },
            { 6003, "Paper jam" },
            { 6004, "Remove previous ticket" },
            { 6005, "No paper" },
            { 6006, "Low paper" },
            { 6008, "Printer specific" },
            { 7806, "Product not allowed" },
            { 7808, "Bad pump number" },
            { 7816, "Incorrect pump session number" },
            { 7817, "Transaction amount null" },
            { 7818, "Transaction amount null and quantity null" },
            { 7819, "Pump unhooked time-out expiration" },
            { 9002, "No key fault" },
            { 9003, "Cryptographic fault" },
            { 9004, "No PIN fault" },
            { 9005, "Bad MAC" },
            { 9006, "Bad MDC" }
        };

        /// <summary>
        /// Returns Unknown for null, non-numeric or undefined codes: "2002" gives Visa with a trace
        /// line, "9999" gives Unknown with a warning, and "abc" gives Unknown with no trace.
        /// </summary>
        public static CardBrandIdentifier ParseCardBrandIdentifier(string cardBrandIdentifier)
        {
            var cardBrand = CardBrandIdentifier.Unknown;
            if (Int32.TryParse(cardBrandIdentifier, out var cardBrandIndentifier))
            {
                cardBrand = CardBrandIdentifier.Unknown;
                if (Enum.IsDefined(typeof(CardBrandIdentifier), cardBrandIndentifier))
                {
                    cardBrand = (CardBrandIdentifier)cardBrandIndentifier;

                    Trace.WriteLine("Card brand: " + cardBrand);
                }
                else
                {
                    Trace.WriteLine("Warning: Unknown Card brand id: " + cardBrandIdentifier);
                }
            }

            return cardBrand;

        }

        /// <summary>
        /// Returns an empty string for a null or OK error. Otherwise it returns the error code's
        /// ToString, plus incident text when the incident code is a positive listed number:
        /// incident "2629" appends " - User cancellation (2629)".
        /// </summary>
        public static string ParseCTEPError(CTEPError error)
        {
            if (error != null && !error.code().Equals(CTEPErrorCode.CTEP_ERROR_OK))
            {
                string id = error.code().ToString();
                var intCode = 0;
                if (int.TryParse(error.incidentCode(), out intCode) && intCode > 0 && IncidentCodes.ContainsKey(intCode))
                {
                    id += $" - {IncidentCodes[intCode]} ({intCode})";
                }

                return id;
            }

            return "";
        }
    }

    /// <summary>
    /// Outcome of a sale, refund or last-transaction query, built either from a library SaleResult
    /// or directly from given values.
    /// </summary>
    public class CTEPTransactionResult
    {

        public int SaleSystemActionIdentifier { get; }

        public string AID { get; }
        public string CardName { get; }
        public CardBrandIdentifier CardBrand { get; }
        public bool IsSuccess { get; }
        public string MerchantText { get; }
        public string CTEPError { get; }
        public CTEPReceipts Receipts { get; }
        public string MerchantReference { get; }
        public DateTime? Timestamp { get; set; }
        public string AcquirerId { get; set; }

        /// <summary>
        /// Error-related fields are filled only when the error is present and not OK, and IsSuccess
        /// is true exactly when the error is absent or OK.
        /// </summary>
        public CTEPTransactionResult(SaleResult result)
        {
            Timestamp = ((RetailTransactionResult)result).timeStamp();
            Receipts = new CTEPReceipts(result.merchantTicket(), result.clientTicket(), result.signatureRequired());
            // A missing identifier gives 0; the long value is cast to int.
            SaleSystemActionIdentifier = (int)(result.saleSystemActionIdentifier()?.value() ?? 0L);
            const string aidRegex = @"\((A[0-9a-fA-F]+)\)";
            // The AID is the first parenthesised run of A followed by hex digits in the cardholder
            // receipt: a line containing "(A00001)" gives "A00001", and no match leaves AID null.
            MatchCollection matches = Regex.Matches(string.Join("\r\n", Receipts.CardHolderReceipt), aidRegex);
            AID = matches.Cast<Match>().FirstOrDefault()?.Groups?.Cast<Group>().ElementAtOrDefault(1)?.Value;
            var error = ((RetailTransactionResult)result).error();
            if (error != null && !error.code().Equals(CTEPErrorCode.CTEP_ERROR_OK))
            {
                CTEPError = Tools.ParseCTEPError(error);
                var ri = ((RetailTransactionResult)result)?.error()?.extraInformationData();
                if (ri?.ContainsKey("merchantText") == true)
                {
                    // MerchantText is still null at this point, so the result is a leading space
                    // followed by the text.
                    MerchantText = $"{MerchantText} {ri["merchantText"]}";
                }

                // On error, an identifier found in the extra information is read as hex and
                // replaces the one from the result: "1A" becomes 26. A value that does not parse
                // keeps the earlier identifier.
                if (ri?.ContainsKey("saleSystemActionIdentifier") == true && int.TryParse(ri["saleSystemActionIdentifier"], System.Globalization.NumberStyles.HexNumber, null, out int ssaid))
                {
                    SaleSystemActionIdentifier = ssaid;
                }
            }
            CardBrand = Tools.ParseCardBrandIdentifier(result.cardBrandIdentifier());
            CardName = result.cardBrandName();
            MerchantReference = result.merchantText();
            AcquirerId = result.acquirerId();
            IsSuccess = error == null || error.code().Equals(CTEPErrorCode.CTEP_ERROR_OK);
        }

        /// <summary>
        /// Builds a result without a library object: Timestamp is the local time now, CardBrand
        /// keeps its default Unknown, and AcquirerId is null.
        /// </summary>
        public CTEPTransactionResult(bool isSuccess, string merchantReference, CTEPReceipts receipts, string aid, string ctepError, string merchantText)
        {
            Timestamp = DateTime.Now;
            Receipts = receipts;
            IsSuccess = isSuccess;
            AID = aid;
            CTEPError = ctepError;
            SaleSystemActionIdentifier = 0;
            MerchantText = merchantText;
            CardName = "";
            MerchantReference = merchantReference;
            AcquirerId = null;
        }
    }
}
