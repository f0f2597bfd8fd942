using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.App
{
    /// <summary>
    /// The "read your code to the staff" flow against the support server: get a code for this
    /// machine, follow it until a staff member enters it, answer them, or withdraw or report it.
    /// Every failure comes out as <see cref="RemoteCodeException"/>, because the window starts
    /// these calls fire-and-forget and catches nothing else.
    /// </summary>
    internal sealed class RemoteCodeClient
    {
        private const string CodesPath = "/api/support/agent/codes";

        // The same budget as the join: a server that does not answer in this time is failing.
        private const int TimeoutMs = 15000;

        private readonly string _apiBaseUrl;
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(TimeoutMs) };

        public RemoteCodeClient(string apiBaseUrl)
        {
            _apiBaseUrl = (apiBaseUrl ?? string.Empty).TrimEnd('/');
        }

        public async Task<Code> CreateAsync(string deviceInstallationId, string label, CancellationToken cancellationToken)
        {
            var body = new JObject { ["deviceInstallationId"] = deviceInstallationId, ["label"] = label };
            var reply = await SendAsync(HttpMethod.Post, CodesPath, body, cancellationToken).ConfigureAwait(false);
            if (!reply.Ok) throw Refused(reply);
            var id = Text(reply.Json, "codeId");
            var secret = Text(reply.Json, "secret");
            var display = Text(reply.Json, "display");
            DateTime expires;
            if (id == null || secret == null || display == null
                || !DateTime.TryParse(Text(reply.Json, "expiresAt"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires))
            {
                throw Malformed();
            }
            return new Code(id, secret, display, expires);
        }

        public async Task CancelAsync(Code code, CancellationToken cancellationToken)
        {
            var reply = await SendAsync(HttpMethod.Post, ActionPath(code, "cancel"), Secret(code), cancellationToken).ConfigureAwait(false);
            if (!reply.Ok) throw Refused(reply);
        }

        public async Task ReportAsync(Code code, CancellationToken cancellationToken)
        {
            var reply = await SendAsync(HttpMethod.Post, ActionPath(code, "report"), Secret(code), cancellationToken).ConfigureAwait(false);
            if (!reply.Ok) throw Refused(reply);
        }

        /// <summary>
        /// A server that answers but no longer follows the code (gone, unknown) gives the status
        /// "gone", so the window stops waiting; only a failure it may retry is thrown.
        /// </summary>
        public async Task<State> StateAsync(Code code, CancellationToken cancellationToken)
        {
            var path = CodesPath + "/" + Uri.EscapeDataString(code.Id) + "?secret=" + Uri.EscapeDataString(code.Secret);
            var reply = await SendAsync(HttpMethod.Get, path, null, cancellationToken).ConfigureAwait(false);
            if (!reply.Ok)
            {
                if (reply.Transient) throw Refused(reply);
                return new State("gone", null, null);
            }
            var status = Text(reply.Json, "status");
            if (status == null) throw Malformed();
            var staff = reply.Json["staff"] as JObject;
            return new State(status, Text(staff, "name"), Text(staff, "org"));
        }

        /// <summary>The session code to join when the staff member is allowed in, or null when
        /// they were refused.</summary>
        public async Task<string> AnswerAsync(Code code, bool allow, CancellationToken cancellationToken)
        {
            var body = Secret(code);
            body["accept"] = allow;
            var reply = await SendAsync(HttpMethod.Post, ActionPath(code, "answer"), body, cancellationToken).ConfigureAwait(false);
            if (!reply.Ok) throw Refused(reply);
            var sessionCode = reply.Json["sessionCode"];
            if (sessionCode == null || sessionCode.Type == JTokenType.Null) return null;
            if (sessionCode.Type != JTokenType.String) throw Malformed();
            return sessionCode.Value<string>();
        }

        /// <summary>Who entered the code, as the customer should read it: "name – company".</summary>
        public static string WhoAsks(State state)
        {
            var name = string.IsNullOrWhiteSpace(state?.StaffName) ? "Nhân viên hỗ trợ" : state.StaffName.Trim();
            return string.IsNullOrWhiteSpace(state?.StaffOrg) ? name : name + " – " + state.StaffOrg.Trim();
        }

        private static string ActionPath(Code code, string action)
            => CodesPath + "/" + Uri.EscapeDataString(code.Id) + "/" + action;

        private static JObject Secret(Code code) => new JObject { ["secret"] = code.Secret };

        private async Task<Reply> SendAsync(HttpMethod method, string path, JObject body, CancellationToken cancellationToken)
        {
            try
            {
                using (var request = new HttpRequestMessage(method, _apiBaseUrl + path))
                {
                    if (body != null)
                        request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    using (var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        JObject json = null;
                        try
                        {
                            // Dates stay strings, so expiresAt is read the one way Code expects.
                            json = JsonConvert.DeserializeObject<JObject>(text,
                                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                        }
                        catch (JsonException) { }
                        var status = (int)response.StatusCode;
                        // A success without a body (204) is fine; one with a body must be a JSON object.
                        if (response.IsSuccessStatusCode && json == null && text.Trim().Length > 0) throw Malformed();
                        return new Reply(status, response.IsSuccessStatusCode, json ?? new JObject());
                    }
                }
            }
            catch (RemoteCodeException) { throw; }
            // The caller's own cancel stays a cancel; HttpClient's timeout also cancels, and is a
            // failure.
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (OperationCanceledException)
            {
                throw new RemoteCodeException("Máy chủ hỗ trợ không trả lời kịp.");
            }
            catch (Exception)
            {
                throw new RemoteCodeException("Không kết nối được máy chủ hỗ trợ.");
            }
        }

        private static RemoteCodeException Refused(Reply reply)
        {
            var error = Text(reply.Json, "error");
            return new RemoteCodeException(error ?? "Máy chủ hỗ trợ báo lỗi (HTTP " + reply.Status + ").");
        }

        private static RemoteCodeException Malformed()
            => new RemoteCodeException("Máy chủ hỗ trợ trả lời không đúng dạng.");

        private static string Text(JObject json, string name)
        {
            var token = json?[name];
            return token != null && token.Type == JTokenType.String ? token.Value<string>() : null;
        }

        private sealed class Reply
        {
            public Reply(int status, bool ok, JObject json)
            {
                Status = status;
                Ok = ok;
                Json = json;
            }

            public int Status { get; }
            public bool Ok { get; }
            public JObject Json { get; }

            // As for the join: 5xx, 408 and 429 are the server's passing trouble, anything else
            // is its answer.
            public bool Transient => Status >= 500 || Status == (int)HttpStatusCode.RequestTimeout || Status == 429;
        }

        /// <summary>One code shown on this machine, with what the client needs to follow it.</summary>
        public sealed class Code
        {
            public Code(string id, string secret, string display, DateTime expiresAtUtc)
            {
                Id = id;
                Secret = secret;
                Display = display;
                ExpiresAtUtc = expiresAtUtc;
            }

            public string Id { get; }
            public string Secret { get; }
            /// <summary>The code as it is read out, e.g. "482 913".</summary>
            public string Display { get; }
            public DateTime ExpiresAtUtc { get; }
        }

        /// <summary>Where a code stands: "waiting", "claimed" (with who claimed it), "expired",
        /// or anything else when it is gone.</summary>
        public sealed class State
        {
            public State(string status, string staffName, string staffOrg)
            {
                Status = status;
                StaffName = staffName;
                StaffOrg = staffOrg;
            }

            public string Status { get; }
            public string StaffName { get; }
            public string StaffOrg { get; }
        }

        public sealed class RemoteCodeException : Exception
        {
            public RemoteCodeException(string message) : base(message) { }
        }
    }
}
