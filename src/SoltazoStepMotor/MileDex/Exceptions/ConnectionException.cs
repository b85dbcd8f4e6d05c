using System;

namespace MileDex.Exceptions
{
    /// <summary>
    /// Exception for connection errors. Serial port can't open, can't close.
    /// </summary>
    public class ConnectionException : ApplicationException
    {
        // Constructor

        public ConnectionException(string message)
                    : base(message)
        {}
    }
}
