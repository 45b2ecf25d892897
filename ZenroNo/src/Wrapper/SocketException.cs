namespace ZenroNo.Wrapper
{
    /// <summary>
    /// A socket error; ErrorCode is the native error number, 0 where none is known.
    /// </summary>
    public class SocketException : System.Exception
    {
        public SocketException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public SocketException(string message) : this(0, message)
        {
        }

        public int ErrorCode { get; }
    }
}
