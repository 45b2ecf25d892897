/*
 * Dispatches received TLV messages to callbacks registered per message type. On and One add
 * lasting or single-use entries to a list guarded by one lock, Off drops all entries for a type,
 * and ProcessMessage runs each entry matching the message's header type. WaitFor builds on One to
 * turn the next message of a type into a task, optionally bounded by a timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EFTServer.Comm.Tlv.Messages;
using EFTServer.Terminal;

namespace EFTServer.Comm.Tlv
{
    public class MessageHandler
    {
        private readonly object _messageHandlersLock = new object();
        private readonly List<MessageHandlerMessage> _messageHandlers;

        private readonly LogLineDelegate _onLogLine;

        public MessageHandler(LogLineDelegate onLogLine)
        {
            _onLogLine = onLogLine;
            _messageHandlers = new List<MessageHandlerMessage>();
        }

        /// <summary>
        /// The one-shot handler casts to T, so a message of another type throws inside
        /// ProcessMessage, where it is logged; the handler is already gone, so the wait then ends
        /// only by timeout or cancellation.
        /// </summary>
        public Task<T> WaitFor<T>(MessageType messageType, CancellationToken token, int timeoutInMs = 0) where T : ITlvMessage
        {
            var finished = new AsyncAutoResetEvent<T>();
            Action<ITlvMessage> handler = message =>
            {
                finished.Set((T) message);
            };
            One(messageType, handler);

            // A timeout of zero or less adds no timer, leaving only the caller's token; with 500,
            // a timer token fires after 500 ms and is linked with the caller's.
            var timeout = timeoutInMs > 0 ? new CancellationTokenSource(timeoutInMs) : null;
            var linked = timeout != null ? CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, token) : null;
            var ct = linked?.Token ?? token;

            // A wait that ends without the message (timeout or cancel) takes its handler out, and
            // the token sources end with the wait.
            var wait = finished.WaitOne(ct);
            // The continuation runs however the wait ends; after a delivered message the
            // single-use entry is already removed, so RemoveAll then matches nothing.
            wait.ContinueWith(_ =>
            {
                lock (_messageHandlersLock)
                {
                    _messageHandlers.RemoveAll(h => h.Handler == handler);
                }
                linked?.Dispose();
                timeout?.Dispose();
            });
            return wait;
        }

        public void On<T>(MessageType messageType, Action<T> action) where T : ITlvMessage
        {
            lock (_messageHandlersLock)
            {
                _messageHandlers.Add(new MessageHandlerMessage(messageType, message => action((T) message)));
            }
        }

        public void On(MessageType messageType, Action<ITlvMessage> message)
        {
            lock (_messageHandlersLock)
            {
                _messageHandlers.Add(new MessageHandlerMessage(messageType, message));
            }
        }

        /// <summary>
        /// Every entry of the type goes, including pending WaitFor handlers, whose waits then end
        /// only by timeout or cancellation.
        /// </summary>
        public void Off(MessageType messageType)
        {
            lock (_messageHandlersLock)
            {
                foreach (var m in _messageHandlers.Where(m => m.MessageType == messageType).ToList())
                {
                    _messageHandlers.Remove(m);
                }
            }
        }

        public void One(MessageType messageType, Action<ITlvMessage> message)
        {
            lock (_messageHandlersLock)
            {
                _messageHandlers.Add(new MessageHandlerMessage(messageType, message, true));
            }
        }

        public void ProcessMessage(ITlvMessage message)
        {
            try
            {
                //Grab handlers
                List<MessageHandlerMessage> handlers;
                lock (_messageHandlersLock)
                {
                    // Handlers are copied under the lock and run outside it, so a handler that
                    // calls On, Off or One does not change the list being iterated.
                    handlers = _messageHandlers.Where(h => h.MessageType == message.Header.MessageType).ToList();
                }

                foreach (var h in handlers)
                {
                    try
                    {
                        if (h.SingleUse)
                        {
                            // A single-use entry is removed before it runs, so it is gone even if
                            // the handler throws.
                            lock (_messageHandlersLock)
                            {
                                _messageHandlers.Remove(h);
                            }
                        }

                        h.Handler?.Invoke(message);
                    }
                    catch (Exception ex)
                    {
                        // A failing handler is logged and the rest still run; only failures
                        // outside the loop, such as a null message, are rethrown.
                        WriteToLog(ex.Message, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToLog(ex.Message, ex);
                throw;
            }
        }

        private void WriteToLog(string message, Exception ex = null, [CallerFilePath] string callerFilePath = null, [CallerMemberName] string methodName = null, [CallerLineNumber]int lineNumber = 0)
        {
            _onLogLine?.Invoke(message, ex, callerFilePath, methodName, lineNumber);
        }
    }

    /// <summary>
    /// Immutable pairing of a message type with its callback and whether it is removed after one
    /// call.
    /// </summary>
    public class MessageHandlerMessage
    {
        public MessageHandlerMessage(MessageType messageType, Action<ITlvMessage> handler, bool singleUse = false)
        {
            MessageType = messageType;
            Handler = handler;
            SingleUse = singleUse;
        }

        public bool SingleUse { get; }

        public Action<ITlvMessage> Handler { get; }

        public MessageType MessageType { get; }
    }
}
