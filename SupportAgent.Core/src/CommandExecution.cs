/*
 * Holds one command's immutable outcome, which can only be built through Ok or Fail because the
 * constructor is private; CommandRouter copies its fields into the RESULT frame and sends
 * "success" or "failed" depending on Success.
 */
namespace SupportAgent.Core
{
    using Newtonsoft.Json.Linq;

    /// <summary>The outcome of one executed command: either data on success, or an error code and message.</summary>
    public sealed class CommandExecution
    {
        private CommandExecution(bool success, JToken data, string errorCode, string errorMessage)
        {
            Success = success;
            Data = data;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public bool Success { get; }

        public JToken Data { get; }

        public string ErrorCode { get; }

        public string ErrorMessage { get; }

        public static CommandExecution Ok(JToken data) { return new CommandExecution(true, data, null, null); }

        /// <summary>
        /// Data stays null on failure, and Ok leaves both error fields null, so readers must check
        /// Success first.
        /// </summary>
        public static CommandExecution Fail(string errorCode, string errorMessage) { return new CommandExecution(false, null, errorCode, errorMessage); }
    }
}
