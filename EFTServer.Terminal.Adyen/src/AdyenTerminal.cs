/*
 * Connects the host's ITerminal contract to the Adyen POS library. Init builds the library and
 * registers the app with the merchant credentials. Connect then registers the device, and payment,
 * refund and reprint run against that device, so the calls must come in that order. A payment or
 * refund creates an AdyenPosTransaction, keeps it in _transaction and awaits its completion in
 * ProcessTransaction. Abort, called from the cancellation token and the cancel buttons, cancels
 * whatever _transaction holds, and device-level receipts are printed only while no transaction is
 * held. IsBusy is raised at the start of each operation and cleared in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using ZenroNo;
using EFTServer.Comm.Adyen;

namespace EFTServer.Terminal.Adyen
{
  using System.Threading;
  using cp_comm;

  /// <summary>
  /// Declares the terminal's name, its type and the capabilities the host may call; reconciliation
  /// is not among the flags.
  /// </summary>
  [EFTTerminal("Adyen", TerminalType.Gekoppeld, 
    TerminalSupport.Payment | TerminalSupport.Reprint | TerminalSupport.Refund | TerminalSupport.TerminalInfo | TerminalSupport.EJournal)]
  public class AdyenTerminal : ITerminal
  {
    /// <summary>
    /// Created in Init; Disconnect calls ExitLibrary on it.
    /// </summary>
    private AdyenPosLibrary _adyen;
    /// <summary>
    /// Returned by RegisterApp in Init; TerminalInfo skips the app section while it is null.
    /// </summary>
    private AdyenPosApp _app;
    private Configuration _configuration;
    /// <summary>
    /// Set by Connect; payment, refund and reprint dereference it, so they need Connect to have
    /// succeeded first.
    /// </summary>
    private AdyenPosDevice _device;
    private bool _logging;
    private bool _testMode;
    /// <summary>
    /// The payment or refund in progress, held from CreateTransaction until the operation's finally
    /// block clears it.
    /// </summary>
    private AdyenPosTransaction _transaction;

    public string Id { get; set; }
    public bool IsBusy { get; private set; }
    public RecoveryDelegate OnRecovery { private get; set; }
    public DisplayMessageDelegate OnDisplayMessage { private get; set; }
    public PrintReceiptDelegate OnPrintReceipt { private get; set; }
    public LogLineDelegate OnLogLine { private get; set; }
    public bool Connected { get; private set; }
    public Action OnStateChanged { get; set; }
    public JournalPrinterDelegate OnJournalPrinter { get; set; }
    public EJournalDelegate OnEJournal { get; set; }

    /// <summary>
    /// Builds the lines synchronously and ignores the token. Before Init and Connect the list is
    /// empty, after Init only the app section appears, and after Connect the device section comes
    /// first.
    /// </summary>
    public Task<List<string>> TerminalInfo(CancellationToken abortToken)
    {
      var terminalInfo = _device?.TerminalInfo;

      var result = new List<string>();
      if (terminalInfo != null)
      {
        result.Add("Terminal Info: ");
        result.Add("Snr: " + terminalInfo.Snr);
        result.Add("Api: " + terminalInfo.Api);
        result.Add("Brand: " + terminalInfo.Brand);
        result.Add("Hw: " + terminalInfo.Hw);
        result.Add("Id: " + terminalInfo.Id);
        result.Add("OS: " + terminalInfo.OS);
        result.Add("Type: " + terminalInfo.Type);
      }
      if (_app != null)
      {
        result.Add("Currency:");
        foreach (var currency in _app.GetCurrencies())
          result.Add("  " + currency);

        result.Add("PaymentMethods:");
        foreach (var paymentMethod in _app.GetPaymentMethods())
          result.Add($"{paymentMethod.Key}: {paymentMethod.Value}");

        result.Add("Merchants:");
        foreach (var merchant in _app.GetMerchants())
          result.Add("  " + merchant);

        var offlineUsage = _app.GetRegisteredForOfflineUsage();
        result.Add($"RegisteredForOfflineUsage: {offlineUsage}");
      }
      return Task.FromResult(result);
    }


    /// <summary>
    /// The cast throws InvalidCastException for any other IConfiguration type. Exceptions,
    /// including the missing-settings one, reach the caller, while finally still clears IsBusy.
    /// </summary>
    public async Task<bool> Init(string id, ISocketCreator socketCreator, IConfiguration configuration,
      bool testEnvironment, ITerminalHost host)
    {
      try
      {
        WriteToLog("Init " + id);
        IsBusy = true;
        Id = id;
        _configuration = (Configuration) configuration;

        // Merchant, username and address are required here; the password is not checked before
        // RegisterApp.
        if (string.IsNullOrWhiteSpace(_configuration.Merchant) || string.IsNullOrWhiteSpace(_configuration.AdyenUsername) || string.IsNullOrWhiteSpace(_configuration.Address))
        {
          throw new Exception(ConfigRes.MSG_NO_SETTINGS);
        }

        _logging = _configuration.Logging;
        _testMode = testEnvironment;
        _adyen = new AdyenPosLibrary(); 
        // Subscribed before InitLibrary, so state changes raised during initialisation are logged
        // as well.
        _adyen.OnDeviceStateChanged += AdyenOnOnDeviceStateChanged;
        // The test-environment flag is passed for both boolean parameters, and library logging is
        // all or nothing depending on the configuration.
        _adyen.InitLibrary("EFTServer", _testMode, _testMode,
          _logging ? LoggingFlag.Everything : LoggingFlag.None);

        // Subscribed after InitLibrary, so log messages raised during InitLibrary itself are not
        // forwarded.
        _adyen.OnLogMessage += WriteToLog;
        _app = await _adyen.RegisterApp(_configuration.Merchant, _configuration.AdyenUsername,
          _configuration.AdyenPassword, "EFTServer").ConfigureAwait(false);

        return true;
      }
      finally 
      {
        IsBusy = false;
      }
    }

    public async Task<bool> Connect(CancellationToken token)
    {
      try
      {
        WriteToLog("Connect");
        IsBusy = true;
        // A non-blank Store selects registration with a store; otherwise the device is registered
        // by address alone.
        if (!string.IsNullOrWhiteSpace(_configuration.Store))
          _device = await _adyen.RegisterDeviceWithStore(_configuration.Address, "MyDevice", _configuration.Store)
            .ConfigureAwait(false);
        else
          _device = await _adyen.RegisterDevice(_configuration.Address, "MyDevice").ConfigureAwait(false);

        // Lets receipts the device prints outside a payment or refund reach the host through
        // DeviceOnPrintReceipt.
        _device.OnPrintReceipt += DeviceOnPrintReceipt;
        Connected = true;
        OnStateChanged?.Invoke();
        return Connected;
      }
      catch (AggregateException ex)
      {
        // Flattening unwraps nested aggregates, so the first inner exception rethrown below is the
        // underlying error, not another wrapper. Other exception types propagate unchanged.
        ex = ex.Flatten();
        WriteToLog("Connect Exception: " + ex?.Message, ex);
        throw ex.InnerExceptions[0];
      }
      finally 
      {
        IsBusy = false;
      }
    }

    public async Task<bool> Disconnect()
    {
      try
      {
        WriteToLog("Disconnect");
        IsBusy = true;
        // The null check lets Disconnect run even when Init never created the library.
        _adyen?.ExitLibrary();
        // Connected is cleared and listeners are notified before the delay, so state observers see
        // the change at once.
        Connected = false;
        OnStateChanged?.Invoke();
        //Wait for five seconds, because disconnect and connect sometimes stop eachother do the trick for adding a little delay.
        await Task.Delay(5000).ConfigureAwait(false);
      }
      finally 
      {
        IsBusy = false;
      }

      return true;
    }

    public void WebCallback(string json)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Rebuilds the receipts and outcome of a transaction from the store report instead of
    /// replaying stored receipts.
    /// </summary>
    public async Task<TransactionResult> SendReprint(IBucket bucket, CancellationToken token)
    {
      try
      {
        WriteToLog("Reprint started");
        IsBusy = true;

        using (token.Register(Abort))
        {
          OnDisplayMessage?.Invoke(this, ConfigRes.MSG_START_REPRINTING);

          var receipts = new List<EFTReceipt>();

          var storeReport = await _device.GetTxStoreReport().ConfigureAwait(false);
          var merchantReference = storeReport.GetMerchantReference();

          if (storeReport.GetReportCount() > 0)
          {
            // Report and receipt indices are 1-based. The detail request uses the tender reference
            // of report 1, and the merchant reference from the summary is attached to every parsed
            // receipt.
            var storeReference = storeReport.GetReport(1).GetTenderReference();
            var storeReportDetail = await _device.GetTxStoreReport(storeReference).ConfigureAwait(false);
            for (int receiptCount = storeReportDetail.GetReceiptCount(), current = 1; current <= receiptCount; current++)
            {
              var adyenPosReceipts = storeReportDetail.GetReceipt(current);
              receipts.AddRange(Tools.ParseReceipts(adyenPosReceipts, merchantReference));
            }

            PrintReceipts(receipts);
          }

          TenderState state;
          // If the state string does not parse, state keeps its default enum value, and the
          // mapping below turns anything other than PROVIDER_DONE or DELETED into Failed.
          Enum.TryParse(storeReport.GetState(), out state);

          var result = TransactionResultEnum.Failed;
          if (state == TenderState.PROVIDER_DONE)
            result = TransactionResultEnum.Success;
          if (state == TenderState.DELETED)
            result = TransactionResultEnum.Aborted;

          // The currency is passed as an object by reference, as GetAmount requires.
          object currency = _configuration.Currency.ToString();
          int amountInCents = storeReport.GetAmount(ref currency);

          return new TransactionResult(result, "", merchantReference, amountInCents, receipts);
        }
      }
      catch (Exception ex)
      {
        // Errors become a Failed result carrying the bucket's receipt number and no amount.
        WriteToLog("Reprint Exception: " + ex?.Message, ex);
        return new TransactionResult(TransactionResultEnum.Failed, ex.Message, bucket.ReceiptNumber);
      }
      finally 
      {
        IsBusy = false;
      }
    }

    public Task<ReconciliationReport> ReconciliationReport(IBucket bucket, CancellationToken abortToken)
    {
      throw new NotImplementedException();
    }

    public Task<TransactionResult> SendReconciliation(IBucket bucket, CancellationToken token)
    {
      throw new NotImplementedException();
    }

    public async Task<TransactionResult> SendPayment(int amountInCents, IBucket bucket, CancellationToken token)
    {
      try
      {
        WriteToLog("Payment started: " + amountInCents);
        IsBusy = true;
        // The registration is disposed when the block exits, so a cancellation after the result is
        // returned no longer calls Abort.
        using (token.Register(Abort))
        {
          OnDisplayMessage?.Invoke(this, ConfigRes.MSG_BUSY_WITH_PAYMENT);

          var transactionParams = new TransactionParams(_configuration.Merchant, amountInCents, _configuration.Currency.ToString(), TransactionOptions.NONE, TransactionTypeEnum.PAYMENT, bucket.ReceiptNumber, "OrderReference", null, null, null, "");

          try
          {
            // A failure to create the transaction is reported as Aborted with the innermost
            // message, and ProcessTransaction is never reached.
            _transaction = await _device.CreateTransaction(transactionParams).ConfigureAwait(false);
          }
          catch (AggregateException exception)
          {
            var ex = exception.Flatten().InnerException;
            WriteToLog("SendPayment AggregateException: " + ex?.Message, exception);
            var status = ex?.Message;
            return new TransactionResult(TransactionResultEnum.Aborted, status, bucket.ReceiptNumber, amountInCents);
          }
          catch (Exception ex)
          {
            WriteToLog("SendPayment Exception: " + ex?.Message, ex);
            return new TransactionResult(TransactionResultEnum.Aborted, ex.Message, bucket.ReceiptNumber, amountInCents);
          }

          // The cancel button appears only once a transaction exists, because Abort does nothing
          // while _transaction is null.
          var abortButton = new EFTButton(EFTButtonPosition.Middle, ConfigRes.DlgCancel, _ => { Abort(); });
          OnDisplayMessage?.Invoke(this, ConfigRes.MSG_BUSY_WITH_PAYMENT, null, abortButton);

          return await ProcessTransaction(_transaction, amountInCents, bucket.ReceiptNumber).ConfigureAwait(false);
        }
      }
      finally
      {
        // Clearing the field makes Abort a no-op again and lets DeviceOnPrintReceipt resume
        // printing.
        _transaction = null;
        IsBusy = false;
      }
    }

    public async Task<TransactionResult> SendRefund(int amountInCents, IBucket bucket, CancellationToken token)
    {
      try
      {
        WriteToLog("Refund started: " + amountInCents);
        IsBusy = true;
        using (token.Register(Abort))
        {
          OnDisplayMessage?.Invoke(this, ConfigRes.MSG_BUSY_WITH_REFUND);

          var transactionParams = new TransactionParams(_configuration.Merchant, amountInCents,
            _configuration.Currency.ToString(), TransactionOptions.NONE, TransactionTypeEnum.REFUND, bucket.ReceiptNumber, "OrderReference");

          try
          {
            // Unlike SendPayment, this blocks on .Result, so creation faults arrive wrapped in
            // AggregateException and map to Aborted. Only other exceptions map to Failed.
            _transaction = _device.CreateTransaction(transactionParams).Result;
          }
          catch (AggregateException exception)
          {
            var ex = exception.Flatten().InnerException;
            WriteToLog("Refund AggregateException: " + ex?.Message, ex);
            return new TransactionResult(TransactionResultEnum.Aborted, ex?.Message, bucket.ReceiptNumber, amountInCents);
          }
          catch (Exception ex)
          {
            WriteToLog("Refund Exception: " + ex?.Message, ex);
            return new TransactionResult(TransactionResultEnum.Failed, ex.Message, bucket.ReceiptNumber, amountInCents);
          }

          var abortButton = new EFTButton(EFTButtonPosition.Middle, ConfigRes.DlgCancel, _ => { Abort(); });
          OnDisplayMessage?.Invoke(this, ConfigRes.MSG_BUSY_WITH_REFUND, null, abortButton);

          return await ProcessTransaction(_transaction, amountInCents, bucket.ReceiptNumber).ConfigureAwait(false);
        }
      }
      finally
      {
        IsBusy = false;
        _transaction = null;
      }
    }

    /// <summary>
    /// Blocks until Disconnect finishes, including its five-second delay.
    /// </summary>
    public void Dispose()
    {
      Disconnect().Wait();
    }

    /// <summary>
    /// Receipts are parsed without a receipt number. They are printed only when no payment or
    /// refund is running, because during one the transaction's own OnPrintReceipt handler prints
    /// them.
    /// </summary>
    private void DeviceOnPrintReceipt(AdyenPosReceipts adyenPosReceipts)
    {
      var eftReceipts = Tools.ParseReceipts(adyenPosReceipts);
      if (_transaction == null)
        PrintReceipts(eftReceipts);
    }

    private void AdyenOnOnDeviceStateChanged(AdyenPosDevice adyenPosDevice, string s)
    {
      WriteToLog("Device state changed: " + s);
    }

    private void WriteToLog(string message, Exception ex = null)
    {
      OnLogLine?.Invoke(message, ex);
    }

    private void Abort()
    {
      _transaction?.CancelTransaction();
    }

    /// <summary>
    /// Looks up the resource key "STATE_" plus the enum name, for example "STATE_PROVIDER_DONE".
    /// ResourceManager returns null when no such key exists.
    /// </summary>
    private static string Translate(TenderState key)
    {
      return AdyenRes.ResourceManager.GetString("STATE_" + key);
    }

    /// <summary>
    /// Forwards only receipts marked Required, one callback per receipt; others are dropped here
    /// but stay in the lists returned to callers.
    /// </summary>
    private void PrintReceipts(IEnumerable<EFTReceipt> receipts)
    {
      foreach (var receipt in receipts.Where(r => r.Required))
        OnPrintReceipt?.Invoke(this, receipt);
    }

    /// <summary>
    /// Attaches the handlers first and then awaits completedEvent, which only OnCompleted sets. The
    /// closures share result, message, additionalData and printedReceipts, so the values written in
    /// OnCompleted before Set are the ones read after the await.
    /// </summary>
    private async Task<TransactionResult> ProcessTransaction(AdyenPosTransaction transaction, int amountInCents, string receiptNumber)
    {
      if (transaction == null)
        return new TransactionResult(TransactionResultEnum.Aborted, "Aborted", receiptNumber, amountInCents);

      var additionalData = new Dictionary<string, string>();
      var result = TransactionResultEnum.Failed;
      var message = ConfigRes.TransactionFailed;
      var completedEvent = new AsyncAutoResetEvent(false);
      var printedReceipts = new List<EFTReceipt>();

      transaction.OnPrintReceipt += receipts =>
        {
          // These receipts carry the bucket's receipt number and are kept for the returned result
          // as well as printed.
          var eftReceipts = Tools.ParseReceipts(receipts, receiptNumber).ToList();
          printedReceipts.AddRange(eftReceipts);
          PrintReceipts(eftReceipts);
          // The print confirmation is sent on a new thread, so the library's callback returns
          // before the confirmation call runs.
          new Thread(() => { transaction.ConfirmPrintReceipt(true); }).Start();
        };

      transaction.OnProgress += progress =>
        {
          var abortButton = new EFTButton(EFTButtonPosition.Middle, ConfigRes.DlgCancel, _ => { Abort(); });
          OnDisplayMessage?.Invoke(this, Translate(progress.TenderState), null, abortButton);

          // Each progress payload is merged into additionalData, whose AID and cardType entries
          // are read after completion.
          Tools.AddRange(additionalData,
            progress.Payload);
        };

      transaction.OnCheckSignature += progress =>
        {
          Image image = null;
          // The signature, when present, arrives base64-encoded under "signature.data";
          // FromBase64String throws FormatException inside this handler if the text is not valid
          // base64.
          if (progress.Payload.ContainsKey("signature.data"))
          {
            var bytes = Convert.FromBase64String(progress.Payload["signature.data"]);

            image = Tools.ImageFromByteArray(bytes);
          }

          // Each of the three choices sends its ConfirmSignature value on a separate thread and
          // then replaces the prompt with a blank message that keeps only the cancel button.
          var abortButton = new EFTButton(EFTButtonPosition.Middle, ConfigRes.DlgCancel, __ => { Abort(); });
          OnDisplayMessage?.Invoke(this, Translate(progress.TenderState), image,
            new EFTButton(EFTButtonPosition.Middle, AdyenRes.Decline, _ =>
            {
              new Thread(() =>
              {
                transaction.ConfirmSignature(AdyenPosTransaction.ConfirmSignatureEnum.REJECT);
              }).Start();
              OnDisplayMessage?.Invoke(this, "", null, abortButton);
            }, 180, false, false),
            new EFTButton(EFTButtonPosition.Left, AdyenRes.Retry, _ =>
            {
              new Thread(() =>
              {
                transaction.ConfirmSignature(AdyenPosTransaction.ConfirmSignatureEnum.REPEAT);
              }).Start();
              OnDisplayMessage?.Invoke(this, "", null, abortButton);
            }, 0, false, true),
            new EFTButton(EFTButtonPosition.Right, AdyenRes.Approve, _ =>
            {
              new Thread(() =>
              {
                transaction.ConfirmSignature(AdyenPosTransaction.ConfirmSignatureEnum.ACCEPT);
              }).Start();
              OnDisplayMessage?.Invoke(this, "", null, abortButton);
            }, 0, true, false));

          Tools.AddRange(additionalData,
            progress.Payload);
        };

      transaction.OnCompleted += progress =>
        {
          // The outcome uses the same mapping as SendReprint: PROVIDER_DONE is Success, DELETED is
          // Aborted, and every other state is Failed.
          message = Translate(progress.TenderState);

          result = TransactionResultEnum.Failed;
          if (progress.TenderState == TenderState.PROVIDER_DONE)
            result = TransactionResultEnum.Success;
          if (progress.TenderState == TenderState.DELETED)
            result = TransactionResultEnum.Aborted;

          Tools.AddRange(additionalData,
            progress.Payload);

          // Setting the event only after the payload merge ensures the code after the await sees
          // the final additionalData.
          completedEvent.Set();
        };

      // There is no timeout, so this returns only after OnCompleted fires, whether the tender ends
      // done, deleted or in another state.
      await completedEvent.WaitOne().ConfigureAwait(false);

      // This cast value is returned as the card type for every non-Success result.
      var cardType = (CardType) 999999;

      if (result == TransactionResultEnum.Success)
      {
        // A missing AID or cardType entry is passed to CardTypeHelper.GetCardInfo as an empty
        // string.
        var AID = additionalData.ContainsKey("AID") ? additionalData["AID"] : "";
        var cardTypeString = additionalData.ContainsKey("cardType") ? additionalData["cardType"] : "";
        cardType = CardTypeHelper.GetCardInfo(AID, cardTypeString);
      }

      return new TransactionResult(result, message, receiptNumber, amountInCents, printedReceipts, cardType);
    }
  }
}
