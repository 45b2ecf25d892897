/*
 * Drives an ECR session with a payment terminal over HTTPS. Each step POSTs a JSON message or
 * issues a GET to one URL, and OnMessageReceived dispatches the reply to a handler that usually
 * sends the next request itself, so a whole session runs as one nested call chain on the caller's
 * thread. Every public operation starts with Connect, which posts a connect request and runs the
 * operation's callback once the terminal reports Ready. The chain ends when a reply reaches a
 * handler or default case that returns without sending anything. Connect resets the per-session
 * fields, while _cancelationToken is shared with Abort so another thread can cancel the request in
 * flight.
 */
using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Net;
 using System.Runtime.CompilerServices;
 using System.Security.Cryptography.X509Certificates;
 using System.Threading;
 using System.Threading.Tasks;
 using ZenroNo;
 using ZenroNo.Wrapper;
 using EFTServer.Terminal;
 using Newtonsoft.Json;
 using RestSharp;
 using IPAddress = ZenroNo.Wrapper.IPAddress;
 using IPEndPoint = ZenroNo.Wrapper.IPEndPoint;

 namespace EFTServer.Comm.CyviVia
 {
     public class BrivaLor
     {
         private const Int32 DefaultTimeout = 20000;
         private X509Certificate _cert;
         /// <summary>
         /// Non-null only while PostMessage or DoGet has a request in flight. Each attempt creates
         /// a fresh source and its finally clears it, PostMessage waits for it to clear, and Abort
         /// cancels it.
         /// </summary>
         private CancellationTokenSource _cancelationToken;
         /// <summary>
         /// Operation to run once the terminal answers a connect request with Ready; Connect sets
         /// it, so each public call replaces it.
         /// </summary>
         private System.Func<CyviViaTransactionResult, CyviViaTransactionResult> _commandAfterDeviceReady;
         private RestClient _client;
         private string _currency;
         private string _ecrId;
         /// <summary>
         /// Tells a Reject reply whether to resend the last POST or repeat the GET.
         /// </summary>
         private bool _isLastHttpRequestPost;
         /// <summary>
         /// Receipt kind passed to stored receipts and to OnPrint. Connect clears it; it becomes
         /// true on a PrintReceipt connect result, or when a print completes with another print
         /// command still to come.
         /// </summary>
         private bool _isMerchantReceipt;
         private bool _isStopCommunication;
         /// <summary>
         /// Last message actually posted; PostMessage(null) resends it after a Reject.
         /// </summary>
         private IEcrMessage _lastMessage;
         private string _cyviViaUrl;
         /// <summary>
         /// Learned from a connect reply and used by Kick and TestConnection; it stays null until a
         /// reply carries both an address and a port.
         /// </summary>
         private IPEndPoint _terminalWakeUpEndPoint;
         /// <summary>
         /// Counts consecutive Timeout or Reject replies; the fourth in a row makes
         /// OnMessageReceived throw.
         /// </summary>
         private Int32 _timeoutCounter;
         private ISocketCreator _socketCreator;
         private readonly LogLineDelegate _onLogLine;
         /// <summary>
         /// Set true on a Ready connect result or a successful TestConnection, and false when a
         /// request exhausts its retries.
         /// </summary>
         public bool Connected { get; set; }

         public BrivaLor(ISocketCreator socketCreator, string cyviViaUrl, string ecrId, string currency,
             X509Certificate cert,
             LogLineDelegate onLogLine)
         {
             _socketCreator = socketCreator;
             // The ECR id is appended directly to the base URL, so the base must already end with
             // whatever separator the path needs.
             _cyviViaUrl = $"{cyviViaUrl}{ecrId}";
             _cert = cert;
             _ecrId = ecrId;
             _currency = currency;
             _timeoutCounter = 0;
             Connected = false;
             _onLogLine = onLogLine;
             _client = new RestClient
             {
                 BaseUrl = new Uri(_cyviViaUrl), ClientCertificates = new X509CertificateCollection {_cert}
             };
             // Turns off the Expect: 100-continue handshake and keeps the connection alive, so a
             // session's many sequential requests can reuse one connection.
             _client.ConfigureWebRequest(r =>
             {
                 r.ServicePoint.Expect100Continue = false;
                 r.KeepAlive = true;
             });
             _client.AddDefaultHeader("Connection", "Keep-Alive");
         }

         public event Action<TransactionStatus> OnStatusUpdate;
         public event OnPrintDelegate OnPrint;

         private void WriteToLog(string message, Exception ex = null,
             [CallerFilePath] string callerFilePath = "",
             [CallerMemberName] string methodName = "",
             [CallerLineNumber] int lineNumber = 0)
         {
             _onLogLine?.Invoke(message, ex, callerFilePath, methodName, lineNumber);
         }

         /// <summary>
         /// Ends the chain: the aborted status and the terminal's reason are returned without
         /// sending a disconnect.
         /// </summary>
         private CyviViaTransactionResult OnAbort(AbortMessage message, CyviViaTransactionResult transaction)
         {
             transaction.Result = TransactionStatus.Aborted;
             transaction.Reason = message.Reason;
             return transaction;
         }

         /// <summary>
         /// Sends one message, processes the reply recursively, and returns the transaction as it
         /// stands when the chain ends. A null message resends the last posted one, or does nothing
         /// if none was sent. Exceptions are logged and mark the transaction Aborted. A failure
         /// propagates only with throwEx, and only ConnectRequest passes it, so errors in deeper
         /// nested requests are absorbed by their own frame.
         /// </summary>
         private CyviViaTransactionResult PostMessage(IEcrMessage message, CyviViaTransactionResult transaction,
             bool throwEx = false)
         {
             // A previous request is still in flight, possibly on another thread, so it is
             // cancelled and the field is polled until its finally clears it. The disconnect sent
             // from this method's own cancellation handlers runs after that finally, so it never
             // waits on itself.
             if (_cancelationToken != null)
             {
                 WriteToLog("CancellationToken set, canceling and waiting");
                 _cancelationToken.Cancel();
                 while (_cancelationToken != null)
                 {
                     Thread.Sleep(200);
                 }
             }
             _isLastHttpRequestPost = true;
             if (message == null)
             {
                 message = _lastMessage;
                 if (message != null)
                 {
                     WriteToLog("Repeat last message!");
                 }
             }
             else
             {
                 _lastMessage = message;
             }
             if (message == null)
                 return transaction;
             var text = JsonConvert.SerializeObject(new EcrMessageContainer(message), Formatting.None,
                 new JsonSerializerSettings
                 {
                     DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate
                 });
             try
             {
                 WebException exception = null;
                 IRestResponse responseContainer = null;
                 // Makes up to five attempts, 3 s apart. A null reply, a transport error or a
                 // timeout becomes a WebException and triggers the next attempt; any other
                 // exception leaves the loop at once.
                 for (int i = 0; i < 5; i++)
                 {
                     try
                     {
                         _cancelationToken = new CancellationTokenSource();
                         var request = new RestRequest(Method.POST)
                         {
                             RequestFormat = DataFormat.Json,
                             Timeout = 30 * 1000 //just to be safe
                         };
                         request.AddParameter("application/json", text, ParameterType.RequestBody);
                         WriteToLog(" --P> " + text);
                         // Blocks on the async call, so failures from the task arrive wrapped in
                         // AggregateException, which the handlers below unwrap.
                         responseContainer = _client.ExecuteAsync(request, _cancelationToken.Token).Result;
                         WriteToLog(" <P-- " + responseContainer?.Content);
                         if (responseContainer == null)
                         {
                             throw new WebException("Response is null");
                         }
                         else if (responseContainer.ErrorException != null)
                         {
                             throw new WebException("Response Exception: " + responseContainer?.ErrorException?.Message +
                                                    " : " + responseContainer?.ErrorException?.InnerException?.Message);
                         }
                         else if (responseContainer.ResponseStatus == ResponseStatus.TimedOut)
                         {
                             throw new WebException("ECR Timeout");
                         }
                         exception = null;
                         break;
                     }
                     catch (WebException ex)
                     {
                         exception = ex;
                         WriteToLog(ex.Message);
                         Thread.Sleep(3000);
                     }
                     finally
                     {
                         _cancelationToken = null;
                     }
                 }
                 // All five attempts failed: the connection is marked lost, and the general
                 // handler below records Aborted.
                 if (exception != null)
                 {
                     Connected = false;
                     throw exception;
                 }
                 else
                 {
                     if (responseContainer == null)
                         throw new WebException("response is null");
                     // The reply is parsed and dispatched inside the try. Exceptions thrown
                     // anywhere down the chain (an unknown NextAction, four timeouts) land in
                     // these catch blocks unless a nested request's frame caught them first.
                     var container = JsonConvert.DeserializeObject<EcrWsMessageContainer>(responseContainer.Content);
                     var messageWs = container.GetMessage();
                     return OnMessageReceived(messageWs, transaction);
                 }
             }
             catch (TaskCanceledException ex)
             {
                 WriteToLog("Exception: " + ex.Message, ex);
                 transaction.Result = TransactionStatus.Aborted;
                 return Disconnect(transaction);
             }
             catch (AggregateException ex)
             {
                 // A cancelled request counts as an abort, and the session is closed with a
                 // disconnect. Other aggregated errors leave Result unchanged and fall through to
                 // return the transaction.
                 ex = ex.Flatten();
                 WriteToLog("Exception: " + ex?.InnerException?.Message, ex);
                 if (ex.InnerException is TaskCanceledException)
                 {
                     transaction.Result = TransactionStatus.Aborted;
                     return Disconnect(transaction);
                 }
             }
             catch (Exception ex)
             {
                 WriteToLog("Exception: " + ex.Message, ex);
                 transaction.Result = TransactionStatus.Aborted;
                 if (throwEx)
                     throw;
             }
             return transaction;
         }

         /// <summary>
         /// GET counterpart of PostMessage: it fetches the next message without sending a body,
         /// makes three attempts 1 s apart, and never rethrows.
         /// </summary>
         private CyviViaTransactionResult DoGet(CyviViaTransactionResult transaction)
         {
             if (_isStopCommunication)
                 return transaction;
             _isLastHttpRequestPost = false;
             try
             {
                 WebException exception = null;
                 IRestResponse responseContainer = null;
                 for (int i = 0; i < 3; i++)
                 {
                     try
                     {
                         _cancelationToken = new CancellationTokenSource();
                         var request = new RestRequest(Method.GET)
                         {
                             Timeout = 30 * 1000 //just to be safe
                         };
                         WriteToLog("--G> Get()");
                         responseContainer = _client.ExecuteAsync(request, _cancelationToken.Token).Result;
                         WriteToLog(" <G-- " + responseContainer?.Content);
                         if (responseContainer == null)
                         {
                             throw new WebException("Response is null");
                         }
                         else if (responseContainer.ErrorException != null)
                         {
                             throw new WebException("Response Exception: " + responseContainer?.ErrorException?.Message +
                                                    " : " + responseContainer?.ErrorException?.InnerException?.Message);
                         }
                         else if (responseContainer.ResponseStatus == ResponseStatus.TimedOut)
                         {
                             throw new WebException("ECR Timeout");
                         }
                         exception = null;
                         break;
                     }
                     catch (WebException ex)
                     {
                         exception = ex;
                         WriteToLog(ex.Message);
                         Thread.Sleep(1000);
                     }
                     finally
                     {
                         _cancelationToken = null;
                     }
                 }
                 if (exception != null)
                 {
                     Connected = false;
                     throw exception;
                 }
                 else
                 {
                     if (responseContainer == null)
                         throw new WebException("response is null");
                     var container = JsonConvert.DeserializeObject<EcrWsMessageContainer>(responseContainer.Content);
                     var messageWs = container.GetMessage();
                     return OnMessageReceived(messageWs, transaction);
                 }
             }
             catch (TaskCanceledException ex)
             {
                 WriteToLog("Exception: " + ex.Message, ex);
                 transaction.Result = TransactionStatus.Aborted;
                 return Disconnect(transaction);
             }
             catch (AggregateException ex)
             {
                 ex = ex.Flatten();
                 WriteToLog("Exception: " + ex?.InnerException?.Message, ex);
                 if (ex.InnerException is TaskCanceledException)
                 {
                     transaction.Result = TransactionStatus.Aborted;
                     return Disconnect(transaction);
                 }
             }
             catch (Exception ex)
             {
                 WriteToLog("Exception: " + ex.Message, ex);
                 transaction.Result = TransactionStatus.Aborted;
             }
             return transaction;
         }

         /// <summary>
         /// Handles the financial statistics report. It always ends the session with a disconnect
         /// and always passes the lines to OnPrint as a merchant receipt.
         /// </summary>
         private CyviViaTransactionResult OnPrintFinancialStatisticsCommand(PrintFinancialStatisticsCommandMessage message, CyviViaTransactionResult transaction)
         {
             // Keeps a result recorded earlier in the session; otherwise the report counts as a
             // success.
             if (transaction.Result == TransactionStatus.Undefined)
             {
                 transaction.Result = TransactionStatus.Success;
             }
             var lines = message.FormattedReceipt?.Lines?.SelectMany(receivedLine => receivedLine.Split('\n')).ToList();
             var isEcrEmulator = false;
             var receiptLines = new List<string>();
             if (lines == null)
             {
                 lines = new List<string>();
             }
             // From the first line longer than 40 characters onward (earlier lines are untouched),
             // each line loses its first run of eight spaces or, if it has none, gets its long
             // dash and equals rules replaced by shorter ones; every line is then trimmed. For
             // example, a 45-character line with one eight-space gap becomes 37 characters.
             foreach (var line in lines)
             {
                 var newLine = line;
                 if (newLine.Length > 40)
                 {
                     isEcrEmulator = true;
                 }
                 if (isEcrEmulator)
                 {
                     var sdx = newLine.IndexOf("        ", StringComparison.Ordinal);
                     if (sdx > -1)
                     {
                         newLine = newLine.Remove(sdx, 8);
                     }
                     else
                     {
                         newLine = newLine.Replace("------------------------------------------------", "----------------------------------------");
                         newLine = newLine.Replace("================================================", "========================================");
                     }
                 }
                 receiptLines.Add(newLine.Trim());
             }

             if (receiptLines.Count > 0)
             {
                 transaction.Receipts.Add(new CyviViaReceipt(receiptLines, _isMerchantReceipt));
             }

             transaction.IsRecovery = false;
             OnPrint?.Invoke(true, receiptLines, transaction);
             return Disconnect(transaction);
         }

         /// <summary>
         /// Records card and amount details from the print command, stores a receipt, and
         /// acknowledges with a PrintResultMessage whose reply continues the chain.
         /// </summary>
         private CyviViaTransactionResult OnPrintCommand(PrintCommandMessage message,
             CyviViaTransactionResult transaction)
         {
             var lines = message.FormattedReceipt?.Lines?.SelectMany(receivedLine => receivedLine.Split('\n')).ToList();
             var receiptLines = lines;
             // A missing amount is recorded as 0.
             transaction.AmountInCents = message.Amount1?.Units ?? 0;
             transaction.OrderRef = message.OrderRef;
             transaction.AidCard = message.AidCard;
             transaction.AppPreferredName = message.AppPreferredName;
             transaction.Status = message.TransactionStatus;
             // Stored lines are centred in 40 columns by the longest line: a 30-character maximum
             // gives (40 - 30) / 2 = 5 leading spaces, while 44 gives -2, clamped to 0. OnPrint
             // still receives the unpadded lines, which may be null.
             if (receiptLines?.Count > 0)
             {
                 var max = receiptLines.Max(l => l.Length);
                 int spacesCount = Math.Max(0, (40 - max) / 2);
                 string spaces = new string(' ', spacesCount);

                 transaction.Receipts.Add(new CyviViaReceipt(receiptLines.Select(l => spaces + l).ToList(), _isMerchantReceipt));
             }
             if (transaction.Result == TransactionStatus.Undefined)
             {
                 transaction.Result = message.TransactionSucceeded ? TransactionStatus.Success : TransactionStatus.Failed;
             }
             // Without an OnPrint subscriber, printing counts as successful.
             var isPrintingResult = OnPrint?.Invoke(_isMerchantReceipt, receiptLines, transaction) ?? true;
             return PostMessage(new PrintResultMessage
             {
                 ResultCode = isPrintingResult ? PrintResultCode.Success : PrintResultCode.Failed
             }, transaction);
         }

         /// <summary>
         /// Central dispatcher: each reply type maps to a handler that may send the next request,
         /// so the recursion depth grows with the number of exchanges in a session. A null message
         /// or an unlisted type returns the transaction and ends the chain.
         /// </summary>
         private CyviViaTransactionResult OnMessageReceived(IEcrWsMessage message,
             CyviViaTransactionResult transaction)
         {
             if (message != null)
             {
                 // Any reply other than Timeout or Reject resets the count. With Timeout, Reject,
                 // Timeout, Timeout the counter reaches 4, and the enclosing PostMessage or DoGet
                 // catches the exception below and marks the transaction Aborted.
                 if (message is TimeoutMessage || message is RejectMessage)
                 {
                     _timeoutCounter++;
                 }
                 else
                 {
                     _timeoutCounter = 0;
                 }
                 if (_timeoutCounter >= 4)
                 {
                     throw new Exception("Four times in a row 'timeoutMessage' or 'rejectMessage' received");
                 }
                 switch (message)
                 {
                     case RejectMessage _:
                         // A rejected POST is resent unchanged through _lastMessage; a rejected
                         // GET is repeated.
                         if(_isLastHttpRequestPost)
                             return PostMessage(null, transaction);
                         return DoGet(transaction);
                     case TimeoutMessage _:
                         return DoGet(transaction);
                     case ConnectCompleteMessage m:
                         return OnConnectComplete(m, transaction);
                    case TransactionUpdateMessage m:
                         return OnTransactionUpdate(m, transaction);
                     case TransactionCompleteMessage m:
                         return OnTransactionComplete(m, transaction);
                     case PrintCommandMessage m:
                         return OnPrintCommand(m, transaction);
                     case PrintFinancialStatisticsCommandMessage m:
                         return OnPrintFinancialStatisticsCommand(m, transaction);
                     case PrintCompleteMessage m:
                         return OnPrintComplete(m, transaction);
                     case AbortMessage m:
                         return OnAbort(m, transaction);
                     default:
                         return transaction;
                 }
             }
             return transaction;
         }

         /// <summary>
         /// The only request sent with throwEx, so an error reaching the connect exchange's general
         /// handler is rethrown to the public caller; a cancellation still becomes an abort and a
         /// disconnect.
         /// </summary>
         private CyviViaTransactionResult ConnectRequest(CyviViaTransactionResult transaction)
         {
             return PostMessage(new ConnectRequestMessage
             {
                 EcrId = _ecrId
             }, transaction, true);
         }

         /// <summary>
         /// The reply to the disconnect is dispatched like any other, so the chain ends once that
         /// reply needs no further request.
         /// </summary>
         private CyviViaTransactionResult Disconnect(CyviViaTransactionResult transaction)
         {
             return PostMessage(new DisconnectMessage
             {
                 EcrId = _ecrId
             }, transaction);
         }

         /// <summary>
         /// Entry point for every public operation: resets per-session state and posts the connect
         /// request; onDeviceReady runs only when the reply says Ready. Without a transaction, a
         /// fresh Undefined one is created.
         /// </summary>
         private CyviViaTransactionResult Connect(Func<CyviViaTransactionResult, CyviViaTransactionResult> onDeviceReady = null, CyviViaTransactionResult transaction = null)
         {
             _commandAfterDeviceReady = onDeviceReady;
             _timeoutCounter = 0;
             _isStopCommunication = false;
             _isLastHttpRequestPost = false;
             _isMerchantReceipt = false;
             return ConnectRequest(transaction ??
                                   new CyviViaTransactionResult(TransactionStatus.Undefined));
         }
         /// <summary>
         /// Opens a TCP connection to the terminal's wake-up endpoint and closes it at once; errors
         /// are only logged.
         /// </summary>
         private async Task Kick(IPEndPoint endPoint)
         {
             WriteToLog($"Starting Kick: {endPoint.Address.IpAddress}:{endPoint.Port}");
             try
             {
                 using (var client = new TcpClient(_socketCreator))
                 {
                     await client.ConnectAsync(endPoint.Address, endPoint.Port).ConfigureAwait(false);
                     client.Close();
                     WriteToLog($"Terminal Kicked");
                 }
             }
             catch (Exception ex)
             {
                 WriteToLog($"Terminal Kicked: Exception: "+ex.Message, ex);
             }
         }
         private CyviViaTransactionResult OnConnectComplete(ConnectCompleteMessage message,
             CyviViaTransactionResult transaction)
         {
             string ip = message.TerminalWakeUpIpAddress;
             string port = message.TerminalWakeupIpPort;
             var connectResult = message.ConnectResultCode;
             // A reply without an address or port keeps the endpoint learned before; Parse and
             // Convert throw on a malformed one, which ends the session before any result is handled.
             if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(port))
                 _terminalWakeUpEndPoint = new IPEndPoint(IPAddress.Parse(ip), Convert.ToInt32(port));
             if (_terminalWakeUpEndPoint != null)
             {
                // Kick runs without being awaited, so the connect result is handled while the TCP
                // connection is still being attempted.
                Kick(_terminalWakeUpEndPoint);
             }
             // Ready runs the pending operation. PrintReceipt means a receipt is outstanding, so
             // it is requested as a merchant recovery receipt and the callback is not run in this
             // call. Any other code returns the transaction unchanged.
             switch (connectResult)
             {
                 case ConnectResultCode.Ready:
                     Connected = true;
                     if (_commandAfterDeviceReady == null)
                         return transaction;
                     return _commandAfterDeviceReady(transaction);

                 case ConnectResultCode.PrintReceipt:
                     transaction.IsRecovery = true;
                     _isMerchantReceipt = true;
                     return PostMessage(new PrintRequestMessage {EcrId = _ecrId}, transaction);
             }
             return transaction;
         }

         /// <summary>
         /// Overwrites the result with the terminal's code, then either disconnects or keeps
         /// polling for a print command. An unknown NextAction throws, and the enclosing request's
         /// handler catches it.
         /// </summary>
         private CyviViaTransactionResult OnTransactionComplete(TransactionCompleteMessage message,
             CyviViaTransactionResult transaction)
         {
             transaction.Result = message.ResultCode;
             switch (message.NextAction)
             {
                 case "sendDisconnectMessage":
                     return Disconnect(transaction);
                 case "waitForPrintCommandMessage":
                     return DoGet(transaction);
                 default:
                     throw new CyviViaException("Unknown NextAction: " + message.NextAction, transaction);
             }
         }

         private CyviViaTransactionResult OnPrintComplete(PrintCompleteMessage message,
             CyviViaTransactionResult transaction)
         {
             switch (message.NextAction)
             {
                 case "sendDisconnectMessage":
                     return Disconnect(transaction);
                 case "waitForPrintCommandMessage":
                     // Receipts that follow in this session are flagged as merchant receipts.
                     _isMerchantReceipt = true;
                     return DoGet(transaction);
                 default:
                     throw new CyviViaException("Unknown NextAction: " + message.NextAction, transaction);
             }
         }

         /// <summary>
         /// Reports progress to OnStatusUpdate and keeps polling with a GET.
         /// </summary>
         private CyviViaTransactionResult OnTransactionUpdate(TransactionUpdateMessage message,
             CyviViaTransactionResult transaction)
         {
             TransactionStatus status = message.Status;
             OnStatusUpdate?.Invoke(status);
             return DoGet(transaction);
         }
         // метод для запуска распечатки копии последнего чека
         public CyviViaTransactionResult Reprint()
         {
             return Connect(transaction1 => PostMessage(new PrintRequestMessage { EcrId = _ecrId }, transaction1));
         }

         // метод для запуска транзакции с терминалом
         public CyviViaTransactionResult StartTransaction(TransactionType type, int units, string orderRef)
         {
             // Amount and order reference are set before the start message is posted, so they are
             // present even if no print command later overwrites them.
             return Connect(transaction1 =>
             {
                 var message = new TransactionStartMessage
                 {
                     Type = type,
                     Amount = new Amount
                     {
                         Units = units,
                         CurrencyCode = _currency
                     },
                     OrderRef = orderRef
                 };
                 transaction1.AmountInCents = units;
                 transaction1.OrderRef = orderRef;
                 return PostMessage(message, transaction1);
             });
         }

         public CyviViaTransactionResult PrintFinancialStatistics()
         {
             return Connect(transaction1 => PostMessage(new PrintFinancialStatisticsRequestMessage { EcrId = _ecrId }, transaction1));
         }

         public CyviViaTransactionResult RecoveryV2()
         {
             // Unlike Recovery, nothing from an earlier result is carried over; IsRecovery is
             // cleared before the print request.
             return Connect(transaction1 =>
             {
                 transaction1.IsRecovery = false;
                 return PostMessage(new PrintRequestMessage {EcrId = _ecrId}, transaction1);
             }, null);
         }

         public CyviViaTransactionResult Recovery(CyviViaTransactionResult originalResult)
         {    
             // Fields from originalResult are copied only if nothing during this connect has set a
             // result. Receipts then becomes the same list object as originalResult's, so later
             // additions appear in both.
             return Connect(transactionResult =>
             {
                 transactionResult.IsRecovery = false;
                 if (transactionResult.Result == TransactionStatus.Undefined)
                 {
                     transactionResult.Result = originalResult.Result;
                     transactionResult.AmountInCents = originalResult.AmountInCents;
                     transactionResult.AidCard = originalResult.AidCard;
                     transactionResult.AppPreferredName = originalResult.AppPreferredName;
                     transactionResult.OrderRef = originalResult.OrderRef;
                     transactionResult.Reason = originalResult.Reason;
                     transactionResult.Status = originalResult.Status;
                     transactionResult.Receipts = originalResult.Receipts;
                 }
                 return PostMessage(new DisconnectMessage {EcrId = _ecrId}, transactionResult);
             }, null);
         }

         /// <summary>
         /// Cancels the request in flight, if any. If the cancellation surfaces as a
         /// TaskCanceledException, PostMessage or DoGet marks the transaction Aborted and sends a
         /// disconnect.
         /// </summary>
         public void Abort()
         {
             _cancelationToken?.Cancel();
         }

         /// <summary>
         /// Checks reachability with a TCP connection to the wake-up endpoint. Returns false if no
         /// connect reply has supplied an endpoint yet or if the connection fails.
         /// </summary>
         public async Task<bool> TestConnection(CancellationToken token)
         {
             try
             {
                 if (_terminalWakeUpEndPoint != null)
                 {
             // Cancelling the token closes the client, so a pending ConnectAsync fails into the
             // catch below instead of waiting.
             using (var tcpClient = new TcpClient(_socketCreator))
             using (token.Register(() =>
             {
                 try
                 {
                     tcpClient?.Close();
                 }
                 catch (Exception)
                 {
                     //ignore
                 }
             }))
             {
                await tcpClient.ConnectAsync(_terminalWakeUpEndPoint.Address, _terminalWakeUpEndPoint.Port).ConfigureAwait(false);
                         tcpClient.Close();
                         Connected = true;
                         return true;
                     }
                 }
             }
             catch (Exception ex)
             {
                 WriteToLog("TestConnection: " + ex.Message);
             }
             return false;
         }

     }
    }
