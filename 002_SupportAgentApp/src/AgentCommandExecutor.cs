using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>Runs the server's commands on this machine.</summary>
    internal sealed class AgentCommandExecutor : SupportAgent.Core.ICommandExecutor
    {
        public AgentCommandExecutor(PowerShellRunner runner, SupportAgentConfig config) { }

        public Task<CommandExecution> ExecuteAsync(string command, JObject args, CancellationToken cancellationToken)
            => Task.FromResult(CommandExecution.Fail("UNKNOWN_ERROR", "Ứng dụng trên máy này chưa làm được lệnh " + command + "."));
    }
}
