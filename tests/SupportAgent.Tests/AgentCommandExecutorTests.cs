/*
 * Checks how the agent runs staff commands in three ways: through a full session against the hub
 * fixture, through CommandRouter with consent answers the test controls, and through
 * AgentCommandExecutor alone for argument checks, handler failures, a driver download and
 * cancellation. Session tests open a session with the hub's tester lines and start SessionRunner
 * with the session's code. They then read what the agent sent back from GET /tester/log. Printer
 * commands run against a PrintStandIn, whose state file shows whether a command changed anything.
 * Consent comes from small IConsentPrompt classes that either answer at once or hold each question
 * until the test answers it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SupportAgent.App;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    [Collection("PowerShell stand-in")]
    public sealed class AgentCommandExecutorTests : IClassFixture<SupportHubFixture>, IDisposable
    {
        /// <summary>
        /// Offline points at no hub fixture. A handler that must download fails there, as the
        /// INSTALL_PRINTER_DRIVER row of HandlerFailures_KeepTheirCode expects
        /// DRIVER_DOWNLOAD_FAILED.
        /// </summary>
        private static readonly SupportAgentConfig Offline = new SupportAgentConfig("http://127.0.0.1:9", "123456", null, "test-device", null);
        private readonly SupportHubFixture _hub;
        private readonly PrintStandIn _standIn = new PrintStandIn();

        public AgentCommandExecutorTests(SupportHubFixture hub)
        {
            _hub = hub;
        }

        public void Dispose() => _standIn.Dispose();

        private static WebClient Web() => new WebClient { Encoding = Encoding.UTF8 };

        /// <summary>The frames the agent of session <paramref name="session"/> has sent to the stand-in, once one passes the test.</summary>
        private async Task<List<JObject>> FramesUntilAsync(int session, Func<JObject, bool> last)
        {
            // Matches only lines marked '<', the opposite direction to the '[#N >]' lines the hub
            // writes for frames it sends. The space after the number keeps session 1 from matching
            // '#12'. Multiline makes $ end each line, so one match is one frame.
            var line = new Regex(@"\[#" + session + @" <\] (\{.*\})\s*$", RegexOptions.Multiline);
            // Polls every 100 ms for up to 30 s, which is 300 reads of the whole log.
            for (var waited = 0; waited < 30000; waited += 100)
            {
                string log = await Web().DownloadStringTaskAsync(_hub.BaseUrl + "/tester/log");
                // Every frame of this session so far, in log order, not only the ones since the
                // last poll, so callers can check the statuses sent before the result.
                List<JObject> frames = line.Matches(log).Cast<Match>().Select(m => JObject.Parse(m.Groups[1].Value)).ToList();
                if (frames.Any(last)) return frames;
                await Task.Delay(100);
            }
            throw new TimeoutException("The agent of session #" + session + " did not send the awaited frame.");
        }

        /// <summary>Answers every consent question with one answer, and keeps the questions.</summary>
        private sealed class Consent : IConsentPrompt
        {
            private readonly bool _allow;
            public Consent(bool allow) { _allow = allow; }
            public List<string> Asked { get; } = new List<string>();

            /// <summary>
            /// Records entries such as "SET_DEFAULT_PRINTER: " followed by the label the executor
            /// passes, so a test can check that exactly one question was asked and which one. The
            /// token is ignored.
            /// </summary>
            public Task<bool> AskAsync(string command, string label, CancellationToken cancellationToken)
            {
                Asked.Add(command + ": " + label);
                return Task.FromResult(_allow);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task Session_RunsAServerCommand_OnlyWithTheCustomersConsent(bool allow)
        {
            // The reply of 'open' reads "session #N open (current): code DDDDDD, …", so the number
            // and the six digits are taken from it. The device name includes the number so that
            // each session has its own.
            string opened = _hub.Tester("open");
            int session = int.Parse(Regex.Match(opened, @"session #(\d+)").Groups[1].Value);
            var config = new SupportAgentConfig(_hub.BaseUrl, Regex.Match(opened, @"code (\d{6})").Groups[1].Value, null, "device-" + session, null);
            var consent = new Consent(allow);
            using (var stop = new CancellationTokenSource())
            {
                Task running = SessionRunner.RunAsync(config, new AgentCommandExecutor(new PowerShellRunner(), config), consent, _ => { }, stop.Token);
                // The command must wait for 'ready': while no agent is connected, the tester's
                // send answers "has no agent connected; not sent" and the frame is lost.
                await FramesUntilAsync(session, f => (string)f["type"] == "ready");
                _hub.Tester("cmd SET_DEFAULT_PRINTER {\"printerName\":\"XP-80C\"}");
                List<JObject> frames = await FramesUntilAsync(session, f => (string)f["type"] == "result");
                // The runner is expected to end quietly on cancellation; if awaiting it threw, the
                // test would fail.
                stop.Cancel();
                await running;

                Assert.Equal(new[] { "SET_DEFAULT_PRINTER: Đặt máy in mặc định" }, consent.Asked);
                string[] statuses = frames.Where(f => (string)f["type"] == "status").Select(f => (string)f["status"]).ToArray();
                JObject result = frames.Single(f => (string)f["type"] == "result");
                string defaultPrinter = (string)JObject.Parse(File.ReadAllText(_standIn.State))["defaultPrinter"];
                if (allow)
                {
                    // With consent, the agent reports WAITING_FOR_USER while it asks and then
                    // RUNNING. When the customer refuses, it never reaches RUNNING and the printer
                    // stays as it was.
                    Assert.Equal(new[] { "WAITING_FOR_USER", "RUNNING" }, statuses);
                    Assert.True((bool)result["success"]);
                    Assert.Equal("XP-80C", (string)result["data"]["printer"]);
                    Assert.Equal("XP-80C", defaultPrinter);
                }
                else
                {
                    Assert.Equal(new[] { "WAITING_FOR_USER" }, statuses);
                    Assert.Equal("USER_DENIED", (string)result["errorCode"]);
                    Assert.Equal("Canon LBP2900", defaultPrinter);
                }
            }
        }

        /// <summary>Holds each consent question open until the test answers it.</summary>
        private sealed class HeldConsent : IConsentPrompt
        {
            public List<TaskCompletionSource<bool>> Asked { get; } = new List<TaskCompletionSource<bool>>();

            public Task<bool> AskAsync(string command, string label, CancellationToken cancellationToken)
            {
                // Only the test completes this task, so the command stays at the consent question
                // until then. The cancellation token is not used.
                var answer = new TaskCompletionSource<bool>();
                Asked.Add(answer);
                return answer.Task;
            }
        }

        [Fact]
        public async Task Router_SendsOneResult_ForACommandWithoutName_AndForEachOfTwoThatShareAnId()
        {
            var results = new List<string>();
            // Keeps only result frames, as "commandId:errorCode". A result with no errorCode gives
            // "8:".
            Func<string, Task> send = frame =>
            {
                JObject sent = JObject.Parse(frame);
                // Locked because results can be sent from the continuations of different commands.
                if ((string)sent["type"] == "result") lock (results) results.Add(sent["commandId"] + ":" + sent["errorCode"]);
                return Task.CompletedTask;
            };
            var consent = new HeldConsent();
            var router = new CommandRouter(new AgentCommandExecutor(new PowerShellRunner(), Offline), consent);

            // A command frame with no command name gets one result with UNKNOWN_ERROR, and it is
            // sent before HandleAsync finishes.
            await router.HandleAsync(ServerFrame.TryParse("{'type':'command','commandId':7}"), send, CancellationToken.None);

            // The second frame reuses the id while the first still waits for the customer.
            ServerFrame frame = ServerFrame.TryParse("{'type':'command','commandId':8,'command':'SET_DEFAULT_PRINTER','params':{'printerName':'XP-80C'}}");
            // Both calls must have reached AskAsync before they return their tasks, or Asked[1]
            // would not exist. Asked[0] belongs to the first call.
            Task first = router.HandleAsync(frame, send, CancellationToken.None);
            Task second = router.HandleAsync(frame, send, CancellationToken.None);
            // The second call is denied and finished first. The first is then allowed and runs, so
            // the expected order shows that each reuse of the id got its own result.
            consent.Asked[1].SetResult(false);
            await second;
            consent.Asked[0].SetResult(true);
            await first;

            Assert.Equal(new[] { "7:UNKNOWN_ERROR", "8:USER_DENIED", "8:" }, results);
        }

        /// <summary>
        /// Every row should fail while its arguments are checked. A blank newName counts as
        /// missing, printerName 80 is not a string, across '2' is a string rather than an integer,
        /// reversePortrait 'yes' is not true, and PRINT_TESTPAGE differs from PRINT_TEST_PAGE by an
        /// underscore.
        /// </summary>
        [Theory]
        [InlineData("PRINT_TEST_PAGE", "{}", "thiếu tham số printerName")]
        [InlineData("RENAME_PRINTER", "{'printerName':'XP-80C','newName':'  '}", "thiếu tham số newName")]
        [InlineData("SET_DEFAULT_PRINTER", "{'printerName':80}", "printerName của lệnh phải là chuỗi")]
        [InlineData("PRINT_SAMPLE", "{'printerName':'XP-80C','kind':'label','across':'2'}", "across của lệnh phải là số nguyên")]
        [InlineData("SET_PAPER_SIZE", "{'printerName':'XP-80C','paperSize':'W50H30','reversePortrait':'yes'}", "reversePortrait của lệnh phải là true")]
        [InlineData("INSTALL_PRINTER_DRIVER", "{'packageId':101,'downloadToken':'sdt_0123456789abcdefXYZ'}", "thiếu tham số model")]
        [InlineData("ADD_PRINTER", "{'printerName':'Quầy 2','driverName':'XP-80C'}", "thiếu tham số portName")]
        [InlineData("PRINT_TESTPAGE", "{}", "không biết lệnh: PRINT_TESTPAGE")]
        public async Task BadArgumentsAndCommands_FailBeforeAnythingRuns(string command, string args, string message)
        {
            // No PowerShell behind the runner: a handler that ran would throw, not fail.
            _standIn.SetEnv("SUPPORT_POWERSHELL", Path.Combine(_standIn.Folder, "no-powershell"));
            var executor = new AgentCommandExecutor(new PowerShellRunner(), Offline);
            // Newtonsoft's JObject.Parse accepts the single-quoted JSON of the rows.
            CommandExecution result = await executor.ExecuteAsync(command, JObject.Parse(args), CancellationToken.None);
            Assert.False(result.Success);
            Assert.Equal("UNKNOWN_ERROR", result.ErrorCode);
            // Contains rather than Equal, so the message may carry more text around the expected
            // part.
            Assert.Contains(message, result.ErrorMessage);
        }

        [Theory]
        [InlineData("SET_DEFAULT_PRINTER", "{'printerName':'Máy không có'}", "PRINTER_NOT_FOUND")]
        // This handler throws before it returns its task.
        [InlineData("INSTALL_PRINTER_DRIVER", "{'model':'XP-80C','packageId':101,'downloadToken':'token'}", "DRIVER_DOWNLOAD_FAILED")]
        public async Task HandlerFailures_KeepTheirCode(string command, string args, string code)
        {
            var executor = new AgentCommandExecutor(new PowerShellRunner(), Offline);
            CommandExecution result = await executor.ExecuteAsync(command, JObject.Parse(args), CancellationToken.None);
            Assert.False(result.Success);
            Assert.Equal(code, result.ErrorCode);
            // A failed command carries no data, only its code.
            Assert.Null(result.Data);
        }

        private string GrantFor(int packageId)
        {
            // WebClient.UploadString posts the body. The hub answers with a downloadToken for that
            // package, which the install command must present.
            string grant = Web().UploadString(_hub.BaseUrl + "/api/driver-setup/grant", "{\"packageId\":" + packageId + "}");
            return (string)JObject.Parse(grant)["downloadToken"];
        }

        [Fact]
        public async Task DriverInstall_FromTheServer_InstallsThePackage()
        {
            // This config points at the hub fixture, unlike Offline, so the download can succeed.
            var config = new SupportAgentConfig(_hub.BaseUrl, "123456", null, "test-device", null);
            var executor = new AgentCommandExecutor(new PowerShellRunner(), config);
            var args = new JObject { ["model"] = "XP-80C", ["packageId"] = 101, ["downloadToken"] = GrantFor(101) };
            CommandExecution result = await executor.ExecuteAsync("INSTALL_PRINTER_DRIVER", args, CancellationToken.None);
            // ErrorMessage becomes the failure text, so a failed install shows why.
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("xp80c.inf", (string)result.Data["infName"]);
            Assert.Empty(result.Data["publisherNotes"]);
        }

        [Fact]
        public async Task Cancellation_StopsTheWaitForAHandlerThatTakesNoToken()
        {
            var executor = new AgentCommandExecutor(new PowerShellRunner(), Offline);
            using (var cancel = new CancellationTokenSource())
            {
                Task<CommandExecution> running = executor.ExecuteAsync("GET_SYSTEM_INFO", new JObject(), cancel.Token);
                // Cancelled right after the start, so the wait is what gets cancelled.
                // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
                // OperationCanceledException.
                cancel.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
            }
        }
    }
}
