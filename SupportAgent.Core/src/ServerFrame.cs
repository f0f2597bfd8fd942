/*
 * Decodes one incoming JSON text through TryParse. It returns null for blank input, malformed
 * JSON, a root that is not an object, or an object without "type". The private constructor then
 * copies each known field with strict type checks: a field of the wrong JSON type reads as null, 0
 * or false instead of being converted. Callers use Kind to tell command frames from consent frames
 * and then read the matching fields.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// A frame decoded from the server's JSON envelope: command frames carry
    /// commandId/command/params/timeoutMs; consent frames carry promptId/text
    /// (and requiresConsent/reason). The original JSON is kept as Raw.
    /// </summary>
    public sealed class ServerFrame
    {
        private ServerFrame(JObject raw)
        {
            Raw = raw;
            // Kind falls back to "" when type is present but not a string, as in {"type":5}, so it
            // is never null.
            Kind = ReadString(raw, "type") ?? "";
            CommandId = ReadInt(raw, "commandId");
            Command = ReadString(raw, "command");
            TimeoutMs = ReadInt(raw, "timeoutMs");
            RequiresConsent = ReadBool(raw, "requiresConsent");
            Reason = ReadString(raw, "reason");
            PromptId = ReadString(raw, "promptId");
            Text = ReadString(raw, "text");
            // Params is an empty object when params is missing or not an object, so callers can
            // index it without a null check.
            Params = raw["params"] as JObject ?? new JObject();
        }

        public JObject Raw { get; }
        public string Kind { get; }
        public int CommandId { get; }
        public string Command { get; }
        public JObject Params { get; }
        public int TimeoutMs { get; }
        public bool RequiresConsent { get; }
        public string Reason { get; }
        public string PromptId { get; }
        public string Text { get; }

        public static ServerFrame TryParse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // The type key only has to exist here; any JSON type passes this check.
                if (!(JToken.Parse(json) is JObject raw) || raw["type"] == null) return null;
                return new ServerFrame(raw);
            }
            catch (JsonException)
            {
                // Malformed JSON surfaces as JsonException and becomes null, the same as any other
                // rejected input.
                return null;
            }
        }

        private static string ReadString(JObject source, string name)
        {
            JToken token = source[name];
            return token != null && token.Type == JTokenType.String ? token.Value<string>() : null;
        }

        private static int ReadInt(JObject source, string name)
        {
            JToken token = source[name];
            // Only a JSON integer counts. A string "5000" or a float 5000.0 reads as 0.
            return token != null && token.Type == JTokenType.Integer ? token.Value<int>() : 0;
        }

        private static bool ReadBool(JObject source, string name)
        {
            JToken token = source[name];
            // Only a JSON true gives true; the string "true" or the number 1 gives false.
            return token != null && token.Type == JTokenType.Boolean && token.Value<bool>();
        }
    }
}
