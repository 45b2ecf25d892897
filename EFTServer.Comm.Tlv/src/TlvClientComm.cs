/*
 * Wraps one accepted TcpClient. ReceiveMessages loops reading frames through MessageProcessor, and
 * SendMessage serializes and writes messages under a send lock. A hello request fills the
 * terminal's identity fields, is answered with a hello response and raises OnConnected, while all
 * other messages go to OnMessageReceived. When the loop ends for any reason, Disconnect closes the
 * socket once and reports whether a bye was seen. CreateHeader stamps outgoing messages with the
 * stored terminal id and a running sequence number.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Comm.Tlv.Messages;
using EFTServer.Terminal;
using ZenroNo.Wrapper;

namespace EFTServer.Comm.Tlv
{
    /// <summary>
    /// One terminal connection. It reads the framed messages, answers the terminal's hello (which
    /// names the terminal and gives its keep-alive interval) and hands every other message on. The
    /// close counts as proper after a bye in either direction.
    /// </summary>
    public class TlvClientComm
    {
        private readonly TcpClient _tcpClient;
        private readonly LogLineDelegate _onLogLine;
        /// <summary>
        /// Serializes writes from concurrent senders; the same object also serves as the monitor in
        /// Disconnect.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Post-incremented per header, so the first header carries 0; as a ushort in an unchecked
        /// context it wraps from 65535 to 0.
        /// </summary>
        private ushort _sequenceNumber;
        /// <summary>
        /// Sticky: once any bye request or response is received it stays true and makes the final
        /// close count as proper.
        /// </summary>
        private bool _bye;
        private bool _disconnected;

        public TlvClientComm(TcpClient tcpClient, LogLineDelegate onLogLine)
        {
            _tcpClient = tcpClient;
            _onLogLine = onLogLine;
            LastSeen = DateTime.Now;
        }

        public event Action<TlvClientComm> OnConnected;
        public event TlvClientCommDisconnectedDelegate OnDisconnected;
        public event Action<ITlvMessage> OnMessageReceived;

        public string TerminalId { get; private set; }
        public string SerialNumber { get; private set; }
        public string LogicalId { get; private set; }
        public ushort KeepAliveinterval { get; private set; }
        public DateTime LastSeen { get; private set; }

        public TlvHeader CreateHeader(MessageType messageType)
        {
            return new TlvHeader
            {
                ProtocolID = 1,
                MessageType = messageType,
                TerminalId = TerminalId,
                EcrId = "EFTServer",
                SequenceNumber = _sequenceNumber++
            };
        }

        public async Task SendMessage(ITlvMessage message)
        {
            WriteToLog("Send " + message);
            var data = MessageProcessor.SerializeMessage(message);
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Written synchronously: Stream's own WriteAsync waits for the pending ReadAsync of
                // the receiving loop.
                _tcpClient.GetStream().Write(data, 0, data.Length);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task ReceiveMessages(CancellationToken token)
        {
            try
            {
                var stream = _tcpClient.GetStream();
                while (!token.IsCancellationRequested)
                {
                    var data = await MessageProcessor.ExtractMessage(stream, token).ConfigureAwait(false);
                    // An empty frame ends the loop and leads to Disconnect.
                    if (data.Length == 0)
                        break;

                    var message = MessageProcessor.DeserializeMessage(data);
                    WriteToLog("Received " + message);
                    LastSeen = DateTime.Now;
                    _bye |= message.Header.MessageType == MessageType.ByeRequest || message.Header.MessageType == MessageType.ByeResponse;
                    if (message is TlvMessage<HelloRequest> hello)
                    {
                        // Stored before CreateHeader is called, so the hello response carries the
                        // terminal's own id.
                        TerminalId = hello.Header.TerminalId;
                        LogicalId = hello.Body.LogicalId;
                        SerialNumber = hello.Body.SerialNumber;
                        // 0 when the hello has no connection parameters.
                        KeepAliveinterval = hello.Body.ConnectionParameters?.KeepAliveinterval ?? 0;
                        await SendMessage(TlvMessage.Create(CreateHeader(MessageType.HelloResponse), new HelloResponse())).ConfigureAwait(false);
                        OnConnected?.Invoke(this);
                    }
                    else
                    {
                        OnMessageReceived?.Invoke(message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors, cancellation included, are only logged; the disconnect below still runs.
                WriteToLog("ReceiveMessages: " + ex.Message, ex);
            }

            Disconnect(_bye);
        }

        public void Disconnect(bool proper)
        {
            lock (_sendLock)
            {
                // Only the first call closes the socket and raises OnDisconnected; later calls
                // return here.
                if (_disconnected)
                    return;
                _disconnected = true;
            }

            _tcpClient.Close();
            OnDisconnected?.Invoke(this, proper);
        }

        private void WriteToLog(string message, Exception ex = null, [CallerFilePath] string callerFilePath = null, [CallerMemberName] string methodName = null, [CallerLineNumber] int lineNumber = 0)
        {
            _onLogLine?.Invoke(message, ex, callerFilePath, methodName, lineNumber);
        }
    }
}
