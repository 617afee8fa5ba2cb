using System;

namespace ConsoleUtilities
{
    /// <summary>
    /// Thrown when the command context encouters a problem with an argument in
    /// a command.
    /// </summary>
    [Serializable]
    public class CommandArgumentException : ArgumentException
    {
        /// <summary>
        /// Derives from ArgumentException, so handlers for ArgumentException also catch command
        /// errors.
        /// </summary>
        public CommandArgumentException() : base()
        {
        }

        public CommandArgumentException(string message) : base(message)
        {
        }

        public CommandArgumentException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
