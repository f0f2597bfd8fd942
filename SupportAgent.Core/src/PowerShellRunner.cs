using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SupportAgent.Core
{
    /// <summary>Chạy từng script trong một tiến trình Windows PowerShell riêng.</summary>
    public sealed class PowerShellRunner
    {
        /// <summary>
        /// Put before every script. Windows PowerShell writes redirected output in the console
        /// code page, which turns Vietnamese printer names in the JSON into '?'; setting the
        /// console encoding inside the child makes it UTF-8 whatever code page the machine uses.
        /// The prelude shares the script's first line because an error raised at the top level
        /// quotes that line.
        /// </summary>
        private const string Prelude = "[Console]::OutputEncoding = [Text.Encoding]::UTF8; ";

        /// <summary>
        /// With -EncodedCommand and stderr redirected, PowerShell writes its error stream as
        /// CLIXML (it assumes another PowerShell reads it). Only the error strings are kept.
        /// </summary>
        private static readonly Regex ClixmlBlock = new Regex("#< CLIXML\\r?\\n<Objs .*?</Objs>", RegexOptions.Singleline);

        private static readonly Regex ClixmlError = new Regex("<S S=\"Error\">(.*?)</S>", RegexOptions.Singleline);

        private static readonly Regex ClixmlChar = new Regex("_x([0-9A-Fa-f]{4})_");

        private readonly string _executable;

        public PowerShellRunner()
        {
            var configured = (Environment.GetEnvironmentVariable("SUPPORT_POWERSHELL") ?? string.Empty).Trim();
            _executable = configured.Length == 0 ? "powershell.exe" : configured;
        }

        public async Task<PowerShellResult> RunAsync(string script, int timeoutMs, IDictionary<string, string> environment = null, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var start = new ProcessStartInfo
            {
                FileName = _executable,
                // The script travels as base64 UTF-16LE, so its quotes, new lines and
                // non-ASCII text reach PowerShell without any command-line escaping.
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                    + Convert.ToBase64String(Encoding.Unicode.GetBytes(Prelude + script)),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> pair in environment)
                {
                    start.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }

            using (Process process = Process.Start(start))
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                Task output = Task.WhenAll(stdout, stderr);
                if (await Task.WhenAny(output, Task.Delay(timeoutMs, stop.Token)).ConfigureAwait(false) != output)
                {
                    process.Kill();
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new CommandException(
                        "Lệnh PowerShell chạy quá " + ((timeoutMs + 999) / 1000) + " giây nên đã bị dừng.",
                        "COMMAND_TIMEOUT");
                }
                stop.Cancel();
                process.WaitForExit();

                string errors = ErrorText(stderr.Result);
                // Only PowerShell's own exit code counts: a native tool failing inside a script
                // that goes on to the end (pnputil) is the script's business.
                if (process.ExitCode != 0)
                {
                    string reason = errors.Length > 0 ? errors : stdout.Result.Trim();
                    throw new CommandException(
                        "Lệnh thất bại (mã " + process.ExitCode + "): " + (reason.Length > 0 ? reason : "PowerShell không cho biết lý do."),
                        "UNKNOWN_ERROR");
                }
                return new PowerShellResult(stdout.Result, errors);
            }
        }

        public Task<bool> IsElevatedAsync()
        {
            return Task.FromResult(IsElevated());
        }

        public Task RequireElevationAsync()
        {
            return IsElevated()
                ? Task.CompletedTask
                : Task.FromException(new CommandException(
                    "Việc này cần quyền quản trị. Hãy đóng ứng dụng, bấm chuột phải vào biểu tượng → “Run as administrator” rồi mở lại.",
                    "ADMIN_PERMISSION_REQUIRED"));
        }

        private static bool IsElevated()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        private static string ErrorText(string stderr)
        {
            return ClixmlBlock.Replace(stderr, block => string.Concat(
                ClixmlError.Matches(block.Value).Cast<Match>().Select(m => ClixmlChar.Replace(
                    WebUtility.HtmlDecode(m.Groups[1].Value),
                    c => ((char)int.Parse(c.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString())))).Trim();
        }
    }

    public sealed class PowerShellResult
    {
        internal PowerShellResult(string stdout, string stderr)
        {
            Stdout = stdout;
            Stderr = stderr;
        }

        public string Stdout { get; }
        public string Stderr { get; }
    }
}
