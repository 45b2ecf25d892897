/*
 * Drives a payment terminal over TCP. Each request is serialized to XML and sent with a four-byte
 * big-endian length prefix, and the reply is read and deserialized the same way. Each public
 * operation builds a request, passes it to SendCommand and returns the reply only when its
 * workstation ID, request ID and request type echo the request; otherwise it returns null. For
 * Reprint, CardPayment and PaymentRefund, SendCommand also opens a local listener where the
 * terminal connects back with output requests, which go to the OnPrint, OnDisplayMessage and
 * OnJournal delegates. One CancellationTokenSource bounds both the exchange and that listener.
 */
using ZenroNo.Wrapper;
using EFTServer.Comm.Vx820.Commands;
using EFTServer.Terminal;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CardType = EFTServer.Terminal.CardType;
using SocketException = ZenroNo.Wrapper.SocketException;

namespace EFTServer.Comm.Vx820
{
    public class Vx820Comm
    {
        /// <summary>
        /// Milliseconds allowed between I/O steps. Each CancelAfter call with this value restarts
        /// the 50-second window on the shared token.
        /// </summary>
        private const int ReceiveTimeout = 50000;
        private readonly string _remoteEndpoint;
        private readonly int _remoteEndpointPort;
        private readonly string _workstationID;
        private readonly string _languageCode;
        private readonly int _listeningPort;
        private readonly ZenroNo.ISocketCreator _socketCreator;
        private readonly LogLineDelegate _onLogLine;
        /// <summary>
        /// These handlers are read each time the terminal sends output during a listening call, so
        /// they should be set before CardPayment, PaymentRefund or Reprint runs.
        /// </summary>
        public PrintReceiptDelegate OnPrint;
        public DisplayMessagedelegate OnDisplayMessage;
        public JournalPrinterDelegate OnJournal;
        /// <summary>
        /// Non-null only while SendCommand is connecting. AbortRequest uses it to cancel a pending
        /// connect instead of sending an abort to the terminal.
        /// </summary>
        private CancellationTokenSource _connectingTokenSource;

        

        public Vx820Comm(ZenroNo.ISocketCreator socketCreator, string remoteEndpoint, int remoteEndpointPort, int listeningPort, string workstationID, string languageCode, LogLineDelegate onLogLine)
        {
            _socketCreator = socketCreator;
            _remoteEndpoint = remoteEndpoint;
            _remoteEndpointPort = remoteEndpointPort;
            _listeningPort = listeningPort;
            _workstationID = workstationID;
            _languageCode = languageCode;
            _onLogLine = onLogLine;
        }

        /// <summary>
        /// The caller attributes fill in the source file, member and line automatically. With no
        /// log delegate, nothing is written.
        /// </summary>
        private void WriteToLog(string message, Exception ex = null, [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string methodName = null, [CallerLineNumber] int lineNumber = 0)
        {
            _onLogLine?.Invoke(message, ex, callerFilePath, methodName, lineNumber);
        }

        /// <summary>
        /// Routes one output request by its target device. JournalPrinter and EJournal both go to
        /// OnJournal, and any other target falls through to Failure.
        /// </summary>
        private OutResult OnDeviceRequest(DeviceRequest.DeviceRequestOutput output)
        {
            WriteToLog("OnDeviceRequest: " + output.OutDeviceTarget);
            switch (output.OutDeviceTarget)
            {
                case OutputDevice.Printer:
                    if (OnPrint?.Invoke(output) == true)
                        return OutResult.Success;
                    break;
                case OutputDevice.CashierDisplay:
                    if (OnDisplayMessage?.Invoke(output) == true)
                        return OutResult.Success;
                    break;
                case OutputDevice.JournalPrinter:
                case OutputDevice.EJournal:
                    if (OnJournal?.Invoke(output) == true)
                        return OutResult.Success;
                    break;
            }
            // A handler that fails, or none at all, tells the device the output did not succeed.
            return OutResult.Failure;
        }

        public async Task<CardServiceResponse> AbortRequest(int requestId)
        {
            // While a connect is pending, cancelling it makes that SendCommand throw
            // SocketException, and this method returns an empty response without contacting the
            // terminal.
            if(_connectingTokenSource != null)
            {
                _connectingTokenSource?.Cancel();
                return new CardServiceResponse();
            }
            // Otherwise a separate connection carries the abort request, with amount 0 and no
            // merchant reference, and no listener is opened.
            var request = new CardServiceRequest(_workstationID, requestId, CardRequestType.AbortRequest, 0, null, _languageCode, 0);
            var response = await SendCommand<CardServiceResponse>(request, true).ConfigureAwait(false);
            // The check also covers a null reply, which SendCommand returns when the exchange is
            // cancelled.
            if (response != null && request.WorkstationID == response.WorkstationID && request.RequestID == response.RequestID && request.RequestType == response.RequestType)
                return response;
            return null;
        }

        public async Task<ServiceResponse> Reconciliation(int shiftNumber, int requestId)
        {
            // Reconciliation sends the shift number and the local current time. Like GetStatus and
            // GetCardCircuits, it passes true, so no local listener is opened.
            var request = new ServiceRequest(_workstationID, requestId, ServiceRequestRequestType.Reconciliation, shiftNumber, _languageCode, DateTime.Now);
            var response = await SendCommand<ServiceResponse>(request, true).ConfigureAwait(false);
            if (response != null && request.WorkstationID == response.WorkstationID && request.RequestID == response.RequestID && request.RequestType == response.RequestType)
                return response;
            return null;
        }

        public async Task<ServiceResponse> GetStatus(int requestId)
        {
            var request = new ServiceRequest(_workstationID, requestId, ServiceRequestRequestType.GetStatus, 0, _languageCode, DateTime.Now);
            var response = await SendCommand<ServiceResponse>(request, true).ConfigureAwait(false);
            if (response != null && request.WorkstationID == response.WorkstationID && request.RequestID == response.RequestID && request.RequestType == response.RequestType)
                return response;
            return null;
        }

        public async Task<ServiceResponse> GetCardCircuits(int requestId)
        {
            var request = new ServiceRequest(_workstationID, requestId, ServiceRequestRequestType.GetCardCircuits, 0, _languageCode, DateTime.Now);
            var response = await SendCommand<ServiceResponse>(request, true).ConfigureAwait(false);
            if (response != null && request.WorkstationID == response.WorkstationID && request.RequestID == response.RequestID && request.RequestType == response.RequestType)
                return response;
            return null;
        }

        public async Task<CardServiceResponse> Reprint(int shiftNumber, int requestId)
        {
            var request = new CardServiceRequest(_workstationID, requestId, CardRequestType.TicketReprint, shiftNumber, null, _languageCode, 0);
            // Reprint keeps the default of listening, so receipt output the terminal sends during
            // the call reaches OnPrint.
            var response = await SendCommand<CardServiceResponse>(request).ConfigureAwait(false);
            if (response != null && request.WorkstationID == response.WorkstationID && request.RequestID == response.RequestID && request.RequestType == response.RequestType)
                return response;
            return null;
        }

        public async Task<CardServiceResponse> RepeatLastMessage(int shiftNumber, int requestId)
        {
            var request = new CardServiceRequest(_workstationID, requestId, CardRequestType.RepeatLastMessage, shiftNumber, null, _languageCode, 0);
            // Here true is passed, unlike Reprint, so no local listener is opened.
            var response = await SendCommand<CardServiceResponse>(request, true).ConfigureAwait(false);
            if (response != null && request.WorkstationID == response.WorkstationID && request.RequestID == response.RequestID && request.RequestType == response.RequestType)
                return response;
            return null;
        }

        public async Task<CardServiceResponse> CardPayment(int amount, int shiftNumber, string merchantReference, int requestId)
        {
            // Amount is in cents and must be 1 to 9,999,999, i.e. 0.01 to 99,999.99. Zero or a
            // negative value throws before any connection is made.
            if (amount <= 0)
                throw new ArgumentOutOfRangeException(nameof(amount));
            if (amount > 9999999)
                throw new ArgumentOutOfRangeException(nameof(amount));
            // Converts cents to currency units; for example, 1250 becomes a decimal worth 12.5.
            var decamount = (decimal)amount / 100.0m;
            var request = new CardServiceRequest(_workstationID, requestId, CardRequestType.CardPayment, shiftNumber, merchantReference, _languageCode, decamount);
            var response = await SendCommand<CardServiceResponse>(request).ConfigureAwait(false);
            if (response != null && request.WorkstationID == response.WorkstationID && request.RequestID == response.RequestID && request.RequestType == response.RequestType)
                return response;
            return null;
        }

        public async Task<CardServiceResponse> PaymentRefund(int amount, int shiftNumber, string merchantReference, int requestId)
        {
            if (amount <= 0)
                throw new ArgumentOutOfRangeException(nameof(amount));
            // Refunds accept at most 999,999 cents, i.e. 9,999.99, a lower ceiling than
            // CardPayment.
            if (amount > 999999)
                throw new ArgumentOutOfRangeException(nameof(amount));
            var decamount = (decimal)amount / 100;
            var request = new CardServiceRequest(_workstationID, requestId, CardRequestType.PaymentRefund, shiftNumber, merchantReference, _languageCode, decamount);
            var response = await SendCommand<CardServiceResponse>(request).ConfigureAwait(false);
            if (response != null && request.WorkstationID == response.WorkstationID && request.RequestID == response.RequestID && request.RequestType == response.RequestType)
                return response;
            return null;
        }

        /// <summary>
        /// Runs one command on a fresh connection: it connects within 40 seconds, optionally starts
        /// the device-request listener, exchanges the command, then waits for the listener to stop.
        /// A cancellation reaching this level yields default(T), which is null for the reply types.
        /// An AggregateException is unwrapped to its first inner exception.
        /// </summary>
        private async Task<T> SendCommand<T>(IVx820Command command, bool dontListenForDeviceRequest = false) where T:IVx820Command
        {
            try
            {
                // Created without a delay; its timer starts at the first CancelAfter in
                // WriteToStream or ReadFromStream. Because the listener shares it, I/O on either
                // connection restarts the window for both.
                CancellationTokenSource actionTimeoutTokenSource = new CancellationTokenSource();
                using (var tcpClient = new TcpClient(_socketCreator))
                {
                    try
                    {
                        // Connecting has a 40,000 ms limit, and AbortRequest may cancel it sooner.
                        _connectingTokenSource = new CancellationTokenSource(40000);
                        await tcpClient.ConnectAsync(_remoteEndpoint, _remoteEndpointPort).WithCancellation(_connectingTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException ex)
                    {
                        WriteToLog($"SendCommand Connect Aborted, Exception: {ex.Message}", ex);
                        // WithCancellation only stops waiting and leaves the connect attempt
                        // running, so the client is closed here before the error is raised.
                        tcpClient?.Close();
                        throw new SocketException("Unable to connect to device");
                    }
                    catch (Exception ex)
                    {
                        WriteToLog($"SendCommand Connect Error, Exception: {ex.Message}", ex);
                        throw new SocketException("Unable to connect to device");
                    }
                    finally
                    {
                        // Cleared on every outcome, so an AbortRequest after this point sends a
                        // real abort request instead.
                        _connectingTokenSource = null;
                    }
                        
                    tcpClient.NoDelay = true;
                    // A completed placeholder lets the await below work whether or not a listener
                    // runs.
                    var listenTask = Task.CompletedTask;
                    if (!dontListenForDeviceRequest)
                    {
                        // Started before the command is written, so the local port is already
                        // listening when the terminal connects back; Start runs before the
                        // method's first await.
                        listenTask = StartListeningForDeviceRequests(actionTimeoutTokenSource, ReceiveTimeout);
                    }
                    var result = await SendCommandAndWait<T>(tcpClient, command, actionTimeoutTokenSource).ConfigureAwait(false);
                    // Reaching this line means SendCommandAndWait has cancelled the shared token,
                    // which ends the listener loop, so this await only waits for the listener to
                    // unwind.
                    await listenTask.ConfigureAwait(false);
                    return result;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (AggregateException aggregateException)
            {
                throw aggregateException.Flatten().InnerExceptions[0];
            }
            catch (Exception)
            {
                throw;
            }

            return default(T);
        }

        /// <summary>
        /// Writes the command and reads the typed reply on one stream. Any failure other than
        /// cancellation is logged and turned into TimeoutException.
        /// </summary>
        private async Task<T> SendCommandAndWait<T>(TcpClient tcpClient, IVx820Command command, CancellationTokenSource actionTimeoutTokenSource) where T : IVx820Command
        {
            using (var stream = tcpClient.GetStream())
            {
                try
                {
                    await WriteToStream(stream, command, actionTimeoutTokenSource, ReceiveTimeout, false).ConfigureAwait(false);
                    return await ReadFromStream<T>(stream, actionTimeoutTokenSource, ReceiveTimeout).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    WriteToLog("SendCommand failed: " + ex.Message, ex);
                    throw new TimeoutException();
                }
                finally
                {
                    // On success, cancelling the token stops the listener. A token that is already
                    // cancelled means the timeout fired; TimeoutException is then thrown,
                    // replacing any result or earlier exception.
                    if (!actionTimeoutTokenSource.IsCancellationRequested)
                    {
                        actionTimeoutTokenSource.Cancel();
                    }
                    else
                    {
                        throw new TimeoutException();
                    }
                }
            }

            return default(T);
        }

        /// <summary>
        /// Accepts one terminal connection at a time on the listening port on all interfaces. For
        /// each, it reads one DeviceRequest, answers it, waits for the terminal to close the
        /// connection, then accepts the next. It ends when the token cancels or any step fails, and
        /// errors from the loop are logged rather than rethrown.
        /// </summary>
        private async Task StartListeningForDeviceRequests(CancellationTokenSource tokenSource, int receiveTimeout)
        {
            TcpListener tcpListener = null;
            try
            {
                tcpListener = new TcpListener(_socketCreator, IPAddress.Any, _listeningPort);
                tcpListener.Start();
                using (var registration = tokenSource.Token.Register(() =>
                {
                    try
                    {
                        // Clearing the field ends the loop at its next check and keeps the finally
                        // block from stopping the listener a second time.
                        tcpListener?.Stop();
                        tcpListener = null;
                    }
                    catch (Exception e)
                    {
                        WriteToLog(e.Message, e);
                    }
                }))
                {
                    while (tcpListener != null)
                    {
                        TcpClient tcpClient = await tcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
                        tcpClient.NoDelay = true;
                        using (NetworkStream stream = tcpClient.GetStream())
                        {
                            DeviceRequest deviceRequest =
                                await ReadFromStream<DeviceRequest>(stream, tokenSource, receiveTimeout).ConfigureAwait(false);
                            DeviceResponse deviceResponse = ProcessClientData(deviceRequest);
                            // True makes WriteToStream wait until the terminal closes this
                            // connection before the next accept.
                            await WriteToStream(stream, deviceResponse, tokenSource, receiveTimeout, true).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (SocketException socketException)
            {
                WriteToLog("StartListeningForDeviceRequests: " + socketException.Message);
            }
            catch (Exception ex)
            {
                WriteToLog("StartListeningForDeviceRequests: " + ex.Message, ex);
            }
            finally
            {
                // A request that fails to read or answer ends the loop before the token does; the
                // port is released here then.
                tcpListener?.Stop();
            }
        }

        /// <summary>
        /// Only requests of type "Output" reach the handlers; any other type is answered with
        /// Success. The response echoes the request's workstation ID, request ID and output target.
        /// </summary>
        private DeviceResponse ProcessClientData(DeviceRequest deviceRequest)
        {
            OutResult result = OutResult.Success;
            if (deviceRequest.RequestType == "Output")
            {
                result = OnDeviceRequest(deviceRequest.Output);
            }
            return new DeviceResponse(
                deviceRequest.WorkstationID, deviceRequest.RequestID, deviceRequest.Output.OutDeviceTargetXml, result);
        }

        /// <summary>
        /// Frames a message as a four-byte big-endian length followed by its UTF-8 XML; for
        /// example, a 300-byte body is preceded by 00 00 01 2C. It always returns true, and
        /// failures surface as exceptions.
        /// </summary>
        private async Task<bool> WriteToStream(NetworkStream stream, IVx820Command message, CancellationTokenSource tokenSource, int timeout, bool waitForDisconnect)
        {
            if (!stream.CanWrite)
                throw new IOException("Cannot write to network stream");
            tokenSource.CancelAfter(timeout);
            string outputText = Serialize(message);
            WriteToLog("\r\n---->\r\n[" + outputText + "]");

            byte[] rawLine = System.Text.Encoding.UTF8.GetBytes(outputText);
            // BitConverter uses host byte order, so on little-endian hosts the bytes are reversed
            // to put the most significant byte first.
            byte[] lengthArray = BitConverter.GetBytes(rawLine.Length);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(lengthArray);
            }
            byte[] newArray = new byte[rawLine.Length + 4];
            lengthArray.CopyTo(newArray, 0);
            rawLine.CopyTo(newArray, 4);
            await stream.WriteAsync(newArray, 0, newArray.Length, tokenSource.Token);
            tokenSource.CancelAfter(timeout);
            // After a device request is answered, data is read and discarded until the terminal
            // closes the connection (a read of 0) or a read fails, including by timeout.
            if(waitForDisconnect)
            {
                while (true)
                {
                    try
                    {
                        var receivedLengthBytes = new byte[4];
                        var readCount = await stream.ReadAsync(receivedLengthBytes, 0, 4, tokenSource.Token).ConfigureAwait(false);
                        if (readCount == 0)
                            break;
                    }
                    catch(Exception)
                    {
                        break;
                    }
                }
            }
            tokenSource.CancelAfter(timeout);
            return true;
        }

        /// <summary>
        /// Reads one framed reply: the first read of up to 1800 bytes must contain the 4-byte
        /// length, further reads collect the rest, and the UTF-8 text is deserialized as T. For
        /// example, a length of 3000 with a first read of 1800 bytes keeps 1796 body bytes and
        /// reads 1204 more.
        /// </summary>
        private async Task<T> ReadFromStream<T>(NetworkStream stream, CancellationTokenSource tokenSource, int timeout) where T : IVx820Command
        {
            if (!stream.CanRead)
                throw new IOException("Cannot read from network stream");

            tokenSource.CancelAfter(timeout);
            // Closing the stream on cancellation ends a pending read even if the stream does not
            // honour the token.
            using (var registration = tokenSource.Token.Register(() =>
            {
                try
                {
                    stream?.Close();
                }
                catch (Exception e)
                {
                    WriteToLog(e.Message, e);
                }
            }))
            {
                const int MaxLengthBytes = 1800;
                var receivedLengthBytes = new byte[MaxLengthBytes];
                var readCount = await stream.ReadAsync(receivedLengthBytes, 0, MaxLengthBytes, tokenSource.Token).ConfigureAwait(false);
                tokenSource.CancelAfter(timeout);
                int lengthBytesValue = 0;
                if (BitConverter.IsLittleEndian)
                {
                    // Builds a big-endian length from the first four bytes; for example, 00 00 0B
                    // B8 gives 3000.
                    lengthBytesValue = (receivedLengthBytes[0] << 24) + (receivedLengthBytes[1] << 16) +
                                       (receivedLengthBytes[2] << 8) + receivedLengthBytes[3];
                }
                else
                {
                    lengthBytesValue = (receivedLengthBytes[4] << 24) + (receivedLengthBytes[3] << 16) +
                                       (receivedLengthBytes[2] << 8) + receivedLengthBytes[1];
                }
                // A length with its top bit set comes out negative and is rejected, as is a first
                // read too short to hold the prefix.
                if (readCount < 4 || lengthBytesValue < 0)
                    throw new IOException("Invalid message length received from network stream");
                byte[] messageBytes;
                if (lengthBytesValue > (readCount - 4))
                {
                    using (var messageStream = new MemoryStream())
                    {
                        messageStream.Write(receivedLengthBytes, 4, readCount - 4);
                        lengthBytesValue -= readCount - 4;
                        var readBuffer = new byte[MaxLengthBytes];
                        while (lengthBytesValue != 0)
                        {
                            var remainingReadCount = await stream.ReadAsync(readBuffer, 0, Math.Min(readBuffer.Length, lengthBytesValue), tokenSource.Token).ConfigureAwait(false);
                            // A zero-byte read means the terminal closed early; without this check
                            // the loop would never end.
                            if (remainingReadCount == 0)
                                throw new IOException("Connection closed before the whole message was received");
                            tokenSource.CancelAfter(timeout);
                            messageStream.Write(readBuffer, 0, remainingReadCount);
                            lengthBytesValue -= remainingReadCount;
                        }
                        messageBytes = messageStream.ToArray();
                    }
                }
                else
                {
                    // The whole body arrived in the first read, and any bytes past the stated
                    // length are ignored.
                    messageBytes = new byte[lengthBytesValue];
                    Array.Copy(receivedLengthBytes, 4, messageBytes, 0, lengthBytesValue);
                }

                var fromDeviceContent = System.Text.Encoding.UTF8.GetString(messageBytes);
                WriteToLog("\r\n<----\r\n[" + fromDeviceContent + "]");
                // The reply's root element must match T in the IXRetail namespace. Otherwise
                // Deserialize throws, and SendCommandAndWait reports that as TimeoutException.
                var serializer = new XmlSerializer(typeof(T), "http://www.nrf-arts.org/IXRetail/namespace");
                using (TextReader reader = new StringReader(fromDeviceContent))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// Produces indented XML with a declaration. Utf8StringWriter makes that declaration say
        /// UTF-8, matching the bytes WriteToStream sends.
        /// </summary>
        private string Serialize(IVx820Command command)
        {
            var serializer = new XmlSerializer(command.GetType(), "http://www.nrf-arts.org/IXRetail/namespace");
            var xmlWriterSettings = new System.Xml.XmlWriterSettings()
            {
                Indent = true,
                OmitXmlDeclaration = false
            };
            // Mapping the empty prefix to the IXRetail namespace makes it the default namespace,
            // so elements carry no prefix.
            var emptyNamepsaces = new XmlSerializerNamespaces();
            emptyNamepsaces.Add("", "http://www.nrf-arts.org/IXRetail/namespace");
            using (var textWriter = new Utf8StringWriter())
            {
                using (var xmlWriter = System.Xml.XmlWriter.Create(textWriter, xmlWriterSettings))
                {
                    serializer.Serialize(xmlWriter, command, emptyNamepsaces);
                }
                return textWriter.ToString();
            }
        }
    }
}
