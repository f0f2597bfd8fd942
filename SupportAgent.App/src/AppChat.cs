using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.App
{
    /// <summary>
    /// The session's chat with the staff: the messages so far, the staff's as they arrive and the
    /// customer's as they go out over the session's socket. One per window, reused by every
    /// session; the edge dock shows it.
    /// </summary>
    internal sealed class AppChat
    {
        private static readonly string HistoryRequest = new JObject { ["type"] = "chatHistoryRequest" }.ToString(Formatting.None);

        private readonly object _gate = new object();
        private readonly List<Message> _messages = new List<Message>();
        // Swapped by Attach as sessions start and end; each reader takes one copy, so a send in
        // flight keeps the sender it started with.
        private volatile Func<string, CancellationToken, Task> _send;

        /// <summary>The messages changed. Raised on whatever thread changed them: frames come in
        /// on the socket's thread.</summary>
        public event Action Changed;

        /// <summary>A copy, oldest first.</summary>
        public IReadOnlyList<Message> Messages
        {
            get { lock (_gate) return _messages.ToArray(); }
        }

        /// <summary>
        /// Binds the chat to a session's socket, or unbinds it with nulls. The history comes back
        /// as a <c>chatHistory</c> frame on that socket, so the server's HTTP route to the same
        /// history (the base address and the token) is not needed here.
        /// </summary>
        public void Attach(Func<string, CancellationToken, Task> send, string apiBaseUrl, Func<string> agentToken)
        {
            _send = send;
        }

        /// <summary>Asked after every (re)connect: what was said while the link was down
        /// arrives only with the history.</summary>
        public Task AskHistoryAsync(CancellationToken cancellationToken)
        {
            var send = _send;
            return send == null ? Task.CompletedTask : send(HistoryRequest, cancellationToken);
        }

        /// <summary>A <c>chatMessage</c> (one new message) or <c>chatHistory</c> (all of them) from
        /// the server.</summary>
        public void Handle(JObject frame)
        {
            var kind = frame.Value<string>("type");
            lock (_gate)
            {
                if (kind == "chatHistory")
                {
                    // The server's list is the whole session, the customer's own lines included,
                    // so it replaces what this side kept.
                    _messages.Clear();
                    if (frame["messages"] is JArray all)
                        foreach (var item in all)
                        {
                            var message = Message.Parse(item as JObject);
                            if (message != null) _messages.Add(message);
                        }
                }
                else if (kind == "chatMessage")
                {
                    var message = Message.Parse(frame["message"] as JObject);
                    if (message == null) return;
                    // A message that went into a history answer on its way here is not shown twice.
                    if (message.Id != null && _messages.Exists(m => m.Id == message.Id)) return;
                    _messages.Add(message);
                }
                else
                {
                    return;
                }
            }
            Changed?.Invoke();
        }

        /// <summary>Sends the customer's line and keeps it once it went out.</summary>
        public async Task SendAsync(string text, CancellationToken cancellationToken)
        {
            var send = _send;
            if (send == null) return;
            await send(new JObject { ["type"] = "chatMessage", ["text"] = text }.ToString(Formatting.None), cancellationToken).ConfigureAwait(false);
            lock (_gate) _messages.Add(new Message(null, Message.Customer, null, text, DateTime.Now));
            Changed?.Invoke();
        }

        /// <summary>Nothing is kept from one session to the next.</summary>
        public void Clear()
        {
            lock (_gate) _messages.Clear();
            Changed?.Invoke();
        }

        internal sealed class Message
        {
            public const string Customer = "customer";

            public Message(string id, string from, string name, string text, DateTime? at)
            {
                Id = id;
                From = from;
                Name = name;
                Text = text;
                At = at;
            }

            public string Id { get; }
            /// <summary><c>staff</c> or <c>customer</c>, as the server says.</summary>
            public string From { get; }
            public string Name { get; }
            public string Text { get; }
            /// <summary>Local time.</summary>
            public DateTime? At { get; }

            public bool FromCustomer => From == Customer;

            /// <summary>A message without text says nothing and is dropped.</summary>
            public static Message Parse(JObject raw)
            {
                var text = Str(raw?["text"]);
                if (string.IsNullOrEmpty(text)) return null;
                return new Message(Str(raw["id"]), Str(raw["from"]), Str(raw["name"]), text, Time(raw["at"]));
            }

            private static string Str(JToken token) => token?.Type == JTokenType.String ? token.Value<string>() : null;

            private static DateTime? Time(JToken token)
            {
                // Newtonsoft reads an ISO stamp into a date already; a string is one it did not
                // take for a date.
                if (token?.Type == JTokenType.Date) return token.Value<DateTime>().ToLocalTime();
                DateTime at;
                if (token?.Type == JTokenType.String && DateTime.TryParse(token.Value<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at))
                    return at.ToLocalTime();
                return null;
            }
        }
    }
}
