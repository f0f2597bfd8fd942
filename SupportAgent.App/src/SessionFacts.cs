using System.Threading.Tasks;

namespace SupportAgent.App
{
    /// <summary>
    /// What the start-up work may ask of the window before a session starts (the no-session
    /// notice, the update offer); the window hands itself to that work as this.
    /// </summary>
    internal interface IStartupAsk
    {
        /// <summary>True when the customer wants the update now.</summary>
        Task<bool> OfferUpdateAsync(string version, string reason);

        Task ShowNoSessionAsync(string problem);
    }

    /// <summary>Where a session stands, as the window shows it.</summary>
    internal enum SessionPhase
    {
        Connecting,
        Live,
        Running,
    }

    /// <summary>The session's number and the link's round trip, for the window's meta row.</summary>
    internal sealed class SessionFacts
    {
        public SessionFacts(int? sessionId, int? latencyMs, bool connected)
        {
            SessionId = sessionId;
            LatencyMs = latencyMs;
            Connected = connected;
        }

        public int? SessionId { get; }
        public int? LatencyMs { get; }
        public bool Connected { get; }
    }
}
