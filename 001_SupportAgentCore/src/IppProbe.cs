using System;
using System.Threading;
using System.Threading.Tasks;

namespace SupportAgent.Core
{
    public static class IppProbe
    {
        public static Task<IppInfo> ProbeAsync(string host, CancellationToken cancellationToken, int timeoutMs, int port)
        { throw new NotImplementedException(); }
    }

    public sealed class IppInfo
    {
        public string MakeAndModel { get; }
    }
}
