// Stands in for the Support Hub support server: support sessions and their join/redeem, the agent
// WebSocket, read-out codes and chat, as the agent (AgentConnection, SessionRunner, AgentForm) speaks them.
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SupportHub
{
    sealed class Session
    {
        public int Number;
        public string Code = "";
        public string Invite = "";
        /// <summary>The device the session belongs to: the first to join, or the one that created the read-out code.</summary>
        public string? Device;
        public string? Token;
        public bool Ended;
        /// <summary>The name staff chat lines carry.</summary>
        public string Staff = "Nhân viên hỗ trợ";
        public AgentLink? Link;
        public readonly List<JsonObject> Chat = new List<JsonObject>();
    }

    sealed class AgentLink
    {
        // A WebSocket takes one send at a time; the tester and the automatic replies share it.
        readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public AgentLink(WebSocket socket)
        {
            Socket = socket;
        }

        public WebSocket Socket { get; }

        public async Task SendAsync(string text)
        {
            await _gate.WaitAsync();
            try
            {
                await Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    /// <summary>A code the customer reads out to the staff (the agent's RemoteCodeClient side).</summary>
    sealed class ReadOutCode
    {
        public string Id = "";
        public string Code = "";
        public string Secret = "";
        public string? Device;
        public string? Label;
        public DateTime ExpiresAt;
        /// <summary>waiting, claimed, answered, refused, cancelled or reported.</summary>
        public string State = "waiting";
        public string? StaffName;
        public string? StaffOrg;

        public string Display => Code.Substring(0, 3) + " " + Code.Substring(3);

        public string Who => StaffOrg == null ? StaffName ?? "" : StaffName + " – " + StaffOrg;

        /// <summary>A code nobody answered in time expires, whether or not staff claimed it.</summary>
        public string Status(DateTime now) => (State == "waiting" || State == "claimed") && now >= ExpiresAt ? "expired" : State;
    }

    sealed partial class Hub
    {
        static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(10);

        readonly object _sync = new object();
        readonly List<Session> _sessions = new List<Session>();
        readonly List<ReadOutCode> _codes = new List<ReadOutCode>();
        readonly string _baseUrl;
        readonly string? _saveFrames;
        readonly TesterLog _log;
        Session? _current;
        int _nextSession = 1;
        int _nextCommand = 1;
        int _nextPrompt = 1;
        int _nextMessage = 1;
        int _nextImage;

        public Hub(string baseUrl, string? saveFrames, TesterLog log)
        {
            _baseUrl = baseUrl;
            _saveFrames = saveFrames;
            _log = log;
        }

        // ---- sessions: join and redeem ----

        Session OpenLocked(string? device, string? staff)
        {
            var session = new Session
            {
                Number = _nextSession++,
                Code = NewCodeLocked(),
                // The shape ProtocolUrl accepts in a support-hub:// invite.
                Invite = "sit_" + Wire.Hex(16),
                Device = device,
            };
            if (staff != null) session.Staff = staff;
            _sessions.Add(session);
            _current = session;
            return session;
        }

        /// <summary>Six digits no session or read-out code holds yet.</summary>
        string NewCodeLocked()
        {
            while (true)
            {
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
                if (!_sessions.Any(s => s.Code == code) && !_codes.Any(c => c.Code == code)) return code;
            }
        }

        /// <summary>POST join (field sessionCode) or redeem (field inviteToken).</summary>
        public async Task<IResult> JoinAsync(HttpRequest request, string field)
        {
            var body = await Wire.BodyAsync(request);
            var credential = Wire.Str(body, field);
            var device = Wire.Str(body, "deviceInstallationId");
            var route = field == "sessionCode" ? "join" : "redeem";
            // Any 4xx other than 408/429 ends the agent's session with the error text shown;
            // 5xx, 408 and 429 would make it retry.
            if (credential == null)
            {
                _log.Say($"[http] {route} refused: no {field} in {(body == null ? "a body that is not a JSON object" : Wire.Text(body))}");
                return Wire.Error(400, field == "sessionCode" ? "Thiếu mã phiên hỗ trợ." : "Thiếu link mời.");
            }
            lock (_sync)
            {
                var session = _sessions.FirstOrDefault(s => field == "sessionCode" ? s.Code == credential : s.Invite == credential);
                if (session == null)
                {
                    _log.Say($"[http] {route} refused: no session has {field} {credential}");
                    return Wire.Error(404, field == "sessionCode" ? "Mã không đúng hoặc đã hết hạn." : "Link mời không đúng hoặc đã hết hạn.");
                }
                if (session.Ended)
                {
                    _log.Say($"[#{session.Number}] {route} refused: the session has ended");
                    return Wire.Error(410, "Phiên hỗ trợ này đã kết thúc.");
                }
                // The same device may join again (the agent does after a refused token); another may not.
                if (session.Device != null && session.Device != device)
                {
                    _log.Say($"[#{session.Number}] {route} refused: used by device {session.Device}, asked by {device}");
                    return Wire.Error(403, "Mã này đã được dùng trên một máy khác.");
                }
                session.Device = device;
                session.Token = "agt_" + Wire.Hex(16);
                _log.Say($"[#{session.Number}] {route} by device {device} {(body?["deviceInfo"] is JsonNode info ? Wire.Text(info) : "{}")} → agentToken {session.Token}");
                return Wire.Json(new JsonObject { ["agentToken"] = session.Token });
            }
        }

        // ---- the agent WebSocket ----

        public async Task AgentSocketAsync(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            var token = context.Request.Query["token"].ToString();
            Session? session;
            lock (_sync)
            {
                session = _sessions.FirstOrDefault(s => s.Token != null && s.Token == token);
            }
            if (session == null)
            {
                // 401 makes the agent drop the token and join again at once (AgentConnection.TokenRefused).
                _log.Say($"[ws] refused token {token}: not a live session's");
                context.Response.StatusCode = 401;
                return;
            }
            var link = new AgentLink(await context.WebSockets.AcceptWebSocketAsync());
            lock (_sync)
            {
                session.Link = link;
            }
            _log.Say($"[#{session.Number}] agent connected");
            try
            {
                await PumpAsync(session, link);
            }
            catch (WebSocketException e)
            {
                // The agent's "disconnect" button aborts its socket without a close.
                _log.Say($"[#{session.Number}] socket dropped: {e.Message}");
            }
            finally
            {
                lock (_sync)
                {
                    // A reconnect may already have replaced this socket.
                    if (session.Link == link) session.Link = null;
                }
            }
        }

        async Task PumpAsync(Session session, AgentLink link)
        {
            var buffer = new byte[64 * 1024];
            using (var message = new MemoryStream())
            {
                while (true)
                {
                    var result = await link.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _log.Say($"[#{session.Number}] agent closed the socket ({(int?)result.CloseStatus} {result.CloseStatusDescription})");
                        try
                        {
                            await link.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        }
                        catch (WebSocketException)
                        {
                        }
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var bytes = message.ToArray();
                    message.SetLength(0);
                    if (result.MessageType == WebSocketMessageType.Binary) _log.Say($"[#{session.Number} <] " + Binary(session, bytes));
                    else await OnTextAsync(session, link, Encoding.UTF8.GetString(bytes));
                }
            }
        }

        async Task OnTextAsync(Session session, AgentLink link, string text)
        {
            _log.Say($"[#{session.Number} <] {text}");
            var frame = Wire.Parse(text) as JsonObject;
            if (frame == null)
            {
                _log.Say($"[#{session.Number}] (that frame is not a JSON object)");
                return;
            }
            switch (Wire.Str(frame, "type"))
            {
                case "ready":
                    // The agent sends ready on every new socket; the session's number comes back each time.
                    await SendShownAsync(session, link, new JsonObject { ["type"] = "hello", ["sessionId"] = session.Number });
                    break;
                case "ping":
                    await link.SendAsync("{\"type\":\"pong\"}");
                    break;
                case "chatMessage":
                    var said = Wire.Str(frame, "text");
                    if (said != null)
                    {
                        lock (_sync)
                        {
                            session.Chat.Add(ChatLine("customer", null, said));
                        }
                    }
                    break;
                case "chatHistoryRequest":
                    await SendShownAsync(session, link, History(session));
                    break;
            }
        }

        async Task SendShownAsync(Session session, AgentLink link, JsonObject frame)
        {
            var text = Wire.Text(frame);
            await link.SendAsync(text);
            _log.Say($"[#{session.Number} >] {text}");
        }

        /// <summary>Sums up a screen frame: 4-byte big-endian header length, JSON header, JPEG (ScreenFrameCodec).</summary>
        string Binary(Session session, byte[] frame)
        {
            var head = $"binary {frame.Length} bytes: ";
            var length = frame.Length < 4 ? -1 : (frame[0] << 24) | (frame[1] << 16) | (frame[2] << 8) | frame[3];
            if (length <= 0 || length > frame.Length - 4) return head + $"not a screen frame (header length {length})";
            var header = Encoding.UTF8.GetString(frame, 4, length);
            if (!(Wire.Parse(header) is JsonObject)) return head + "the header is not a JSON object: " + header;
            var start = 4 + length;
            var size = frame.Length - start;
            if (size == 0) return head + $"header {header}, no image";
            var summary = head + $"header {header}, image {size} bytes" + JpegSize(frame, start);
            if (_saveFrames != null)
            {
                var path = Path.Combine(_saveFrames, $"s{session.Number}-{Interlocked.Increment(ref _nextImage):D5}.jpg");
                File.WriteAllBytes(path, frame.AsSpan(start).ToArray());
                summary += " → " + path;
            }
            return summary;
        }

        /// <summary>The width and height of the JPEG's start-of-frame segment.</summary>
        static string JpegSize(byte[] b, int i)
        {
            if (b.Length < i + 4 || b[i] != 0xFF || b[i + 1] != 0xD8) return " (not a JPEG)";
            i += 2;
            while (i + 9 < b.Length && b[i] == 0xFF)
            {
                var marker = b[i + 1];
                if (marker == 0xFF)
                {
                    i++;
                    continue;
                }
                // SOF0..SOF15, less DHT (C4), JPG (C8) and DAC (CC), which share the range.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    return $" JPEG {(b[i + 7] << 8) | b[i + 8]}x{(b[i + 5] << 8) | b[i + 6]}";
                }
                i += 2 + ((b[i + 2] << 8) | b[i + 3]);
            }
            return " JPEG (size not found)";
        }

        // ---- chat ----

        JsonObject ChatLine(string from, string? name, string text)
        {
            var line = new JsonObject { ["id"] = "m" + _nextMessage++, ["from"] = from };
            if (name != null) line["name"] = name;
            line["text"] = text;
            line["at"] = Wire.Stamp(DateTime.UtcNow);
            return line;
        }

        JsonObject History(Session session)
        {
            lock (_sync)
            {
                return new JsonObject
                {
                    ["type"] = "chatHistory",
                    ["messages"] = new JsonArray(session.Chat.Select(m => (JsonNode)m.DeepClone()).ToArray()),
                };
            }
        }

        // ---- read-out codes (RemoteCodeClient) ----

        public async Task<IResult> CreateCodeAsync(HttpRequest request)
        {
            var body = await Wire.BodyAsync(request);
            if (body == null) return Wire.Error(400, "Yêu cầu lấy mã không đọc được.");
            lock (_sync)
            {
                var code = new ReadOutCode
                {
                    Id = "rc_" + Wire.Hex(8),
                    Code = NewCodeLocked(),
                    Secret = Wire.Hex(16),
                    Device = Wire.Str(body, "deviceInstallationId"),
                    Label = Wire.Str(body, "label"),
                    ExpiresAt = DateTime.UtcNow.Add(CodeLife),
                };
                _codes.Add(code);
                _log.Say($"[code {code.Display}] created for device {code.Device} \"{code.Label}\", expires {code.ExpiresAt.ToLocalTime():HH:mm:ss}; 'claim {code.Code} <name> | <org>' to enter it");
                return Wire.Json(new JsonObject
                {
                    ["codeId"] = code.Id,
                    ["code"] = code.Code,
                    ["display"] = code.Display,
                    ["expiresAt"] = Wire.Stamp(code.ExpiresAt),
                    ["secret"] = code.Secret,
                }, 201);
            }
        }

        public IResult CodeState(string codeId, string? secret)
        {
            lock (_sync)
            {
                var code = _codes.FirstOrDefault(c => c.Id == codeId);
                if (code == null) return Wire.Error(404, "Không có mã này.");
                if (code.Secret != secret) return Wire.Error(403, "Sai khoá của mã.");
                var status = code.Status(DateTime.UtcNow);
                var state = new JsonObject { ["status"] = status };
                if (status == "claimed")
                {
                    var staff = new JsonObject { ["name"] = code.StaffName };
                    if (code.StaffOrg != null) staff["org"] = code.StaffOrg;
                    state["staff"] = staff;
                }
                // Any status but these three is a code gone; the route says so with 410.
                return status == "waiting" || status == "claimed" || status == "expired" ? Wire.Json(state) : Wire.Error(410, Gone(status));
            }
        }

        static string Gone(string status) => status switch
        {
            "answered" => "Mã đã được dùng để mở phiên hỗ trợ.",
            "refused" => "Khách đã từ chối nhân viên nhập mã này.",
            "cancelled" => "Khách đã huỷ mã này.",
            "reported" => "Mã này đã bị khách báo cáo.",
            "expired" => "Mã đã hết hạn.",
            _ => "Chưa có nhân viên nào nhập mã này.",
        };

        /// <summary>POST answer, cancel or report, each with the code's secret in the body.</summary>
        public async Task<IResult> CodeActionAsync(string codeId, string action, HttpRequest request)
        {
            var body = await Wire.BodyAsync(request);
            lock (_sync)
            {
                var code = _codes.FirstOrDefault(c => c.Id == codeId);
                if (code == null) return Wire.Error(404, "Không có mã này.");
                if (code.Secret != Wire.Str(body, "secret")) return Wire.Error(403, "Sai khoá của mã.");
                var status = code.Status(DateTime.UtcNow);
                if (action == "report")
                {
                    _log.Say($"[code {code.Display}] REPORTED by the customer as a scam (was {status}{(code.StaffName == null ? "" : ", claimed by " + code.Who)})");
                    code.State = "reported";
                    return Results.NoContent();
                }
                if (status != "waiting" && status != "claimed") return Wire.Error(410, Gone(status));
                if (action == "cancel")
                {
                    code.State = "cancelled";
                    _log.Say($"[code {code.Display}] cancelled by the customer");
                    return Results.NoContent();
                }
                if (status != "claimed") return Wire.Error(409, Gone(status));
                if (!(body?["accept"] is JsonValue accept && accept.TryGetValue<bool>(out var yes) && yes))
                {
                    code.State = "refused";
                    _log.Say($"[code {code.Display}] the customer refused {code.Who}");
                    return Wire.Json(new JsonObject { ["sessionCode"] = null });
                }
                // The session is the code's device's alone, and its staff lines carry the claimer's name.
                var session = OpenLocked(code.Device, code.StaffName);
                code.State = "answered";
                _log.Say($"[code {code.Display}] the customer accepted {code.Who} → session #{session.Number}, code {session.Code} (current)");
                return Wire.Json(new JsonObject { ["sessionCode"] = session.Code });
            }
        }
    }
}
