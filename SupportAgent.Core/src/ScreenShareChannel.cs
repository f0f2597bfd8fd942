/*
 * Binds the text and binary send delegates to one session cancellation token, so every send made
 * through this object, whether a screenState frame built by ScreenFrames.State, a prebuilt text
 * frame or a binary image frame, uses that token. The object holds no other state and forwards
 * each call directly, returning the delegate's task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// The screen share's WebSocket seam: the runtime sends through the
    /// SERVING socket's sender, bound to the session's token.
    /// </summary>
    public sealed class ScreenShareChannel
    {
        private readonly Func<string, CancellationToken, Task> _sendText;
        private readonly Func<byte[], CancellationToken, Task> _sendBinary;

        public ScreenShareChannel(Func<string, CancellationToken, Task> sendText,
                                  Func<byte[], CancellationToken, Task> sendBinary,
                                  CancellationToken sessionToken)
        {
            _sendText = sendText;
            _sendBinary = sendBinary;
            SessionToken = sessionToken;
        }

        public CancellationToken SessionToken { get; }
        public Task SendStateAsync(string state, JObject extra = null)
        { return _sendText(ScreenFrames.State(state, extra), SessionToken); }
        public Task SendTextAsync(string frame) { return _sendText(frame, SessionToken); }
        public Task SendFrameAsync(byte[] frame) { return _sendBinary(frame, SessionToken); }
    }
}
