using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;

namespace SupportAgent.Core {
    /// <summary>Nối tới Support Hub AI và phiên hỗ trợ, tự nối lại khi mạng chập chờn.</summary>
    public sealed class AgentConnection : IDisposable {
        /// <summary>Khoảng cách tối đa giữa hai lần ping đo RTT, ms.</summary>
        public const int RttPingMs = 5000;

        // Monotonic, không phải DateTime.UtcNow: đồng hồ máy khách nhảy (NTP, đổi múi giờ) là RTT âm hoặc dương vài nghìn giây.
        static readonly Stopwatch PingClock = Stopwatch.StartNew();

        /// <summary>Xử lý một khung máy chủ gửi tới.</summary>
        public delegate Task FrameHandler(ServerFrame frame, CancellationToken cancellationToken);

        readonly SupportAgentConfig _config;
        readonly HttpClient _http;
        volatile bool _disposed;
        /// <summary>Máy chủ đã bảo phiên xong thì đừng nối lại.</summary>
        volatile bool _endedByServer;
        readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        ClientWebSocket _socket;
        string _agentToken;
        long _pingSentAt = -1;

        /// <summary><c>agentToken</c> hiện tại của phiên; <c>null</c> khi chưa tham gia phiên.</summary>
        public string AgentToken => _agentToken;

        public AgentConnection(SupportAgentConfig config) {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(config.ConnectionTimeoutMs) };
        }

        public event Action<string> StatusChanged;
        public event Action<string> Ended;
        /// <summary>Đường WebSocket vừa đóng, kể cả khi chưa nối xong.</summary>
        public event Action Disconnected;
        public event FrameHandler FrameReceived;

        public bool IsConnected { get; private set; }
        /// <summary>Khung <c>hello</c> mới nhất từ máy chủ.</summary>
        public JObject Hello { get; private set; }
        /// <summary>RTT WebSocket gần nhất, ms. <c>null</c> tới ping đầu tiên, hoặc khi đã ngắt — phiên không liên lạc được thì đừng giả vờ là số.</summary>
        public int? LatencyMs { get; private set; }
        /// <summary><c>hello</c>/<c>pong</c> vừa tới.</summary>
        public event Action FactsChanged;

        /// <summary>
        /// There is one loop per connection. It joins only when it holds no token, and otherwise
        /// reconnects with the existing token.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken) {
            var attempt = 0;
            while (!cancellationToken.IsCancellationRequested) {
                try {
                    // The token survives reconnects, so a dropped socket rejoins the same session
                    // instead of creating a new one.
                    if (_agentToken == null) {
                        StatusChanged?.Invoke("Đang kết nối tới máy chủ hỗ trợ…");
                        _agentToken = await JoinAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else {
                        StatusChanged?.Invoke("Đang nối lại vào phiên hỗ trợ…");
                    }

                    var connected = false;
                    try {
                        // The callback flips connected only after the socket opens, so the backoff
                        // reset below applies only to attempts that actually reached the server.
                        await ConnectAndPumpAsync(_agentToken, cancellationToken, () => connected = true).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException) && TokenRefused(ex)) {
                        // Máy chủ không còn nhận token cũ — bỏ token, tham gia phiên mới.
                        _agentToken = null;
                        // Skips the backoff delay, so a fresh join follows immediately after a
                        // refused token.
                        continue;
                    }

                    // After a server "bye" the loop must stop, or it would reconnect into a
                    // finished session.
                    if (_endedByServer) break;
                    if (connected) attempt = 0; // phiên ngắn vẫn phải nối lại nhanh, không được rơi vào backoff cả phút
                }
                // An HttpClient timeout is an OperationCanceledException too; only the caller's
                // cancel stops the loop, a timeout backs off and tries again.
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                    break;
                }
                catch (JoinRefusedException ex) {
                    Ended?.Invoke(ex.Message);
                    break;
                }
                catch (Exception ex) {
                    StatusChanged?.Invoke("Mất kết nối: " + ex.Message);
                }

                if (cancellationToken.IsCancellationRequested) return;
                // Attempts beyond the table reuse its last entry. With a table of {1000, 5000,
                // 30000}, attempt 7 waits 30000 ms. An empty table would throw here.
                var delay = _config.ReconnectBackoffMs[Math.Min(attempt, _config.ReconnectBackoffMs.Count - 1)];
                attempt++;
                StatusChanged?.Invoke($"Sẽ thử lại sau {delay / 1000} giây…");
                try {
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) {
                    break;
                }
            }
        }

        async Task<string> JoinAsync(CancellationToken cancellationToken) {
            using (var request = new HttpRequestMessage(HttpMethod.Post, _config.ApiBaseUrl + _config.JoinPath)) {
                request.Content = new StringContent(_config.JoinBodyJson(), Encoding.UTF8, "application/json");
                using (var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false)) {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    JObject json = null;
                    try {
                        json = JObject.Parse(body);
                    }
                    catch (JsonException) {
                        // không parse được thì trả lời chung theo mã trạng thái
                    }

                    // Takes the token only if it is a JSON string, so a number or object in that
                    // field counts as missing.
                    var agentToken = json?["agentToken"]?.Type == JTokenType.String ? json["agentToken"].Value<string>() : null;
                    // A 2xx response without a usable token falls through and is treated as a
                    // refusal.
                    if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(agentToken)) return agentToken;

                    var error = json?["error"]?.Type == JTokenType.String ? json["error"].Value<string>() : null;
                    var httpStatus = (int)response.StatusCode;
                    // 5xx, 408, 429 là lỗi tạm — backoff rồi nối lại. Còn lại là câu trả lời thật.
                    if (httpStatus >= 500 || httpStatus == (int)HttpStatusCode.RequestTimeout || httpStatus == 429) {
                        throw new HttpRequestException($"Máy chủ đang bận hoặc khởi động lại (HTTP {httpStatus}).");
                    }
                    throw new JoinRefusedException(string.IsNullOrEmpty(error)
                        ? $"Không thể tham gia phiên hỗ trợ (HTTP {httpStatus})."
                        : error);
                }
            }
        }

        sealed class JoinRefusedException : Exception {
            public JoinRefusedException(string message) : base(message) { }
        }

        async Task ConnectAndPumpAsync(string agentToken, CancellationToken cancellationToken, Action opened = null) {
            var socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = TimeSpan.FromMilliseconds(_config.HeartbeatMs);
            // SendCoreAsync reads _socket, so publishing it here lets the Ready frame and the
            // heartbeat reach this socket.
            _socket = socket;
            var sendGate = _sendGate;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                try {
                    await socket.ConnectAsync(new Uri(_config.WebSocketUrl(agentToken)), linked.Token).ConfigureAwait(false);
                    // IsConnected is set only after ConnectAsync succeeds. The finally block
                    // clears it even if the connect throws.
                    IsConnected = true;
                    opened?.Invoke();
                    StatusChanged?.Invoke("Đã kết nối. Máy này đang trong phiên hỗ trợ.");

                    // Ready is the first frame sent on each new socket, before the heartbeat
                    // starts.
                    await SendAsync(AgentFrames.Ready(_config.DeviceInstallationId, _config.DeviceInfo), sendGate, linked.Token).ConfigureAwait(false);
                    var heartbeat = HeartbeatAsync(sendGate, linked.Token);
                    try {
                        await ReceiveLoopAsync(socket, sendGate, linked.Token).ConfigureAwait(false);
                    }
                    finally {
                        // Cancelling the linked token stops the heartbeat when the receive loop
                        // ends for any reason. The outer token stays untouched, so RunAsync can
                        // still reconnect.
                        linked.Cancel();
                        try { await heartbeat.ConfigureAwait(false); } catch (OperationCanceledException) { }
                    }
                }
                finally {
                    IsConnected = false;
                    // Clearing _socket before disposal makes later sends return early instead of
                    // touching a dead socket.
                    _socket = null;
                    // Latency is reset to null on disconnect, so a stale RTT is never shown while
                    // the link is down.
                    LatencyMs = null;
                    // Clearing the pending ping stops a pong from a later socket from being
                    // measured against this socket's ping.
                    Interlocked.Exchange(ref _pingSentAt, -1);
                    // Disconnected fires on every exit path, including a failed connect. Handler
                    // exceptions are swallowed so cleanup continues.
                    try { Disconnected?.Invoke(); } catch (Exception) { }
                    if (socket.State == WebSocketState.Open) {
                        // The close uses CancellationToken.None because the linked token is
                        // already cancelled at this point.
                        try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false); } catch (Exception) { }
                    }
                    socket.Dispose();
                }
            }
        }

        void RaiseFacts() {
            try { FactsChanged?.Invoke(); } catch (Exception) { }
        }

        async Task ReceiveLoopAsync(ClientWebSocket socket, SemaphoreSlim sendGate, CancellationToken cancellationToken) {
            var buffer = new byte[16 * 1024];
            var decoder = Encoding.UTF8.GetDecoder();
            // Sized for the worst case, so one buffer of bytes always fits after decoding.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            var message = new StringBuilder();
            while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open) {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return;
                // The stateful decoder keeps a multibyte UTF-8 character that is split across
                // fragments. It flushes only when EndOfMessage is set.
                var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                message.Append(chars, 0, charCount);
                if (!result.EndOfMessage) continue;

                var text = message.ToString();
                message.Clear();
                var frame = ServerFrame.TryParse(text);
                // Unparseable frames are dropped without ending the connection.
                if (frame == null) continue;

                switch (frame.Kind) {
                    case "hello":
                        Hello = frame.Raw;
                        RaiseFacts();
                        break;
                    case "pong": {
                        // The exchange consumes the pending ping, so a duplicate pong is measured
                        // only once.
                        var sent = Interlocked.Exchange(ref _pingSentAt, -1);
                        if (sent < 0) break; // pong không có ping nào chờ: không bơm RTT giả
                        // RTT is capped at 60000 ms, so a very late pong cannot overflow the int
                        // or show an absurd figure.
                        LatencyMs = (int)Math.Min(60000, PingClock.ElapsedMilliseconds - sent);
                        RaiseFacts();
                        break;
                    }
                    case "bye":
                        _endedByServer = true;
                        Ended?.Invoke(frame.Reason ?? "Phiên hỗ trợ đã kết thúc.");
                        return;
                    default:
                        var handler = FrameReceived;
                        // The handler is awaited inline, so no further frame is read until it
                        // finishes. A slow handler also delays pong handling.
                        if (handler != null) await handler(frame, cancellationToken).ConfigureAwait(false);
                        break;
                }
            }
        }

        async Task HeartbeatAsync(SemaphoreSlim sendGate, CancellationToken cancellationToken) {
            var first = true;
            while (!cancellationToken.IsCancellationRequested) {
                // Ping đầu tiên đi sớm, để có RTT mà hiện ngay.
                await Task.Delay(first ? Math.Min(1000, _config.HeartbeatMs) : Math.Min(_config.HeartbeatMs, RttPingMs), cancellationToken).ConfigureAwait(false);
                first = false;
                // The send time is recorded before sending, so a fast pong always finds it.
                Interlocked.Exchange(ref _pingSentAt, PingClock.ElapsedMilliseconds);
                // The last RTT is reported only when positive. A null or 0 value sends none.
                await SendAsync(AgentFrames.Ping(LatencyMs > 0 ? LatencyMs : (int?)null), sendGate, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>Khung văn bản lên đường tín hiệu, qua gate người gọi truyền vào.</summary>
        public Task SendAsync(string frame, SemaphoreSlim sendGate, CancellationToken cancellationToken)
            => SendCoreAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, sendGate, cancellationToken);

        async Task SendCoreAsync(ArraySegment<byte> bytes, WebSocketMessageType type, SemaphoreSlim sendGate, CancellationToken cancellationToken) {
            var socket = _socket;
            // Sends are silently dropped while no socket is open or after Dispose, so callers need
            // not check state.
            if (_disposed || socket == null || socket.State != WebSocketState.Open) return;
            try {
                await sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (ObjectDisposedException) {
                return;
            }
            try {
                // ClientWebSocket allows only one send at a time, which is why every send goes
                // through the gate.
                await socket.SendAsync(bytes, type, endOfMessage: true, cancellationToken).ConfigureAwait(false);
            }
            finally {
                try { sendGate.Release(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>Khung văn bản lên đường tín hiệu, dùng chung gate với ping — một luồng, một gate.</summary>
        public Task SendFrameAsync(string frame, CancellationToken cancellationToken)
            => SendAsync(frame, _sendGate, cancellationToken);

        /// <summary>Khung hình nhị phân lên đường tín hiệu.</summary>
        public Task SendBinaryAsync(byte[] data, CancellationToken cancellationToken)
            => SendCoreAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, _sendGate, cancellationToken);

        public void Dispose() {
            // The flag is set first, so new sends bail out before the gate is disposed below.
            _disposed = true;
            try { _socket?.Dispose(); }
            catch (Exception) { }
            _sendGate.Dispose();
            _http.Dispose();
        }

        /// <summary>Máy chủ từ chối token cũ thì bỏ token, tham gia lại chứ đừng nối lại token đã phế.</summary>
        public static bool TokenRefused(Exception ex) {
            for (var current = ex; current != null; current = current.InnerException) {
                // The first exception in the chain that carries an HTTP response decides the
                // result, even if an inner exception mentions a refusal status.
                if (current is WebException web && web.Response is HttpWebResponse response) {
                    switch ((int)response.StatusCode) {
                        case 401:
                        case 403:
                        case 404:
                        case 410:
                            return true;
                        default:
                            return false;
                    }
                }
                // WebSocketException & co. không mang response, chỉ có "The server returned status code '404'".
                var message = current.Message ?? "";
                // Both quote and parenthesis forms are matched because different exception
                // messages format the status code differently.
                if (message.Contains("'401'") || message.Contains("'403'") || message.Contains("'404'") || message.Contains("'410'")
                    || message.Contains("(401)") || message.Contains("(403)") || message.Contains("(404)") || message.Contains("(410)")) {
                    return true;
                }
            }
            return false;
        }
    }
}
