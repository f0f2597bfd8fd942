/*
 * Builds the text of each outgoing frame as compact single-line JSON whose "type" field names the
 * frame. Result and PromptAnswer add their optional fields only when those are set, so a receiver
 * finds them absent rather than null or empty. Ping is written as a literal string instead of
 * through a JObject.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// JSON frames the agent sends over the realtime support channel: ready,
    /// status, result, promptAnswer and ping.
    /// </summary>
    public static class AgentFrames
    {
        public static string Ready(string deviceInstallationId, JObject deviceInfo)
        {
            var raw = new JObject
            {
                ["type"] = "ready",
                ["deviceInstallationId"] = deviceInstallationId,
                ["deviceInfo"] = deviceInfo,
            };
            // Formatting.None keeps the frame on one line with no indentation.
            return raw.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string Status(int commandId, string status)
        {
            var raw = new JObject
            {
                ["type"] = "status",
                ["commandId"] = commandId,
                ["status"] = status,
            };
            return raw.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>Executed commands report a result — success or error alike.</summary>
        public static string Result(
            int commandId, bool success, string status, JToken data, string errorCode, string errorMessage)
        {
            // executedAt is stamped when the frame is built, as UTC in the round-trip "o" format.
            var raw = new JObject
            {
                ["type"] = "result",
                ["commandId"] = commandId,
                ["success"] = success,
                ["status"] = status,
                ["executedAt"] = DateTime.UtcNow.ToString("o"),
            };
            // A null data leaves the key out. An empty errorCode or errorMessage is dropped the
            // same way, so a successful result usually carries neither.
            if (data != null) raw["data"] = data;
            if (!string.IsNullOrEmpty(errorCode)) raw["errorCode"] = errorCode;
            if (!string.IsNullOrEmpty(errorMessage)) raw["errorMessage"] = errorMessage;
            return raw.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string PromptAnswer(string promptId, string answerId, string text, bool dismissed)
        {
            var raw = new JObject
            {
                ["type"] = "promptAnswer",
                ["promptId"] = promptId,
                ["dismissed"] = dismissed,
            };
            // answerId and text appear only when non-empty, so a dismissed prompt can send just
            // promptId and dismissed=true.
            if (!string.IsNullOrEmpty(answerId)) raw["answerId"] = answerId;
            if (!string.IsNullOrEmpty(text)) raw["text"] = text;
            return raw.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string Ping(int? rttMs = null)
        {
            // A missing or negative rttMs gives the bare ping. For example, 42 gives
            // {"type":"ping","rttMs":42} and -1 gives {"type":"ping"}.
            return rttMs.HasValue && rttMs.Value >= 0
                ? "{\"type\":\"ping\",\"rttMs\":" + rttMs.Value.ToString() + "}"
                : "{\"type\":\"ping\"}";
        }
    }
}
