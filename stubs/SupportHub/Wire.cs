// Stands in for the Support Hub support server: JSON helpers and the tester's log.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SupportHub
{
    static class Wire
    {
        // Vietnamese text stays readable on the console and in the log instead of \uXXXX escapes.
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static string Text(JsonNode node) => node.ToJsonString(Options);

        public static IResult Json(JsonNode node, int status = 200)
            => Results.Text(Text(node), "application/json; charset=utf-8", Encoding.UTF8, status);

        /// <summary>The agent reads a refusal's reason from the JSON string <c>error</c>.</summary>
        public static IResult Error(int status, string error) => Json(new JsonObject { ["error"] = error }, status);

        public static async Task<string> TextAsync(HttpRequest request)
        {
            using (var reader = new StreamReader(request.Body, Encoding.UTF8))
            {
                return (await reader.ReadToEndAsync()).Trim();
            }
        }

        /// <summary>The request body as a JSON object, or null when it is not one.</summary>
        public static async Task<JsonObject?> BodyAsync(HttpRequest request) => Parse(await TextAsync(request)) as JsonObject;

        public static JsonNode? Parse(string text)
        {
            try
            {
                return JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>A string member, or null when it is missing or not a JSON string.</summary>
        public static string? Str(JsonNode? node, string name)
            => node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        public static string? Str(JsonNode? node)
            => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        /// <summary>An integer member within Int32, or null.</summary>
        public static int? Int(JsonNode? node, string name)
            => node is JsonObject o && o[name] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<int>(out var i) ? i : null;

        public static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

        public static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Everything the stand-in prints, kept so GET /tester/log can return it.</summary>
    sealed class TesterLog
    {
        readonly List<string> _lines = new List<string>();

        /// <summary>Prints to stdout and keeps it.</summary>
        public void Say(string text)
        {
            lock (_lines)
            {
                var stamped = DateTime.Now.ToString("HH:mm:ss ") + text.Replace("\n", "\n         ");
                Console.WriteLine(stamped);
                _lines.AddRange(stamped.Split('\n'));
            }
        }

        /// <summary>Keeps it without printing: the console already shows what the tester typed.</summary>
        public void Note(string text)
        {
            lock (_lines)
            {
                _lines.Add(DateTime.Now.ToString("HH:mm:ss ") + text);
            }
        }

        public (string Text, int Next) Since(int from)
        {
            lock (_lines)
            {
                var lines = _lines.Skip(Math.Max(0, from)).ToList();
                return (string.Concat(lines.Select(l => l + "\n")), _lines.Count);
            }
        }
    }
}
