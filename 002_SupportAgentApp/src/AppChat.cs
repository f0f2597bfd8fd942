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
    internal sealed class AppChat
    {
        public AppChat() { }
        public void Attach(Func<string, CancellationToken, Task> send, string apiBaseUrl, Func<string> agentToken) { throw new NotImplementedException(); }
        public Task AskHistoryAsync(CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public void Handle(JObject frame) { throw new NotImplementedException(); }
    }
}
