/*
 * Adapts a connected ISocket to System.IO.Stream: Read and Write pass straight to Receive and Send
 * and rewrap any failure other than IOException as IOException. The only state is _socket, which
 * Dispose clears before shutting the socket down, so a Read failing on another thread because of
 * that shutdown returns 0, end of stream, rather than throwing. Seeking, Length and Position are
 * unsupported, and Flush has nothing to do as Write sends at once.
 */
using System;
using System.IO;

namespace ZenroNo.Wrapper
{
    /// <summary>
    /// A stream over a connected ISocket. Closing it shuts the socket down, which ends a read
    /// that is waiting on another thread.
    /// </summary>
    public class NetworkStream : Stream
    {
        /// <summary>
        /// Null after Dispose; CanRead, CanWrite and the ObjectDisposedException checks in Read and
        /// Write test it.
        /// </summary>
        private ISocket _socket;

        public NetworkStream(ISocket socket)
        {
            _socket = socket ?? throw new ArgumentNullException(nameof(socket));
        }

        public override bool CanRead => _socket != null;
        public override bool CanWrite => _socket != null;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var socket = _socket ?? throw new ObjectDisposedException(nameof(NetworkStream));
            try
            {
                return socket.Receive(buffer, offset, count, SocketFlags.None);
            }
            catch (Exception e) when (!(e is IOException))
            {
                // Checks the field, not the local copy: null here means Dispose ran during the
                // receive, so the failure counts as end of stream.
                if (_socket == null)
                    return 0;
                throw new IOException(e.Message, e);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var socket = _socket ?? throw new ObjectDisposedException(nameof(NetworkStream));
            try
            {
                socket.Send(buffer, offset, count, SocketFlags.None);
            }
            catch (Exception e) when (!(e is IOException))
            {
                throw new IOException(e.Message, e);
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            var socket = _socket;
            _socket = null;
            if (socket != null)
            {
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                    // not connected any more
                }
                socket.Close();
            }
            base.Dispose(disposing);
        }
    }
}
