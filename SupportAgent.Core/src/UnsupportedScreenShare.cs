namespace SupportAgent.Core
{
    /// <summary>
    /// The screen-share behaviour for agents with no capture backend. A start
    /// request, a control request and an element request are answered at once
    /// as unsupported instead of being left to time out.
    /// </summary>
    public sealed class UnsupportedScreenShare : IScreenShare
    {
        public void Handle(ServerFrame frame, ScreenShareChannel channel)
        {
            switch (frame.Kind)
            {
                case "screenStart":
                    // Answering at once keeps the technician's side from waiting on a timeout.
                    channel.SendStateAsync("unsupported");
                    break;
                case "controlRequest":
                    channel.SendTextAsync(ControlFrames.State("unsupported"));
                    break;
                case "screenElements":
                    var requestId = ScreenElements.RequestIdOf(frame.Raw);
                    // Without a request id there is nothing to correlate an error with, so no
                    // reply is sent.
                    if (requestId != null)
                        channel.SendTextAsync(ScreenElements.Error(
                            requestId, "not_sharing"));
                    break;
            }
        }

        /// <summary>
        /// Nothing is ever started here, so there is nothing to stop.
        /// </summary>
        public void StopAll(string reason)
        {
        }
    }
}
