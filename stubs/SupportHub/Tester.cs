// Stands in for the Support Hub support server: the tester's lines, which play the staff's side
// (from the console or POST /tester). Each returns what the console prints.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SupportHub
{
    sealed partial class Hub
    {
        const string Help = @"lines (the frames go to the current session's agent):
  open                               open a session: its number, 6-digit code and invite token
  list                               the sessions and the read-out codes
  use <number>                       make that session the current one
  cmd <COMMAND> [params JSON]        command, e.g. cmd RUN_PRINTER_SETUP {""mode"":""setup""}
  cancel <commandId> [reason]        cancel a command
  ask <question>                     yes/no prompt
  choose <question> | <a> | <b> ...  prompt with options (ids o1, o2, ...)
  type <question>                    free-text prompt
  send <JSON>                        any frame as typed (screen, control, guideBar, focusSetup, ...)
  chat <text>                        chat message from the staff
  claim <code> [name [| org]]        a staff member enters a read-out code
  expire <code>                      make a read-out code expire now
  bye [reason]                       end the current session";

        public async Task<string> RunAsync(string line)
        {
            line = line.Trim();
            var space = line.IndexOf(' ');
            var verb = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "":
                    return "";
                case "help":
                    return Help;
                case "open":
                    lock (_sync)
                    {
                        var session = OpenLocked(null, null);
                        return $"session #{session.Number} open (current): code {session.Code}, invite {session.Invite}\n"
                            + $"start the agent with --api={_baseUrl} --code={session.Code}  (or --invite={session.Invite})";
                    }
                case "list":
                    return List();
                case "use":
                    lock (_sync)
                    {
                        var session = _sessions.FirstOrDefault(s => s.Number.ToString() == rest);
                        if (session == null) return "no session #" + rest;
                        _current = session;
                        return $"session #{session.Number} is current";
                    }
                case "cmd":
                    return await CommandAsync(rest);
                case "cancel":
                    return await CancelAsync(rest);
                case "ask":
                case "choose":
                case "type":
                    return await PromptAsync(verb, rest);
                case "send":
                    // Sent as typed, so a tester can also try frames the agent must survive.
                    return Wire.Parse(rest) == null ? "not JSON: " + rest : await SendAsync(rest);
                case "chat":
                    return await ChatAsync(rest);
                case "claim":
                case "expire":
                    return Code(verb, rest);
                case "bye":
                    return await ByeAsync(rest);
                default:
                    return $"unknown line '{verb}'; 'help' lists them";
            }
        }

        string List()
        {
            var text = new StringBuilder();
            lock (_sync)
            {
                foreach (var s in _sessions)
                {
                    text.AppendLine($"#{s.Number} code {s.Code}: {(s.Ended ? "ended" : s.Link != null ? "agent connected" : s.Token != null ? "joined, not connected" : "not joined")}"
                        + $", device {s.Device ?? "-"}{(s == _current ? " (current)" : "")}");
                }
                var now = DateTime.UtcNow;
                foreach (var c in _codes)
                {
                    text.AppendLine($"code {c.Display}: {c.Status(now)}{(c.StaffName == null ? "" : " by " + c.Who)}, device {c.Device ?? "-"} \"{c.Label}\", expires {c.ExpiresAt.ToLocalTime():HH:mm:ss}");
                }
            }
            return text.Length == 0 ? "no sessions and no codes yet" : text.ToString().TrimEnd();
        }

        async Task<string> CommandAsync(string rest)
        {
            var space = rest.IndexOf(' ');
            var name = space < 0 ? rest : rest.Substring(0, space);
            var json = space < 0 ? "{}" : rest.Substring(space + 1);
            if (name.Length == 0) return "cmd <COMMAND> [params JSON]";
            if (!(Wire.Parse(json) is JsonObject args)) return "params must be a JSON object: " + json;
            return await SendAsync(new JsonObject
            {
                ["type"] = "command",
                ["commandId"] = Interlocked.Increment(ref _nextCommand) - 1,
                ["command"] = name,
                ["params"] = args,
            });
        }

        async Task<string> CancelAsync(string rest)
        {
            var space = rest.IndexOf(' ');
            if (!int.TryParse(space < 0 ? rest : rest.Substring(0, space), out var id)) return "cancel <commandId> [reason]";
            var frame = new JsonObject { ["type"] = "cancel", ["commandId"] = id };
            if (space > 0) frame["reason"] = rest.Substring(space + 1).Trim();
            return await SendAsync(frame);
        }

        async Task<string> PromptAsync(string verb, string rest)
        {
            var parts = rest.Split('|').Select(p => p.Trim()).ToList();
            if (parts[0].Length == 0) return verb + " <question>" + (verb == "choose" ? " | <a> | <b> ..." : "");
            var frame = new JsonObject
            {
                ["type"] = "prompt",
                ["promptId"] = "q" + (Interlocked.Increment(ref _nextPrompt) - 1),
                ["text"] = verb == "choose" ? parts[0] : rest,
            };
            if (verb == "choose")
            {
                var labels = parts.Skip(1).Where(p => p.Length > 0).ToList();
                if (labels.Count == 0) return "choose <question> | <a> | <b> ...";
                frame["options"] = new JsonArray(labels.Select((label, i) => (JsonNode)new JsonObject { ["id"] = "o" + (i + 1), ["label"] = label }).ToArray());
            }
            if (verb == "type") frame["freeText"] = true;
            return await SendAsync(frame);
        }

        async Task<string> ChatAsync(string text)
        {
            if (text.Length == 0) return "chat <text>";
            JsonObject message;
            lock (_sync)
            {
                if (_current == null) return "no session: 'open' one first";
                message = ChatLine("staff", _current.Staff, text);
                // Kept even when no agent is connected: it then arrives with the history.
                _current.Chat.Add(message);
            }
            return await SendAsync(new JsonObject { ["type"] = "chatMessage", ["message"] = message.DeepClone() });
        }

        string Code(string verb, string rest)
        {
            var space = rest.IndexOf(' ');
            var digits = space < 0 ? rest : rest.Substring(0, space);
            lock (_sync)
            {
                var code = _codes.LastOrDefault(c => c.Code == digits);
                if (code == null) return "no read-out code " + digits;
                var status = code.Status(DateTime.UtcNow);
                if (status != "waiting") return $"code {code.Display} is {status}";
                if (verb == "expire")
                {
                    code.ExpiresAt = DateTime.UtcNow;
                    return $"code {code.Display} expired";
                }
                var who = (space < 0 ? "" : rest.Substring(space + 1)).Split('|').Select(p => p.Trim()).ToList();
                code.StaffName = who[0].Length == 0 ? "Nhân viên hỗ trợ" : who[0];
                code.StaffOrg = who.Count > 1 && who[1].Length > 0 ? who[1] : null;
                code.State = "claimed";
                return $"code {code.Display} claimed by {code.Who}; the agent asks its customer on its next poll";
            }
        }

        async Task<string> ByeAsync(string reason)
        {
            Session? session;
            lock (_sync)
            {
                session = _current;
                if (session == null) return "no session";
                if (session.Ended) return $"session #{session.Number} has already ended";
                // The code is used up and the token dead: a join again is refused with 410.
                session.Ended = true;
                session.Token = null;
            }
            var frame = new JsonObject { ["type"] = "bye" };
            if (reason.Length > 0) frame["reason"] = reason;
            return $"session #{session.Number} ended\n" + await SendAsync(frame);
        }

        Task<string> SendAsync(JsonObject frame) => SendAsync(Wire.Text(frame));

        async Task<string> SendAsync(string text)
        {
            Session? session;
            AgentLink? link;
            lock (_sync)
            {
                session = _current;
                link = session?.Link;
            }
            if (session == null) return "no session: 'open' one first";
            if (link == null) return $"session #{session.Number} has no agent connected; not sent: {text}";
            try
            {
                await link.SendAsync(text);
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return "not sent: " + e.Message;
            }
            return $"[#{session.Number} >] {text}";
        }
    }
}
