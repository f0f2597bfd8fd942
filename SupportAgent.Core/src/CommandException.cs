using System;

namespace SupportAgent.Core
{
    /// <summary>A command that failed, with the error code the router reports for it.</summary>
    public sealed class CommandException : Exception
    {
        public CommandException(string message, string failureReason)
            : base(message)
        {
            ErrorCode = failureReason;
        }

        public string ErrorCode { get; }
    }
}
