using System;

namespace MileDex.Exceptions
{
    /// <summary>
    /// Exception for controller commands.
    /// </summary>
    public class ControllerCommandException : ApplicationException
    {
        // Constructor

        public ControllerCommandException(string message)
                    : base(message)
        {}
    }
}
