using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SupportAgent.Core
{
    public sealed class PowerShellRunner
    {
        public Task<PowerShellResult> RunAsync(string script, int timeoutMs, IDictionary<string, string> environment = null, CancellationToken cancellationToken = default)
        { throw new NotImplementedException(); }

        public Task<bool> IsElevatedAsync() { throw new NotImplementedException(); }

        public Task RequireElevationAsync() { throw new NotImplementedException(); }
    }

    public sealed class PowerShellResult
    {
        public string Stdout { get; }
        public string Stderr { get; }
    }
}
