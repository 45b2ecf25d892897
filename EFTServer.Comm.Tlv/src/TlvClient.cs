using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Comm.Tlv.Messages;
using EFTServer.Comm.Tlv.Messages.Groups;
using EFTServer.Terminal;

namespace EFTServer.Comm.Tlv
{
    public class TlvClient
    {
        private TlvClientComm _comm;
        private readonly LogLineDelegate _onLogLine;
        private readonly MessageHandler _messageHandler;
        private readonly CancellationTokenSource _objectDisposedTokenSource;
        public event Func<IntermediateResultRequest, (TransactionResult transactionResult, uint ticketRef)> OnIntermediateResultRequest;
        public event Action<InformationReport> OnInformationReport;

        // Sometimes the event handler for OnDisconnected is called AFTER we already created a new client. This will ruin our day
        // (updateComm becomes 0 for a new client, we get an ObjectDisposedException, etc.)
        // This lastcommseen property is used when we're a bit optimistic about the event of disconnection.
        // Users should not return a new client if the line is just dead somehow but not disconnected.
        private DateTime _lastCommSeen;

        public DateTime LastCommSeen
        {
            get
            {
                // With a live comm the value is always "now". Without one it is the time stored by
                // the last disconnect or replacement.
                if (_comm == null)
                {
                    return _lastCommSeen;
                }
                return DateTime.Now;
            }
        }

        public string TerminalId => _comm?.TerminalId;
        public string SerialNumber => _comm?.SerialNumber;
        public string LogicalId => _comm?.LogicalId;
        public ushort? KeepAliveinterval => _comm?.KeepAliveinterval;

        /// <summary>
        /// UpdateComm runs before the handlers are registered, so a message that arrives in between
        /// finds no handler for these two types.
        /// </summary>
        public TlvClient(TlvClientComm comm, LogLineDelegate onLogLine)
        {
            _onLogLine = onLogLine;
            _messageHandler = new MessageHandler(onLogLine);
            _objectDisposedTokenSource = new CancellationTokenSource();
            UpdateComm(comm);

            _messageHandler.On(MessageType.IntermediateResultRequest, tlvMessage =>
            {
                var messageCasted = (TlvMessage<IntermediateResultRequest>) tlvMessage;
                var (transactionResult, ticketRef) =
                    OnIntermediateResultRequest?.Invoke(messageCasted.Body) ??
                    (TransactionResult.Stopped, 0);
                // The reply is sent synchronously inside the handler. With no subscriber the
                // terminal is answered with Stopped and a ticket reference of 0. When several
                // handlers subscribe, only the last one's result is used.
                SendIntermediateResultResponse(transactionResult, ticketRef).Wait();
            });
            _messageHandler.On(MessageType.InformationReport, tlvMessage =>
            {
                var messageCasted = (TlvMessage<InformationReport>) tlvMessage;
                OnInformationReport?.Invoke(messageCasted.Body);
            });
        }

        /// <summary>
        /// Fires when this.ClientComm is disconnected and updates it to null.
        /// 
        /// May fire multiple times. Take care when locking/unlocking in  events handling logic.
        /// </summary>
        /// <param name="comm">The comm instance that was disconnected.</param>
        /// <param name="proper">A "proper" disconnect is deliberate, a "not-proper" disconnect is caused by socket failures.</param>
        private void CommOnDisconnected(TlvClientComm comm, bool proper)
        {
            // A non-proper disconnect keeps the current time, so LastCommSeen looks recent and
            // callers can wait for the line to return. A proper disconnect sets MinValue, so the
            // client looks long gone.
            if (!proper)
            {
                _lastCommSeen = DateTime.Now;
            }
            else
            {
                _lastCommSeen = DateTime.MinValue;
            }

            // Both handlers are unsubscribed from the comm that reported the disconnect, so a late
            // event from an old comm does not detach a replacement comm's handlers.
            if (comm != null)
            {
                comm.OnMessageReceived -= _messageHandler.ProcessMessage;
                comm.OnDisconnected -= CommOnDisconnected;
            }

            // Only the comm that reported the disconnect is cleared, so a late event from a comm
            // that has already been replaced leaves the replacement in place. After a clear,
            // requests wait in WaitForOfflineClient until UpdateComm runs again.
            Interlocked.CompareExchange(ref _comm, null, comm);
        }

        /// <summary>
        /// Removes events from the current _clientComm and assigns it to the new clientComm. It then override its events.
        /// </summary>
        /// <param name="comm">The new ClientComm instance.</param>
        public void UpdateComm(TlvClientComm comm)
        {
            WriteToLog("UpdateComm()");
            // The old comm's handlers are removed before the new ones are added, so each message
            // is processed only once and events from the old comm no longer reach this client.
            if (_comm != null)
            {
                // The replacement time is stored here, but LastCommSeen only returns it while
                // _comm is null.
                _lastCommSeen = DateTime.Now;
                _comm.OnMessageReceived -= _messageHandler.ProcessMessage;
                _comm.OnDisconnected -= CommOnDisconnected;
            }

            // A null comm is accepted and leaves the client offline until it is called again with
            // a connection.
            if (comm != null)
            {
                comm.OnMessageReceived += _messageHandler.ProcessMessage;
                comm.OnDisconnected += CommOnDisconnected;
            }

            _comm = comm;
        }

        private void WriteToLog(string message, Exception ex = null, [CallerFilePath] string callerFilePath = null, [CallerMemberName] string methodName = null, [CallerLineNumber] int lineNumber = 0)
        {
            _onLogLine?.Invoke(message, ex, callerFilePath, methodName, lineNumber);
        }

        /// <summary>
        /// The amount parameter fills the response's Amount field. The intermediate-result handler
        /// passes the ticket reference here.
        /// </summary>
        public Task SendIntermediateResultResponse(TransactionResult transactionResult, uint amount)
        {
            WriteToLog($"IntermediateResultResponse({transactionResult}, {amount})");
            var body = new IntermediateResultResponse
            {
                Amount = amount,
                TransactionResult = transactionResult
            };
            // No timeout is used; if no comm is attached, this waits until one is or until the
            // client is disposed.
            return SendMessage(body, _objectDisposedTokenSource.Token);
        }

        public async Task<CancelResponse> Cancel(CancelReason cancelReason)
        {
            WriteToLog($"Cancel({cancelReason})");
            var body = new CancelRequest
            {
                CancelReason = cancelReason
            };

            // The cast gives null when the handler returns null for the response. A response of
            // another message type throws InvalidCastException.
            var message = await SendMessageAndWait(body, _objectDisposedTokenSource.Token).ConfigureAwait(false);
            return ((TlvMessage<CancelResponse>)message)?.Body;
        }

        public async Task<TotalsResponse> Totals(TotalsType totalsType)
        {
            WriteToLog($"Totals({totalsType})");
            // Print data is marked as coming from the cash register with a width of 40 characters.
            // The same values are used for tickets and transactions.
            var body = new TotalsRequest
            {
                PrintData = new PrintData
                {
                    PrintOrigin = PrintOrigin.CashRegister,
                    PaperWidth = 40
                },
                TotalsType = totalsType
            };

            var message = await SendMessageAndWait(body, _objectDisposedTokenSource.Token).ConfigureAwait(false);
            return ((TlvMessage<TotalsResponse>)message)?.Body;
        }

        public async Task<LastTransactionStatusResponse> LastTransactionStatus(ulong? transactionId = null)
        {
            WriteToLog($"LastTransactionStatus({transactionId})");
            var body = new LastTransactionStatusRequest
            {
                TransactionID = transactionId
            };
            var message = await SendMessageAndWait(body, _objectDisposedTokenSource.Token).ConfigureAwait(false);
            return ((TlvMessage<LastTransactionStatusResponse>)message)?.Body;
        }

        public async Task<LastTransactionTicketResponse> LastTransactionTicket(ulong? transactionId = null)
        {
            WriteToLog($"LastTransactionTicket({transactionId})");
            var body = new LastTransactionTicketRequest
            {
                TransactionID = transactionId,
                PrintData = new PrintData
                {
                    PrintOrigin = PrintOrigin.CashRegister,
                    PaperWidth = 40
                }
            };
            var message = await SendMessageAndWait(body, _objectDisposedTokenSource.Token).ConfigureAwait(false);
            return ((TlvMessage<LastTransactionTicketResponse>)message)?.Body;
        }

        public async Task<TransactionResponse> StartTransaction(
            uint amount, string transactionReference, TransactionType? transactionType,
            ulong transactionId,
            CurrencyCode? currencyCode = CurrencyCode.EUR, ushort? currencyExponent = 2,
            IntermediateResultMode? intermediateResultMode = IntermediateResultMode.None,
            string progressReportLanguage = "nl")
        {
            WriteToLog($"StartTransaction({amount}, {transactionReference}, {transactionType}, {currencyCode}, {currencyExponent}, {intermediateResultMode}, {progressReportLanguage})");
            var body = new TransactionRequest
            {
                TransactionID = transactionId,
                TransactionData = new TransactionData
                {
                    Amount = amount,
                    CurrencyCode = currencyCode,
                    CurrencyExponent = currencyExponent,
                    IntermediateResultMode = intermediateResultMode,
                    ProgressReportLanguage = progressReportLanguage,
                    MerchantTransactionReference = transactionReference,
                    TransactionType = transactionType
                },
                PrintData = new PrintData
                {
                    PrintOrigin = PrintOrigin.CashRegister,
                    PaperWidth = 40
                }
            };
            var message = await SendMessageAndWait(body, _objectDisposedTokenSource.Token).ConfigureAwait(false);
            return ((TlvMessage<TransactionResponse>)message)?.Body;
        }

        public async Task<ByeResponse> Bye(ByeReason byeReason = ByeReason.Reconnect)
        {
            WriteToLog($"Bye({byeReason})");
            var body = new ByeRequest
            {
                ByeReason = byeReason
            };
            var message = await SendMessageAndWait(body, _objectDisposedTokenSource.Token).ConfigureAwait(false);
            return ((TlvMessage<ByeResponse>)message)?.Body;
        }

        public async Task<VersionInformationResponse> VersionInformation(ApplicationId applicationId)
        {
            WriteToLog($"VersionInformation({applicationId})");
            var body = new VersionInformationRequest
            {
                ApplicationId = applicationId
            };
            var message = await SendMessageAndWait(body, _objectDisposedTokenSource.Token).ConfigureAwait(false);
            return ((TlvMessage<VersionInformationResponse>)message)?.Body;
        }

        private async Task WaitForOfflineClient(CancellationToken token)
        {
            // Polls every 200 ms until a comm is attached through UpdateComm or the token is
            // cancelled, which lets requests made during a reconnect go through on the replacement
            // connection.
            while (_comm == null && !token.IsCancellationRequested)
            {
                // Cancelling the token makes Task.Delay throw OperationCanceledException itself,
                // so the check below only runs when the loop ends without cancellation.
                await Task.Delay(200, token).ConfigureAwait(false);
            }

            // A token that was already cancelled on entry skips the loop, and this check still
            // reports the missing comm.
            if (_comm == null)
            {
                throw new OperationCanceledException("ClientComm is offline");
            }
        }

        private async Task<ITlvMessage> SendMessageAndWait(ITlvBody body, CancellationToken token)
        {
            await WaitForOfflineClient(token).ConfigureAwait(false);

            var messageType = Tools.GetMessageType(body);
            var responseType = Tools.GetMessageResponseType(messageType);

            // 3 * 60 * 1000 = 180000 ms.
            const int defaultTimout = 3 * 60 * 1000; // 3 minutes.
            // The response waiter is registered before the request is sent, so a reply that
            // arrives immediately is still caught. Reversing these steps can lose a fast response.
            var response = _messageHandler.WaitFor<ITlvMessage>(responseType, token, defaultTimout);

            // _comm is read again here, after the wait; it can be set to null between the wait and
            // this line by a disconnect on another thread.
            var message = TlvMessage.Create(_comm.CreateHeader(messageType), body);
            await _comm.SendMessage(message).ConfigureAwait(false);

            // Wait for a response.
            return await response.ConfigureAwait(false);
        }

        private async Task<bool> SendMessage(ITlvBody body, CancellationToken token)
        {
            await WaitForOfflineClient(token).ConfigureAwait(false);

            var messageType = Tools.GetMessageType(body);
            var message = TlvMessage.Create(_comm.CreateHeader(messageType), body);
            await _comm.SendMessage(message).ConfigureAwait(false);
            return true;
        }

        public void Dispose()
        {
            // Cancelling this token ends pending waits for a comm and pending responses.
            // Disconnect(false) then marks the close as not deliberate.
            _objectDisposedTokenSource?.Cancel();

            _comm?.Disconnect(false);
        }
    }
}
