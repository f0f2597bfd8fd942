using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// Send/status frame kinds this core declares AND handles. Declaring a kind
    /// authorizes the cloud to request that frame; the sink exists so the agent
    /// can never declare what it cannot honour.
    /// </summary>
    public interface IAgentFrameSink
    {
        void Attach(Func<string, CancellationToken, Task> send);
        /// <summary>
        /// Returns whether the kind was taken; false lets the caller treat the frame as not handled
        /// here.
        /// </summary>
        bool Handle(string kind);
    }

    public interface ICommandExecutor
    {
        Task<CommandExecution> ExecuteAsync(string command, JObject args, CancellationToken cancellationToken);
    }

    public interface IConsentPrompt
    {
        /// <summary>
        /// True only when the customer agrees to run the labelled command.
        /// </summary>
        Task<bool> AskAsync(string command, string label, CancellationToken cancellationToken);
    }

    /// <summary>Desktop-only confirmations. The agent cannot show UI of its own.</summary>
    public interface ICustomerPrompt
    {
        Task<PromptReply> AskAsync(CustomerPrompt prompt, CancellationToken cancellationToken);
    }

    public interface IScreenShare
    {
        void Handle(ServerFrame frame, ScreenShareChannel channel);
        void StopAll(string reason);
    }

    public static class ResultStatus
    {
        /// <summary>
        /// These exact lowercase strings are the status values sent over the wire, so renaming them
        /// changes the protocol.
        /// </summary>
        public const string Success = "success";
        public const string Failed = "failed";
        public const string RequiresUserAction = "requires_user_action";
    }
}
