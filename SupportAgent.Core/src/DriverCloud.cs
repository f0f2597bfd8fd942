/*
 * Builds the driver-lookup request, posts it to the driver service with a bounded retry, and turns
 * the JSON reply into per-device matches; it also obtains a delivery token for one package.
 * LookupAsync builds the body once with LookupBody, then loops over PostAsync and ParseLookup.
 * PostAsync tags connection failures and retryable HTTP statuses with RetryMark, and the catch
 * filter in LookupAsync reads that tag through IsRetryable to decide whether to wait and try
 * again. GrantAsync shares PostAsync but has no retry, and accepts a token only when ParseGrant
 * sees the same package id echoed back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>Cloud driver library: the HTTP calls and JSON shapes the driver service speaks for
    /// the driver lookup.</summary>
    public static class DriverCloud
    {
        /// <summary>
        /// Caps both the number of devices sent and the hardware ids per device. With 20 queries,
        /// only the first 12 in the given order are sent.
        /// </summary>
        public const int MaxDevices = 12;
        /// <summary>
        /// Key in the exception's Data dictionary; only Retryable sets it.
        /// </summary>
        public const string RetryMark = "catalogRetry";

        /// <summary>
        /// Default used by PostAsync whenever no timeout is passed, which is the case for the grant
        /// call.
        /// </summary>
        private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(15);
        /// <summary>Only the lookup gets the longer timeout.</summary>
        public static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(30);
        /// <summary>Waits between retries of a lookup that failed with a retryable error. Exhaustion still
        /// fails truthfully — nothing is masked.</summary>
        public static readonly IReadOnlyList<TimeSpan> LookupRetryDelays = new[]
        {
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)
        };

        /// <summary>The one test that decides retry-vs-fail for a lookup error. It reads the marker set
        /// at the throw site — never the message wording, so a copy edit can't silently break the
        /// loop.</summary>
        public static bool IsRetryable(CommandException error) =>
            error.Data[RetryMark] is bool marked && marked;

        /// <summary>
        /// Uses the same failure reason as non-retryable errors, so the Data entry is the only
        /// thing that tells them apart.
        /// </summary>
        private static CommandException Retryable(string message) =>
            new CommandException(message, failureReason: "DRIVER_DOWNLOAD_FAILED")
            {
                Data = { [RetryMark] = true }
            };

        /// <summary>Request timeout, rate limit, or a 5xx — never a definite answer about the link.</summary>
        public static bool IsRetryable(int status) =>
            status == 408 || status == 429 || status >= 500;

        // ---- lookup ----------------------------------------------------

        /// <summary>Request body per <c>driver-setup/lookup</c>. Devices and their hardware ids are capped
        /// at <see cref="MaxDevices"/>; blank hardware ids are left out.</summary>
        public static JObject LookupBody(IEnumerable<CloudQuery> queries, string osBuild, string arch)
        {
            // Take runs on the incoming order, so devices past the twelfth are silently left out
            // rather than rejected.
            var rows = new JArray();
            foreach (var query in queries.Take(MaxDevices))
            {
                // Blank ids are filtered before the cap. With 15 ids of which 3 are blank, all 12
                // non-blank ids are kept.
                rows.Add(new JObject
                {
                    ["key"] = query.Key,
                    ["name"] = query.Name,
                    ["hardwareIds"] = new JArray(
                        query.HardwareIds.Where(id => !string.IsNullOrWhiteSpace(id)).Take(MaxDevices)),
                    ["connection"] = query.Connection,
                });
            }
            return new JObject
            {
                ["osBuild"] = osBuild,
                ["arch"] = arch,
                ["accepts"] = new JArray("vendor_link", "vendor_terms"),
                ["devices"] = rows,
            };
        }

        /// <summary>Parse the lookup response into key -> match. A row whose match lacks a package id,
        /// vendor or model, or whose download metadata fails its checks, is dropped entirely rather than
        /// half-filled.</summary>
        public static Dictionary<string, CloudMatch> ParseLookup(JToken response)
        {
            // Ordinal keys keep "A" and "a" distinct; a repeated key in the results overwrites the
            // earlier row.
            var matches = new Dictionary<string, CloudMatch>(StringComparer.Ordinal);
            // A missing or non-array "results" yields an empty dictionary instead of an error.
            var results = response?["results"] as JArray ?? new JArray();
            foreach (var row in results.OfType<JObject>())
            {
                // Rows without a string key or an object "match" are skipped.
                var key = row["key"]?.Type == JTokenType.String ? row["key"].Value<string>() : null;
                if (!(row["match"] is JObject match) || key == null) continue;

                // A missing or non-integer packageId becomes 0, which the check below rejects.
                var packageId = match["packageId"]?.Type == JTokenType.Integer ? match["packageId"].Value<int>() : 0;
                var vendor = Text(match, "vendor");
                var model = Text(match, "model");
                if (packageId < 1 || vendor == null || model == null) continue;

                // An absent size becomes 0. That only rejects the row when a download block is
                // present, since that check needs at least one byte.
                var sizeBytes = match["sizeBytes"]?.Type == JTokenType.Integer ? match["sizeBytes"].Value<long>() : 0L;
                // Accepts an integer score as well as a float; anything else scores 0.
                var score = match["score"]?.Type == JTokenType.Float || match["score"]?.Type == JTokenType.Integer
                    ? match["score"].Value<double>() : 0d;
                var certain = match["certain"]?.Type == JTokenType.Boolean && match["certain"].Value<bool>();

                int? receiptCode = match["genericReceipt"]?.Type == JTokenType.Integer ? match["genericReceipt"].Value<int>() : (int?)null;
                // Only the integers 80 and 58 are kept; any other value becomes null.
                if (receiptCode != 80 && receiptCode != 58) receiptCode = null;
                var genericLabel = match["genericLabel"]?.Type == JTokenType.Boolean && match["genericLabel"].Value<bool>();

                // Each choice needs its own package id, vendor and model, or it is skipped. Kept
                // choices get score 1, certain false, a fixed reason text and no download.
                var choices = new List<CloudMatch>();
                foreach (var choice in match["choices"] as JArray ?? new JArray())
                {
                    if (!(choice is JObject c)) continue;
                    var cPackageId = c["packageId"]?.Type == JTokenType.Integer ? c["packageId"].Value<int>() : 0;
                    var cVendor = Text(c, "vendor");
                    var cModel = Text(c, "model");
                    if (cPackageId < 1 || cVendor == null || cModel == null) continue;
                    var cSize = c["sizeBytes"]?.Type == JTokenType.Integer ? c["sizeBytes"].Value<long>() : 0L;
                    choices.Add(new CloudMatch(cPackageId, cVendor, cModel, Text(c, "driverName"), cSize, 1d, false,
                        "Anh/chị chọn model theo tem máy in."));
                }

                // A row with no download block is still kept; only a malformed block drops the
                // row.
                VendorDownload? download = null;
                if (match["download"] is JObject dl)
                {
                    var url = Text(dl, "url");
                    var sha = Text(dl, "sha256");
                    // The URL must pass VendorPackage.IsAllowedUrl, the hash must be 64 hex
                    // characters, and the row's sizeBytes must be at least 1.
                    if (url == null || sha == null || !VendorPackage.IsAllowedUrl(url) || !IsSha256(sha) || sizeBytes < 1L)
                    {
                        // Drop only this row; one bad row must not sink the whole lookup.
                        continue;
                    }
                    var terms = Text(dl, "termsUrl");
                    // A terms link that is not an absolute https URL is cleared, but the row
                    // survives.
                    if (terms != null && (!Uri.TryCreate(terms, UriKind.Absolute, out var termsUri) || termsUri.Scheme != Uri.UriSchemeHttps))
                    {
                        terms = null;
                    }
                    // The hash is normalised to lowercase hex.
                    download = new VendorDownload(url, sha.ToLowerInvariant(), Text(dl, "infName"), terms);
                }

                // A missing reason becomes an empty string.
                matches[key] = new CloudMatch(packageId, vendor, model, Text(match, "driverName"), sizeBytes, score,
                    certain, Text(match, "reason") ?? string.Empty, receiptCode, choices, download, genericLabel);
            }
            return matches;
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case. For example, a 63-character value or one
        /// containing 'g' fails.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (value.Length != 64) return false;
            foreach (var ch in value)
            {
                if (!(ch >= '0' && ch <= '9') && !(ch >= 'a' && ch <= 'f') && !(ch >= 'A' && ch <= 'F')) return false;
            }
            return true;
        }

        /// <summary>
        /// With two delays there are at most three attempts. Attempt 0 fails and waits 5 s, attempt
        /// 1 fails and waits 15 s, and a failure on attempt 2 escapes because the filter then sees
        /// attempt == Count. onRetry gets the 1-based retry number and the error message.
        /// </summary>
        public static async Task<Dictionary<string, CloudMatch>> LookupAsync(
            string apiBaseUrl, IReadOnlyList<CloudQuery> queries, CancellationToken cancellationToken,
            Action<int, string>? onRetry = null)
        {
            // No queries means no network call.
            if (queries.Count == 0) return new Dictionary<string, CloudMatch>(StringComparer.Ordinal);

            // Built once, so every retry sends the identical body.
            var body = LookupBody(queries, OsBuild(), Arch());
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return ParseLookup(await PostAsync(
                        apiBaseUrl, "/api/driver-setup/lookup", body, cancellationToken, LookupTimeout).ConfigureAwait(false));
                }
                catch (CommandException error) when (IsRetryable(error) && attempt < LookupRetryDelays.Count)
                {
                    onRetry?.Invoke(attempt + 1, error.Message);
                    // Passing the token lets a cancel during the wait end the loop with a
                    // cancellation instead of another attempt.
                    await Task.Delay(LookupRetryDelays[attempt], cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Obtain a delivery token for a package of the driver library before its fetch.</summary>
        public static async Task<string> GrantAsync(string apiBaseUrl, int packageId, CancellationToken cancellationToken)
        {
            // Runs once with the default 15-second timeout; retryable errors are thrown straight
            // to the caller.
            var response = await PostAsync(
                apiBaseUrl, "/api/driver-setup/grant", new JObject { ["packageId"] = packageId }, cancellationToken).ConfigureAwait(false);
            // Null covers both a mismatched echoed package id and a token of the wrong shape.
            var token = ParseGrant(response, packageId);
            if (token == null)
            {
                throw new CommandException("Kho driver không cấp được lượt tải cho gói này.", failureReason: "DRIVER_DOWNLOAD_FAILED");
            }
            return token;
        }

        private static async Task<JToken> PostAsync(
            string apiBaseUrl, string path, JObject body, CancellationToken cancellationToken,
            TimeSpan? timeout = null)
        {
            // Trailing slashes are removed so the path joins with a single slash. A null base
            // becomes empty and fails the scheme check, which is case-sensitive.
            var root = (apiBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (!root.StartsWith("https://", StringComparison.Ordinal) && !root.StartsWith("http://", StringComparison.Ordinal))
            {
                throw new CommandException("Địa chỉ kho driver không hợp lệ.", failureReason: "DRIVER_DOWNLOAD_FAILED");
            }

            // Each call makes its own client so the per-call timeout can differ.
            using (var http = new HttpClient { Timeout = timeout ?? CallTimeout })
            using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
            {
                HttpResponseMessage response;
                try
                {
                    // A timeout surfaces as TaskCanceledException, so it is retried like a dropped
                    // connection; the caller's own cancel stays a cancellation.
                    response = await http.PostAsync(root + path, content, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error) when ((error is HttpRequestException || error is TaskCanceledException)
                    && !cancellationToken.IsCancellationRequested)
                {
                    // Offline between jobs is a normal device state, not a driver-acquisition defect.
                    throw Retryable("Không kết nối được kho driver (kiểm tra mạng Internet).");
                }

                using (response)
                {
                    // The body is read before the status check so an error reply can supply its
                    // own message.
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JToken parsed;
                    // An empty body counts as "{}" and invalid JSON as an empty object. A 200
                    // reply with unparseable text therefore yields no results rather than an
                    // exception.
                    try { parsed = JToken.Parse(text.Length == 0 ? "{}" : text); }
                    catch (JsonException) { parsed = new JObject(); }

                    if (!response.IsSuccessStatusCode)
                    {
                        // The service's "error" string is preferred; otherwise the message carries
                        // the numeric status, for example 503.
                        var error = parsed is JObject obj ? Text(obj, "error") : null;
                        var message = error ?? "Kho driver trả lỗi " + (int)response.StatusCode + ".";
                        // 408, 429 and any 5xx are tagged retryable; for example, 404 fails at
                        // once.
                        throw IsRetryable((int)response.StatusCode) ? Retryable(message)
                            : new CommandException(message, failureReason: "DRIVER_DOWNLOAD_FAILED");
                    }
                    return parsed;
                }
            }
        }

        /// <summary>
        /// Returns null for a missing key, a non-string value, or text that is blank after
        /// trimming; otherwise the trimmed value.
        /// </summary>
        private static string? Text(JObject row, string key)
        {
            var token = row[key];
            if (token == null || token.Type != JTokenType.String) return null;
            var value = token.Value<string>().Trim();
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Both checks must pass. If the request was for package 8 but the reply echoes 7, null is
        /// returned even for a well-formed token.
        /// </summary>
        public static string ParseGrant(JToken response, int packageId)
        {
            var token = response?["downloadToken"]?.Type == JTokenType.String ? response["downloadToken"].Value<string>() : null;
            var echoedPackageId = response?["packageId"]?.Type == JTokenType.Integer ? response["packageId"].Value<int>() : 0;
            if (echoedPackageId != packageId || !DriverPackageUrl.IsPlausibleToken(token)) return null;
            return token;
        }

        /// <summary>
        /// Uses Major.Minor.Build from Environment.OSVersion and leaves out the revision.
        /// </summary>
        public static string OsBuild()
        {
            var version = Environment.OSVersion.Version;
            return version.Major + "." + version.Minor + "." + version.Build;
        }

        public static string Arch()
        {
            // Only X86 and Arm64 get their own label; every other architecture is reported as
            // "x64".
            var arch = RuntimeInformation.OSArchitecture;
            return arch == Architecture.X86 ? "x86" : arch == Architecture.Arm64 ? "arm64" : "x64";
        }
    }
}
