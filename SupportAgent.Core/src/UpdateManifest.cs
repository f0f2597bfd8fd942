/*
 * Turns the release manifest JSON into an UpdateDecision of Required, Available or None, each with
 * a reason. Decide runs its checks in a fixed order: parse, required fields, digest format,
 * download host, version parsing, minimum version, then newer version. Any failing check before
 * the version comparisons returns None. Text, Number and Parse read fields leniently, mapping
 * wrong types or blanks to null or 0.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    // The backend keeps one promise manifest per released artefact:
    // version + update URL + SHA-256 + minimum version. This is the consumer for it.
    //
    // Decide() is the whole policy and has no I/O in it. The name is the
    // contract: it only says what this install SHOULD do. Whether a download
    // is actually trustworthy is left to UpdateClient, which has to prove the
    // bytes match the digest before anything is run.
    public sealed class UpdateDecision
    {
        public UpdateDecision(
            UpdateAction action,
            string version,
            string url,
            string sha256,
            long sizeBytes,
            string reason,
            string notes = null)
        {
            Action = action;
            Version = version;
            Url = url;
            Sha256 = sha256;
            SizeBytes = sizeBytes;
            Reason = reason;
            Notes = notes;
        }

        public UpdateAction Action { get; }
        public string Version { get; }
        public string Url { get; }
        public string Sha256 { get; }
        public long SizeBytes { get; }
        public string Reason { get; }
        public string Notes { get; }

        /// <summary>
        /// Every Required or Available decision from Decide carries both a URL and a digest, while
        /// None decisions carry neither.
        /// </summary>
        public bool HasDownload => Url != null && Sha256 != null;
    }

    public static class UpdateManifest
    {
        public static UpdateDecision Decide(string manifestJson, string manifestUri, string currentVersion)
        {
            JObject parsed;
            try
            {
                // Null or empty input, and JSON whose top level is not an object, both throw
                // JsonException here and become a None decision.
                parsed = JObject.Parse(manifestJson ?? string.Empty);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return None("Bản cập nhật không đọc được.");
            }

            var version = Text(parsed, "version");
            var url = Text(parsed, "url");
            var sha256 = Text(parsed, "sha256");
            var minimum = Text(parsed, "minVersion");
            var size = Number(parsed, "sizeBytes");
            var notes = Text(parsed, "notes");
            // Notes longer than 600 characters are cut to 600 and an ellipsis is appended.
            if (notes != null && notes.Length > 600)
            {
                notes = notes.Substring(0, 600) + "…";
            }

            if (version == null || url == null || sha256 == null)
            {
                return None("Bản cập nhật thiếu thông tin bắt buộc.");
            }

            if (!Digest.IsMatch(sha256))
            {
                return None("Mã kiểm tra của bản cập nhật không hợp lệ.");
            }

            // A manifest naming some other host would let the archive name a
            // different release than the one we announced.
            if (!SameTrustedHost(url, manifestUri))
            {
                return None("Bản cập nhật trỏ tới một địa chỉ khác nơi phát hành.");
            }

            // Version.TryParse needs at least major.minor, so a bare 2 or a v-prefixed version
            // fails here and yields None.
            var installed = Parse(currentVersion);
            var target = Parse(version);
            if (installed == null || target == null)
            {
                return None("Không so sánh được phiên bản.");
            }

            // A manifest that can't be read must not strand an install that is
            // fine and working: missing minimum version just means no forced update.
            if (minimum != null)
            {
                // The minimum is checked before the newer version, so an outdated install gets
                // Required even though the target is also newer. For example, with installed
                // 1.4.2, minVersion 1.5 and version 1.6.0, minor 4 < 5 gives Required. An
                // unparseable minVersion is ignored.
                var required = Parse(minimum);
                if (required != null && Compare(installed, required) < 0)
                {
                    return new UpdateDecision(
                        UpdateAction.Required,
                        version,
                        url,
                        sha256,
                        size,
                        "Bản này quá cũ so với yêu cầu tối thiểu " + minimum + ".",
                        notes);
                }
            }

            if (Compare(installed, target) < 0)
            {
                return new UpdateDecision(
                    UpdateAction.Available,
                    version,
                    url,
                    sha256,
                    size,
                    "Có bản mới " + version + " (máy đang chạy " + currentVersion + ").",
                    notes);
            }

            // Installs that are equal to or newer than the manifest version land here.
            return None("Đang dùng bản mới nhất.");
        }

        /// <summary>
        /// Compares major, minor and build only; revision is ignored. If either side lacks a build
        /// number, the two count as equal once major and minor match. So 1.5 against 1.5.3 gives 0,
        /// while 1.2.3 against 1.2.10 gives -1 because build compares as a number.
        /// </summary>
        public static int Compare(Version a, Version b)
        {
            if (a.Major != b.Major) return a.Major < b.Major ? -1 : 1;
            if (a.Minor != b.Minor) return a.Minor < b.Minor ? -1 : 1;
            if (a.Build < 0 || b.Build < 0) return 0;
            if (a.Build != b.Build) return a.Build < b.Build ? -1 : 1;
            return 0;
        }

        /// <summary>
        /// Requires both URLs to be absolute https and to share a host, compared
        /// case-insensitively. Port and path are not compared. An http manifest URL therefore turns
        /// every decision into None.
        /// </summary>
        public static bool SameTrustedHost(string downloadUrl, string manifestUri)
        {
            Uri download;
            Uri manifest;
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out download) || download == null)
            {
                return false;
            }

            if (!Uri.TryCreate(manifestUri, UriKind.Absolute, out manifest) || manifest == null)
            {
                return false;
            }

            if (download.Scheme != Uri.UriSchemeHttps || manifest.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            return string.Equals(download.Host, manifest.Host, StringComparison.OrdinalIgnoreCase);
        }

        private static UpdateDecision None(string reason)
        {
            return new UpdateDecision(UpdateAction.None, null, null, null, 0, reason, null);
        }

        /// <summary>
        /// Only JSON strings count. Numbers, booleans and blank strings read as null, so a numeric
        /// version is treated as missing.
        /// </summary>
        private static string Text(JObject source, string name)
        {
            var token = source[name];
            if (token == null || token.Type != JTokenType.String)
            {
                return null;
            }

            var value = (token.Value<string>() ?? string.Empty).Trim();
            return value.Length > 0 ? value : null;
        }

        /// <summary>
        /// Only JSON integers count, so a size given as a string reads as 0.
        /// </summary>
        private static long Number(JObject source, string name)
        {
            var token = source[name];
            if (token == null || token.Type != JTokenType.Integer)
            {
                return 0;
            }

            return token.Value<long>();
        }

        private static Version Parse(string value)
        {
            Version parsed;
            return Version.TryParse(value, out parsed) ? parsed : null;
        }

        private static readonly Regex Digest = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);
    }
}
