using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SupportAgent.App
{
    /// <summary>The session's chat with the staff; this build keeps no messages.</summary>
    internal sealed class AppChat
    {
        public void Attach(Func<string, CancellationToken, Task> send, string apiBaseUrl, Func<string> agentToken) { }

        public Task AskHistoryAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public void Handle(JObject frame) { }
    }
}
