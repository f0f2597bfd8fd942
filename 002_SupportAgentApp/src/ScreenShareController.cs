using System;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>The session's screen share. This machine has no capture yet, so every request
    /// is answered as unsupported at once rather than left to time out.</summary>
    internal sealed class ScreenShareController : IScreenShare
    {
        private readonly UnsupportedScreenShare _unsupported = new UnsupportedScreenShare();

        public ScreenShareController(Action<string> log, Action<bool> onSharing) { }

        /// <summary>The customer already allowed the screen when they let this staff member in.</summary>
        public bool ScreenApproved { get; set; }

        public void Handle(ServerFrame frame, ScreenShareChannel channel) => _unsupported.Handle(frame, channel);

        public void StopAll(string reason) => _unsupported.StopAll(reason);
    }
}
