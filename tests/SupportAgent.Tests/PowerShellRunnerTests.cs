/*
 * Runs real scripts through PowerShellRunner on the launcher that PrintStandIn names. It checks
 * that non-ASCII text and environment variables survive the trip, and that a failing script
 * becomes a CommandException carrying the exit code and error text. It also checks that a timeout
 * or a cancellation ends the PowerShell process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    /// <summary>Runs real scripts through the PowerShell 7 stand-in in stubs/powershell.</summary>
    public sealed class PowerShellRunnerTests
    {
        /// <summary>
        /// Built once for the class. CreateRunner sets SUPPORT_POWERSHELL first, because the runner
        /// reads it when it is constructed.
        /// </summary>
        private static readonly PowerShellRunner Runner = CreateRunner();

        private static PowerShellRunner CreateRunner()
        {
            Environment.SetEnvironmentVariable("SUPPORT_POWERSHELL", PrintStandIn.Launcher);
            return new PowerShellRunner();
        }

        /// <summary>
        /// Each output line is trimmed after splitting on '\n', so a trailing carriage return does
        /// not matter. $LASTEXITCODE shows 3 from the failed sh call, yet RunAsync still returns
        /// normally.
        /// </summary>
        [Fact]
        public async Task RunAsync_ScriptAndEnvironmentArriveIntact()
        {
            // Non-ASCII text and double quotes in the script and in a variable, both ways.
            PowerShellResult result = await Runner.RunAsync(
                "Write-Output ('Đã nhận \"' + $env:SUPPORT_ARG + '\"'); & sh -c 'exit 3'; Write-Output \"pnputil=$LASTEXITCODE\"",
                30000,
                new Dictionary<string, string> { ["SUPPORT_ARG"] = "Bếp (Copy 1)" });

            // A native tool failing inside a script that runs to its end is not a failure.
            Assert.Equal(new[] { "Đã nhận \"Bếp (Copy 1)\"", "pnputil=3" }, result.Stdout.Trim().Split('\n').Select(l => l.Trim()));
        }

        /// <summary>
        /// An error stopped by -ErrorAction Stop gives exit code 1 and its error text. An explicit
        /// exit 4 gives 4, with the line written before it as the reason. Both rows report
        /// UNKNOWN_ERROR.
        /// </summary>
        [Theory]
        [InlineData("Get-Item -LiteralPath '/không/có' -ErrorAction Stop", 1, "Cannot find path '/không/có' because it does not exist.")]
        [InlineData("Write-Output 'Đã làm một nửa'; exit 4", 4, "Đã làm một nửa")]
        public async Task RunAsync_FailedScript_ThrowsItsErrorText(string script, int exitCode, string reason)
        {
            CommandException ex = await Assert.ThrowsAsync<CommandException>(() => Runner.RunAsync(script, 30000));

            Assert.Equal("UNKNOWN_ERROR", ex.ErrorCode);
            Assert.StartsWith("Lệnh thất bại (mã " + exitCode + "): ", ex.Message);
            // The callers pull the Windows reason out of the message with WindowsReason.
            Assert.Equal(reason, CommandHandlers.WindowsReason(ex.Message));
        }

        /// <summary>
        /// Both rows run a 30-second sleep. One hits a 1,500 ms timeout and expects
        /// COMMAND_TIMEOUT. The other is cancelled after 1,500 ms under a 60-second timeout.
        /// Finishing within 10 seconds shows the sleep was cut short.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task RunAsync_StoppedScript_KillsPowerShell(bool cancel)
        {
            // A fresh GUID per run, so processes left by another row never match.
            string marker = Guid.NewGuid().ToString("N");
            var env = new Dictionary<string, string> { ["SUPPORT_ARG"] = marker };
            var watch = Stopwatch.StartNew();
            using (var cts = new CancellationTokenSource())
            {
                Task run = Runner.RunAsync("Start-Sleep -Seconds 30", cancel ? 60000 : 1500, env, cts.Token);
                if (cancel)
                {
                    cts.CancelAfter(1500);
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
                }
                else
                {
                    CommandException ex = await Assert.ThrowsAsync<CommandException>(() => run);
                    Assert.Equal("COMMAND_TIMEOUT", ex.ErrorCode);
                }
            }

            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
            // PowerShell inherits the marker variable.
            for (int i = 0; i < 40 && ProcessesWith(marker).Any(); i++)
            {
                await Task.Delay(50);
            }
            // The loop above allows up to 40 × 50 ms, about 2 seconds, for the ended processes to
            // leave /proc before this check.
            Assert.Empty(ProcessesWith(marker));
        }

        /// <summary>
        /// Lists /proc entries whose environment block contains SUPPORT_ARG=marker, which needs a
        /// Linux /proc filesystem. Folders whose names start with a digit are process IDs. A
        /// process may exit or deny access between listing and reading; those read errors skip it.
        /// </summary>
        private static IEnumerable<string> ProcessesWith(string marker)
        {
            foreach (string folder in Directory.GetDirectories("/proc").Where(f => char.IsDigit(Path.GetFileName(f)[0])))
            {
                string environ;
                try
                {
                    environ = File.ReadAllText(Path.Combine(folder, "environ"));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    continue;
                }
                if (environ.Contains("SUPPORT_ARG=" + marker))
                {
                    yield return folder;
                }
            }
        }
    }
}
