/*
 * Accepts TCP connections from terminals, wraps each in a TlvClientComm, and maps each connection
 * onto a longer-lived TlvClient keyed by terminal id, so a terminal that reconnects keeps its
 * client and only swaps the connection. A background loop started in the constructor runs once a
 * second: it drops connections whose keep-alive has lapsed and disposes clients that have gone
 * more than ten seconds without communication. StartListener runs the accept loop, and Stop
 * cancels it, waits for it and sends each client a Bye. _clients and _clientConnections are shared
 * by the accept loop, the connection events and the monitor, so every access locks them and loops
 * work on copies.
 */
using ZenroNo;
using ZenroNo.Wrapper;
using EFTServer.Comm.Tlv.Messages;
using EFTServer.Terminal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace EFTServer.Comm.Tlv
{
    public class TlvClientManager
    {
        /// <summary>
        /// Clients by terminal id; an entry outlives a dropped connection until a proper disconnect
        /// or the monitor's ten-second timeout removes it.
        /// </summary>
        private readonly Dictionary<string, TlvClient> _clients;
        /// <summary>
        /// Every open connection, including those that have not yet raised OnConnected and so have
        /// no client entry.
        /// </summary>
        private readonly List<TlvClientComm> _clientConnections;
        private readonly LogLineDelegate _onLogLine;
        private CancellationTokenSource _cancellationTokenSource;
        private TcpListener _tcpListener;
        private Task<bool> _listenTask;

        /// <summary>
        /// Set inside the accept loop and cleared in its finally block, so it reports whether an
        /// accept loop is currently running.
        /// </summary>
        bool _listening;

        public TlvClientManager(LogLineDelegate onLogLine)
        {
            _clients = new Dictionary<string, TlvClient>();
            _clientConnections = new List<TlvClientComm>();
            _listening = false;

            _onLogLine = onLogLine;

            _cancellationTokenSource = new CancellationTokenSource();

            // The monitor gets CancellationToken.None, so Stop does not end it and it runs for the
            // lifetime of the manager.
            StartClientMonitoring(CancellationToken.None).NoWait();
        }

        public event Action<TlvClient> OnClientConnected;
        public event Action<TlvClient> OnClientDisconnected;

        public void StartListener(int port, ISocketCreator socketCreator)
        {
            // A fresh source is needed because a cancelled CancellationTokenSource cannot be
            // reset.
            _cancellationTokenSource = new CancellationTokenSource();
            _listenTask = StartListenerIntern(port, socketCreator, _cancellationTokenSource.Token);
        }

        private async Task<bool> StartListenerIntern(int port, ISocketCreator socketCreator,
                                          CancellationToken token)
        {
            try
            {
                // A second start while a listener is active returns false at once and leaves the
                // existing listener running.
                if (_listening && _tcpListener != null)
                {
                    // already listening
                    return false;
                }

                _tcpListener = new TcpListener(socketCreator, IPAddress.Any, port);
                _tcpListener.Start(1);

                while (!token.IsCancellationRequested)
                {
                    WriteToLog("Listening for devices on port " + port);

                    _listening = true;
                    // The token is only checked between accepts, so cancelling it does not
                    // interrupt an accept that is already waiting.
                    TcpClient tcpClient = await _tcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // Not awaited, so the loop returns to accepting straight away; the connection
                    // gets CancellationToken.None and is not ended by cancelling the listener.
                    ProcessClient(tcpClient, CancellationToken.None).NoWait();
                }

                return false;
            }
            catch (Exception)
            {
                // Any failure in setup or accepting ends the loop without logging, and the result
                // is false in every case.
                return false;
            }
            finally
            {
                _listening = false;
            }
        }

        public async Task Stop()
        {
            _cancellationTokenSource.Cancel();
            _tcpListener?.Stop();

            // The accept loop is awaited to its end before any client is told goodbye.
            await _listenTask.ConfigureAwait(false);

            // CopyClients takes a copy because Bye may raise disconnect handlers that remove entries
            // from _clients during the loop.
            foreach (var client in CopyClients())
                await client.Value.Bye(ByeReason.Reconnect).ConfigureAwait(false);
        }

        private async Task StartClientMonitoring(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The lists are copied under their locks, as connections come and go on other
                    // threads.
                    List<TlvClientComm> connections;
                    lock (_clientConnections)
                        connections = _clientConnections.ToList();
                    foreach (TlvClientComm client in connections)
                    {
                        // An interval of 0 means the connection is never timed out here.
                        if (client.KeepAliveinterval != 0)
                        {
                            // A connection counts as dead after 2.2 keep-alive intervals without a
                            // sign of life, e.g. an interval of 30 gives 66 seconds.
                            if ((DateTime.Now - client.LastSeen).TotalSeconds > client.KeepAliveinterval * 2.2)
                            {
                                WriteToLog("Disconnecting timed out client connection: " + client.TerminalId
                                                                                         + " but keeping client alive");
                                // Only the connection is dropped; the disconnect handler keeps the
                                // TlvClient unless the disconnect is proper, so the terminal can
                                // reconnect to the same client.
                                client.Disconnect(false);
                            }
                        }
                    }

                    foreach (var client in CopyClients())
                    {
                        // A terminal that reconnects within these ten seconds gets its old client
                        // back through UpdateComm in the OnConnected handler.
                        if (DateTime.Now - client.Value.LastCommSeen > TimeSpan.FromSeconds(10))
                        {
                            WriteToLog("Client has been offline too long, Disposing it: " + client.Value?.TerminalId);
                            // The entry is removed under the lock, but Dispose and the event run
                            // after it is released, so handlers never hold the lock.
                            lock (_clients)
                                _clients.Remove(client.Key);
                            client.Value.Dispose();
                            OnClientDisconnected?.Invoke(client.Value);
                        }
                    }

                    await Task.Delay((int)TimeSpan.FromSeconds(1).TotalMilliseconds).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // The whole loop sits inside the try, so one exception ends client monitoring for
                // good.
                WriteToLog("StartClientMonitoring exeption: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// A snapshot taken under the lock, so callers can iterate while other threads add or
        /// remove clients.
        /// </summary>
        private List<KeyValuePair<string, TlvClient>> CopyClients()
        {
            lock (_clients)
                return _clients.ToList();
        }

        /// <summary>
        /// The caller's file, member and line are filled in automatically and passed through with
        /// the message.
        /// </summary>
        private void WriteToLog(string message, Exception ex = null,
                                [CallerFilePath] string callerFilePath = null,
                                [CallerMemberName] string methodName = null,
                                [CallerLineNumber] int lineNumber = 0)
                                    => _onLogLine?.Invoke(message, ex, callerFilePath, methodName, lineNumber);

        private Task ProcessClient(TcpClient tcpClient, CancellationToken token)
        {
            WriteToLog("New connection received from " + tcpClient?.Client?.RemoteEndPoint);

            var clientComm = new TlvClientComm(tcpClient, _onLogLine);
            // Registered before receiving starts, so the monitor can time out a connection even
            // before it identifies itself.
            lock (_clientConnections)
                _clientConnections.Add(clientComm);
            clientComm.OnConnected += clientComm2 =>
                                      {
                                          string terminalId = clientComm2.TerminalId;
                                          TlvClient client;

                                          lock (_clients)
                                          {
                                              // A known terminal keeps its TlvClient and its
                                              // state; only the connection is replaced.
                                              if (_clients.ContainsKey(terminalId))
                                              {
                                                  //the device is alive
                                                  WriteToLog("Client " + terminalId + " still alive, reconnecting...");
                                                  _clients[terminalId].UpdateComm(clientComm2);
                                              }
                                              else
                                              {
                                                  //create new device
                                                  WriteToLog("Creating new client " + terminalId + "...");
                                                  _clients.Add(clientComm2.TerminalId, new TlvClient(clientComm2, _onLogLine));
                                              }

                                              // Read back inside the lock so both branches yield
                                              // the instance actually stored.
                                              client = _clients[terminalId];
                                          }

                                          // Raised outside the lock so subscribers can call back
                                          // into the manager.
                                          OnClientConnected?.Invoke(client);
                                      };

            clientComm.OnDisconnected += (clientComm2, proper) =>
                                         {
                                             try
                                             {
                                                 // Only a proper disconnect removes and disposes the
                                                 // client; a lost connection leaves it for a
                                                 // reconnect or the monitor's timeout.
                                                 if (proper)
                                                 {
                                                     WriteToLog("Client " + clientComm2.TerminalId + " disconnected");

                                                     TlvClient client;
                                                     lock (_clients)
                                                     {
                                                         if (_clients.TryGetValue(clientComm2.TerminalId, out client))
                                                             _clients.Remove(clientComm2.TerminalId);
                                                     }

                                                     if (client != null)
                                                     {
                                                         client.Dispose();
                                                         OnClientDisconnected?.Invoke(client);
                                                     }
                                                 }
                                                 else
                                                 {
                                                     WriteToLog("Client " + clientComm2.TerminalId + " lost connection");
                                                 }
                                             }
                                             catch (Exception ex)
                                             {
                                                 WriteToLog("clientComm.OnDisconnected exeption: " + ex.Message, ex);
                                             }

                                             // Outside the try, so the connection is removed from
                                             // the list even when the handling above throws.
                                             lock (_clientConnections)
                                                 _clientConnections.Remove(clientComm2);
                                         };

            // The receive task is returned, but the accept loop does not await it.
            return clientComm.ReceiveMessages(token);
        }
    }
}
