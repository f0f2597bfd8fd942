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
    internal sealed class RemoteCodeClient
    {
        public RemoteCodeClient(string apiBaseUrl) { }
        public Task<Code> CreateAsync(string deviceInstallationId, string label, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public Task CancelAsync(Code code, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public Task ReportAsync(Code code, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public Task<State> StateAsync(Code code, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public Task<string> AnswerAsync(Code code, bool allow, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public static string WhoAsks(State state) { throw new NotImplementedException(); }

        public sealed class Code
        {
        public string Display { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        }

        public sealed class State
        {
        public string Status { get; set; }
        }

        public sealed class RemoteCodeException : Exception
        {
            public RemoteCodeException(string message) : base(message) { }
        }
    }
}
