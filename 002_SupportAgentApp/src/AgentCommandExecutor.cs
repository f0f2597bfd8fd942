using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace SupportAgent.App
{
    internal sealed class AgentCommandExecutor : SupportAgent.Core.ICommandExecutor
    {
        public AgentCommandExecutor(PowerShellRunner runner, SupportAgentConfig config) { }
        public Task<CommandExecution> ExecuteAsync(string command, JObject args, CancellationToken cancellationToken) { throw new NotImplementedException(); }
    }
}
