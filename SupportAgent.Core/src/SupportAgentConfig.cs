/*
 * Builds the agent's connection settings from command-line arguments and the SUPPORT_API_BASE
 * variable. FromArgs parses the arguments and passes them to the constructor, which normalizes
 * them. Validate returns the first problem as a message, or null. JoinPath, JoinBodyJson and
 * WebSocketUrl then derive the join request and the socket address. An invite token takes
 * precedence over a session code, so the path and the body agree on which credential is sent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public sealed class SupportAgentConfig
    {
        public const string DefaultApiBaseUrl = "https://api.helpdesk-service.example";

        public SupportAgentConfig(
            string apiBaseUrl,
            string sessionCode,
            string inviteToken,
            string deviceInstallationId,
            JObject deviceInfo)
        {
            // Trailing slashes are trimmed so that paths can be appended with a single slash. A
            // null base becomes the empty string, which ValidateApiBaseUrl reports as missing.
            ApiBaseUrl = (apiBaseUrl ?? string.Empty).TrimEnd('/');
            // Blank codes and tokens become null, so the later null checks are the only emptiness
            // test needed. For example, --code= with no value counts as absent.
            SessionCode = string.IsNullOrWhiteSpace(sessionCode) ? null : sessionCode.Trim();
            InviteToken = string.IsNullOrWhiteSpace(inviteToken) ? null : inviteToken.Trim();
            DeviceInstallationId = deviceInstallationId;
            DeviceInfo = deviceInfo ?? new JObject();
        }

        public string ApiBaseUrl { get; }
        public string SessionCode { get; }
        public string InviteToken { get; }
        public string DeviceInstallationId { get; }
        public JObject DeviceInfo { get; }

        // Arguments that were neither flags nor a URL. Recorded rather than
        // silently ignored so a typo doesn't leave the user wondering why
        // auto-connect doesn't work.
        public IReadOnlyList<string> UnknownArguments { get; private set; } = Array.Empty<string>();

        public int ConnectionTimeoutMs { get; set; } = 15_000;
        public int HeartbeatMs { get; set; } = 25_000;

        // The web client stops retrying at 1-5s; mirror that.
        public IReadOnlyList<int> ReconnectBackoffMs { get; set; } = new[] { 1_000, 2_000, 3_000, 5_000 };

        public string JoinPath => InviteToken != null ? "/api/support/agent/redeem" : "/api/support/agent/join";

        public string ValidateApiBaseUrl()
        {
            if (string.IsNullOrEmpty(ApiBaseUrl)) return "Thiếu địa chỉ máy chủ (--api).";
            if (!ApiBaseUrl.StartsWith("http://", StringComparison.Ordinal) &&
                !ApiBaseUrl.StartsWith("https://", StringComparison.Ordinal))
            {
                return "Địa chỉ máy chủ phải bắt đầu bằng http:// hoặc https://";
            }

            return null;
        }

        public string ValidateCredential()
        {
            if (InviteToken == null && SessionCode == null) return "Cần mã hỗ trợ (--code) hoặc link mời (--invite).";
            if (string.IsNullOrWhiteSpace(DeviceInstallationId)) return "Thiếu mã định danh máy (deviceInstallationId).";
            return null;
        }

        /// <summary>
        /// URL problems are reported before credential problems, so only one message comes back
        /// even when both are wrong.
        /// </summary>
        public string Validate() => ValidateApiBaseUrl() ?? ValidateCredential();

        public string JoinBodyJson()
        {
            var body = new JObject { ["deviceInstallationId"] = DeviceInstallationId, ["deviceInfo"] = DeviceInfo };
            if (InviteToken != null) body["inviteToken"] = InviteToken;
            else body["sessionCode"] = SessionCode;
            return body.ToString(Newtonsoft.Json.Formatting.None);
        }

        public string WebSocketUrl(string agentToken)
        {
            var uri = new Uri(new Uri(ApiBaseUrl + "/"), "api/support/agent/ws");
            var builder = new UriBuilder(uri)
            {
                Scheme = uri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
                Query = "token=" + Uri.EscapeDataString(agentToken),
            };
            return builder.Uri.ToString();
        }

        /// <summary>
        /// Only --name=value arguments are parsed. Bare values, flags without '=' (such as --code
        /// ABC given as two arguments) and unknown names go to UnknownArguments, while blank
        /// arguments are dropped.
        /// </summary>
        public static SupportAgentConfig FromArgs(string[] args, string deviceInstallationId, JObject deviceInfo)
        {
            var flags = new Dictionary<string, string>(StringComparer.Ordinal);
            var unknown = new List<string>();
            var api = (Environment.GetEnvironmentVariable("SUPPORT_API_BASE") ?? string.Empty).Trim();
            // The base URL comes from --api first, then SUPPORT_API_BASE, then DefaultApiBaseUrl.
            // A blank variable counts as unset.
            var apiBase = api.Length == 0 ? DefaultApiBaseUrl : api;

            foreach (var arg in args ?? Array.Empty<string>())
            {
                var value = (arg ?? string.Empty).Trim();
                if (value.Length == 0)
                {
                    continue;
                }

                var separator = value.IndexOf('=');
                if (!value.StartsWith("--", StringComparison.Ordinal) || separator < 0)
                {
                    unknown.Add(value);
                    continue;
                }

                // Flag names match case-insensitively, so --CODE=x works. Values are trimmed and
                // stripped of surrounding double quotes.
                var name = value.Substring(2, separator - 2).ToLowerInvariant();
                var text = value.Substring(separator + 1).Trim().Trim('\"');
                switch (name)
                {
                    case "api":
                        apiBase = text;
                        break;
                    case "code":
                        // A repeated flag overwrites the earlier value, so the last occurrence
                        // wins.
                        flags["code"] = text;
                        break;
                    case "invite":
                        flags["invite"] = text;
                        break;
                    default:
                        unknown.Add(value);
                        break;
                }
            }

            return new SupportAgentConfig(
                apiBase,
                flags.TryGetValue("code", out var code) ? code : null,
                flags.TryGetValue("invite", out var invite) ? invite : null,
                deviceInstallationId,
                deviceInfo) { UnknownArguments = unknown };
        }
    }
}
