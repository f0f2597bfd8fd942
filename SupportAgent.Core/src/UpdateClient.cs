/*
 * Checks for a newer release and, when asked, downloads and verifies its installer. CheckAsync
 * fetches the manifest without using a cache and hands the text to UpdateManifest.Decide. It calls
 * DownloadAsync only when a download was requested and the decision is actionable. DownloadAsync
 * streams the file into the temp folder, checks its size and SHA-256, and deletes the file on any
 * mismatch or error. Results come back as an UpdateCheck, and most failures are reported in its
 * Failure text rather than thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SupportAgent.Core
{
    /// <summary>
    /// Result of one check. Decision is never null in the code shown. InstallerPath is set only
    /// after a download passed both checks. Failure holds a message when something went wrong and
    /// is otherwise null.
    /// </summary>
    public sealed class UpdateCheck
    {
        public UpdateCheck(UpdateDecision decision, string installerPath, string failure)
        {
            Decision = decision;
            InstallerPath = installerPath;
            Failure = failure;
        }

        public UpdateDecision Decision { get; }
        public string InstallerPath { get; }
        public string Failure { get; }
    }

    // Fetches the release manifest and, when an update is decided, downloads
    // the installer and proves it matches before anyone gets to run it.
    //
    // The payload's hash must equal the one the manifest promised.
    public sealed class UpdateClient : IDisposable
    {
        public const string DefaultManifestUrl =
            "https://updates.helpdesk-service.example/SupportHub-Agent-latest.json";

        private readonly HttpClient _http;

        /// <summary>
        /// One client serves both the manifest request and the download, and Dispose releases it.
        /// </summary>
        public UpdateClient(int timeoutMs = 30_000)
        {
            _http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        }

        // downloadPrefix overrides the staged installer's name.
        public async Task<UpdateCheck> CheckAsync(
            string currentVersion,
            bool download,
            CancellationToken cancellationToken,
            string manifestUrl = null,
            string downloadPrefix = null)
        {
            var url = string.IsNullOrEmpty(manifestUrl) ? DefaultManifestUrl : manifestUrl;
            string json;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // A stale copy served from a cache is exactly the failure this
                    // exists to repair: it would report "up to date" forever.
                    request.Headers.CacheControl =
                        new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                    using (var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            // Decide on "{}" always yields a None decision because the required
                            // fields are absent. Callers therefore get a non-null decision
                            // alongside the failure text.
                            return new UpdateCheck(
                                UpdateManifest.Decide("{}", url, currentVersion),
                                null,
                                "Không đọc được thông tin bản cập nhật (HTTP " + (int)response.StatusCode + ").");
                        }
                        json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch also takes OperationCanceledException, so cancelling during the
                // manifest fetch returns a failure result. DownloadAsync, by contrast, rethrows
                // cancellation.
                return new UpdateCheck(
                    UpdateManifest.Decide("{}", url, currentVersion),
                    null,
                    "Không kiểm tra được bản cập nhật: " + ex.Message);
            }

            var decision = UpdateManifest.Decide(json, url, currentVersion);
            // Nothing is downloaded unless the caller asked for it and the decision is Required or
            // Available with a URL and a digest. Otherwise the decision is returned as is.
            if (!download || !decision.HasDownload || decision.Action == UpdateAction.None)
            {
                return new UpdateCheck(decision, null, null);
            }

            return await DownloadAsync(decision, cancellationToken, downloadPrefix).ConfigureAwait(false);
        }

        /// <summary>
        /// The target name is the prefix plus the version, e.g. SupportHub-Agent-Setup-2.1.0.exe in
        /// the temp folder. File.Create overwrites an earlier file of the same name.
        /// </summary>
        private async Task<UpdateCheck> DownloadAsync(
            UpdateDecision decision, CancellationToken cancellationToken, string prefix)
        {
            // user-scoped so another account on the machine cannot see or swap the file.
            var target = Path.Combine(
                Path.GetTempPath(),
                (prefix ?? "SupportHub-Agent-Setup-") + decision.Version + ".exe");

            try
            {
                // ResponseHeadersRead lets the body stream straight to disk instead of being
                // buffered in memory first.
                using (var response = await _http.GetAsync(
                    decision.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return new UpdateCheck(decision, null,
                            "Tải bản mới thất bại (HTTP " + (int)response.StatusCode + ").");
                    }

                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var destination = File.Create(target))
                    {
                        await source.CopyToAsync(destination, 81920, cancellationToken).ConfigureAwait(false);
                    }
                }

                var info = new FileInfo(target);
                // The size check runs only when the manifest gave a positive integer size. A
                // missing size reads as 0 and leaves the digest as the only check.
                if (decision.SizeBytes > 0 && info.Length != decision.SizeBytes)
                {
                    Discard(target);
                    return new UpdateCheck(decision, null,
                        "Tệp tải về không đúng kích thước (" + info.Length + " so với " + decision.SizeBytes + ").");
                }

                var digest = await ComputeSha256Async(target, cancellationToken).ConfigureAwait(false);
                // A null digest means the file could not be read back, and it is treated as a
                // mismatch.
                if (digest == null || !DigestMatches(decision.Sha256, digest))
                {
                    Discard(target);
                    return new UpdateCheck(decision, null, "Tệp tải về không khớp mã kiểm tra.");
                }

                return new UpdateCheck(decision, target, null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation deletes the partial file and still propagates to the caller.
                Discard(target);
                throw;
            }
            catch (Exception ex)
            {
                Discard(target);
                return new UpdateCheck(decision, null, "Tải bản mới thất bại: " + ex.Message);
            }
        }

        /// <summary>
        /// Hashes the whole file on a thread-pool thread and returns 64 lowercase hex characters,
        /// or null on any error. The token only stops the task from starting; the hashing itself
        /// does not observe it.
        /// </summary>
        public static Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var stream = File.OpenRead(path))
                    using (var hash = SHA256.Create())
                    {
                        var bytes = hash.ComputeHash(stream);
                        var sb = new StringBuilder(bytes.Length * 2);
                        foreach (var b in bytes)
                        {
                            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                        }

                        return sb.ToString();
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Both digests must be exactly 64 characters before they are compared. Case is ignored, so
        /// an uppercase digest from the manifest matches the lowercase one that ComputeSha256Async
        /// produces.
        /// </summary>
        public static bool DigestMatches(string expected, string actual)
        {
            if (expected == null || actual == null)
            {
                return false;
            }

            if (expected.Length != 64 || actual.Length != 64)
            {
                return false;
            }

            return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
        }

        private static void Discard(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // Best effort: a leftover in %TEMP% is harmless.
            }
        }

        public void Dispose() => _http.Dispose();
    }
}
