/*
 * Downloads a driver zip, checks its size and SHA-256, unpacks it and chooses an .exe to run. Both
 * fetch methods stream the body to disk through DownloadAsync and then check it with VerifyAsync.
 * FetchVerifiedAsync first requires an https URL on a fixed host list and takes the digest from
 * its caller. FetchFromServerAsync takes the digest, size and driver names from response headers
 * instead. Every failed check deletes the file through Discard before it throws a CommandException
 * with an error code, so a path is returned only after verification has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SupportAgent.Core
{
    // A vendor package is a zip the model downloaded from the manufacturer.
    // Two things make it safe enough to run as admin:
    //
    //   1. The URL must be https and on one of the known hosts below;
    //      anything else is refused before a byte is fetched.
    //   2. The downloaded bytes' SHA-256 must match the expected digest.
    public static class VendorPackage
    {
        // Hosts we download vendor packages from. Kept inside the agent rather than
        // taken from the model so a compromised conversation cannot name its own
        // source.
        private static readonly string[] AllowedHosts =
        {
            "drive.usercontent.google.com",
            "drive.google.com",
            "gdlp01.c-wss.com",
            "ftp.epson.com"
        };


        public static bool IsAllowedUrl(string url)
        {
            Uri uri;
            // Relative strings and unparsable input fail here, so only absolute URIs reach the
            // scheme and host checks.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri == null)
            {
                return false;
            }

            if (uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            foreach (var host in AllowedHosts)
            {
                // The whole host must equal a listed entry, ignoring case, so a subdomain of a
                // listed host does not match.
                if (string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // Which .exe to run: the Windows-labelled ones if there are any,
        // otherwise all of them; among those, the first whose name calls itself
        // an installer, failing that the first one found. Returns null only
        // when the package holds no .exe at all.
        public static string PickInstaller(IEnumerable<string> extractedPaths)
        {
            var all = extractedPaths.Where(p => p != null
                && p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToList();
            if (all.Count == 0)
            {
                return null;
            }

            // Backslashes are turned into forward slashes so one test covers both separators. It
            // needs a folder segment named windows: "pkg\Windows\a.exe" qualifies,
            // "pkg\windows.exe" does not.
            var windows = all.Where(p => p.Replace('\\', '/').IndexOf(
                "/windows/", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var pool = windows.Count > 0 ? windows : all;

            // The whole path is searched, ignoring case: from [x/driver.exe, x/Setup.exe] the
            // second is chosen.
            var named = pool.FirstOrDefault(p => p.IndexOf(
                "setup", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("install", StringComparison.OrdinalIgnoreCase) >= 0);
            return named ?? pool[0];
        }

        public static void Extract(string archivePath, string destination)
        {
            // The destination is created first. Only InvalidDataException, raised for a file that
            // is not a zip, becomes a CommandException; other IO errors pass through unchanged.
            Directory.CreateDirectory(destination);
            try
            {
                System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, destination);
            }
            catch (InvalidDataException)
            {
                throw new CommandException(
                    "Gói driver không phải định dạng zip (có thể là RAR thật). Hãy nhờ hỗ trợ lấy bản zip.",
                    "DRIVER_INSTALL_FAILED");
            }
        }

        // `expectedSha256` must come from a trusted decision, not from the
        // request itself.
        public static async Task<string> FetchVerifiedAsync(
            string url,
            string expectedSha256,
            long expectedSize,
            string targetPath,
            CancellationToken cancellationToken)
        {
            // The URL is rejected before any request is made.
            if (!IsAllowedUrl(url))
            {
                throw new CommandException("Đường dẫn gói driver không được phép: phải là https và thuộc nhà phát hành đã biết.", "DRIVER_DOWNLOAD_FAILED");
            }

            await DownloadAsync(url, targetPath, cancellationToken).ConfigureAwait(false);
            // Verification runs on the file already written to disk; on mismatch VerifyAsync
            // deletes it before throwing.
            await VerifyAsync(targetPath, expectedSha256, expectedSize, cancellationToken).ConfigureAwait(false);
            return targetPath;
        }

        // Pull-model fetch: the expected digest comes from the server's
        // X-Driver-Sha256 header and the expected size from its Content-Length.
        public static async Task<PackageDownload> FetchFromServerAsync(
            string url,
            string targetPath,
            CancellationToken cancellationToken)
        {
            var headers = await DownloadAsync(url, targetPath, cancellationToken).ConfigureAwait(false);
            // A missing header is turned into a non-null string, so IsHexDigest rejects it like
            // any other malformed value and the file is deleted.
            var expectedSha = headers.Sha256 ?? string.Empty;
            if (!IsHexDigest(expectedSha))
            {
                Discard(targetPath);
                throw new CommandException(
                    "Máy chủ không nói gói này là gói nào — không cài.",
                    "DRIVER_HASH_MISMATCH");
            }

            // ContentLength is -1 when the server sent no length, which makes VerifyAsync skip the
            // size check and rely on the digest alone.
            await VerifyAsync(targetPath, expectedSha, headers.ContentLength, cancellationToken)
                .ConfigureAwait(false);
            return new PackageDownload(
                targetPath,
                expectedSha,
                new FileInfo(targetPath).Length,
                headers.DriverName,
                headers.InfName);
        }

        private sealed class DownloadHeaders
        {
            public DownloadHeaders(long contentLength, string sha256, string driverName, string infName)
            {
                ContentLength = contentLength;
                Sha256 = sha256;
                DriverName = driverName;
                InfName = infName;
            }

            public long ContentLength { get; }
            public string Sha256 { get; }
            public string DriverName { get; }
            public string InfName { get; }
        }

        private static async Task<DownloadHeaders> DownloadAsync(
            string url, string targetPath, CancellationToken cancellationToken)
        {
            // ResponseHeadersRead lets the body be copied to disk as it arrives instead of being
            // buffered whole in memory. The five-minute timeout applies to this client alone.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var response = await http.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // A failing status throws before the target file is created.
                    throw new CommandException("Tải gói driver thất bại (HTTP " + (int)response.StatusCode + ").", "DRIVER_DOWNLOAD_FAILED");
                }

                var declared = response.Content.Headers.ContentLength ?? -1L;
                // The custom headers are read from the response headers, not the content headers;
                // each is null when absent.
                var digest = HeaderValue(response, "X-Driver-Sha256");
                var driverName = HeaderValue(response, "X-Driver-Name");
                var infName = HeaderValue(response, "X-Driver-Inf");

                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var destination = File.Create(targetPath))
                {
                    await source.CopyToAsync(destination, 81920, cancellationToken).ConfigureAwait(false);
                }

                return new DownloadHeaders(declared, digest, driverName, infName);
            }
        }

        private static string HeaderValue(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            // An absent header gives null; when a header repeats, only its first value is used.
            if (!response.Headers.TryGetValues(name, out values))
            {
                return null;
            }

            return values?.FirstOrDefault();
        }

        private static async Task VerifyAsync(
            string targetPath, string expectedSha256, long expectedSize, CancellationToken cancellationToken)
        {
            var info = new FileInfo(targetPath);
            // The cheap length test runs before hashing; an expected size of zero or less turns it
            // off.
            if (expectedSize > 0 && info.Length != expectedSize)
            {
                Discard(targetPath);
                throw new CommandException("Gói driver tải về sai kích thước (" + info.Length + " so với " + expectedSize + ").", "DRIVER_HASH_MISMATCH");
            }

            var actual = await UpdateClient.ComputeSha256Async(targetPath, cancellationToken).ConfigureAwait(false);
            // A null hash result is treated as a mismatch; the comparison itself is left to
            // DigestMatches.
            if (actual == null || !UpdateClient.DigestMatches(expectedSha256, actual))
            {
                Discard(targetPath);
                throw new CommandException("Gói driver không khớp mã kiểm tra — đã xoá, không cài.", "DRIVER_HASH_MISMATCH");
            }
        }

        private static bool IsHexDigest(string value)
        {
            // A SHA-256 digest in hex is exactly 64 characters, 32 bytes; either letter case
            // passes.
            if (value == null || value.Length != 64)
            {
                return false;
            }

            foreach (var c in value)
            {
                var hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex)
                {
                    return false;
                }
            }

            return true;
        }

        public static void Discard(string path)
        {
            // Swallows every exception so that a failed delete never replaces the CommandException
            // its callers throw right after.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // Best effort.
            }
        }

        // Removes an extracted tree the same way Discard above removes a single
        // file: best effort, never throws out of the caller.
        public static void DiscardTree(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (Exception)
            {
                // Best effort: a leftover in the temp root is harmless.
            }
        }
    }

    /// <summary>A driver package fetched from the support server and checked against its digest.</summary>
    public sealed class PackageDownload
    {
        /// <summary>
        /// Immutable result of FetchFromServerAsync; DriverName and InfName are the raw header
        /// values and may be null.
        /// </summary>
        public PackageDownload(string path, string sha256, long bytes, string driverName, string infName)
        {
            Path = path;
            Sha256 = sha256;
            Bytes = bytes;
            DriverName = driverName;
            InfName = infName;
        }

        public string Path { get; }
        public string Sha256 { get; }
        public long Bytes { get; }
        public string DriverName { get; }
        public string InfName { get; }
    }
}
