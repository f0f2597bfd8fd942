using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SupportAgent.App;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    /// <summary>The support server stand-in (stubs/SupportHub, built by CI before the tests), on a free port.</summary>
    public sealed class SupportHubFixture : IDisposable
    {
        private readonly Process _hub;

        public SupportHubFixture()
        {
            string dll = Path.Combine(PrintStandIn.Root, "stubs", "SupportHub", "bin", "Debug", "net10.0", "SupportHub.dll");
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            _hub = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + port)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Output is redirected and drained with an empty handler so the hub's output pipe
            // never fills and stalls it.
            _hub.OutputDataReceived += delegate { };
            _hub.BeginOutputReadLine();
            var watch = Stopwatch.StartNew();
            // Polls "list" every 200 ms; once 30 s pass or the process has exited, the
            // WebException escapes and the fixture fails.
            while (true)
            {
                try
                {
                    Tester("list");
                    return;
                }
                catch (WebException) when (watch.Elapsed < TimeSpan.FromSeconds(30) && !_hub.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public string BaseUrl { get; }

        /// <summary>A line typed by the staff at the stand-in's console.</summary>
        public string Tester(string line)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                return web.UploadString(BaseUrl + "/tester", line);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port; it is read, then released for the caller to
            // bind.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited.
            try { _hub.Kill(); } catch (InvalidOperationException) { }
            _hub.Dispose();
        }
    }

    public sealed class RemoteCodeClientTests : IClassFixture<SupportHubFixture>
    {
        private readonly SupportHubFixture _hub;
        private readonly RemoteCodeClient _client;

        public RemoteCodeClientTests(SupportHubFixture hub)
        {
            _hub = hub;
            _client = new RemoteCodeClient(hub.BaseUrl + "/");
        }

        /// <summary>
        /// "123 456" becomes "123456", the form the hub's claim command takes.
        /// </summary>
        private static string Digits(RemoteCodeClient.Code code) => code.Display.Replace(" ", string.Empty);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ClaimedCode_IsAnswered_AndThenGone(bool allow)
        {
            var code = await _client.CreateAsync("device-1", "PC-01 · Win 11 x64", CancellationToken.None);
            Assert.Matches("^[0-9]{3} [0-9]{3}$", code.Display);
            // A code lives about ten minutes; 9 to 10.1 leaves room for request time.
            Assert.InRange((code.ExpiresAtUtc - DateTime.UtcNow).TotalMinutes, 9, 10.1);
            Assert.Equal("waiting", (await _client.StateAsync(code, CancellationToken.None)).Status);

            _hub.Tester("claim " + Digits(code) + " Nguyễn Văn A | Công ty B");
            var state = await _client.StateAsync(code, CancellationToken.None);
            Assert.Equal("claimed", state.Status);
            // The name and company typed after "|" come back joined with " – ".
            Assert.Equal("Nguyễn Văn A – Công ty B", RemoteCodeClient.WhoAsks(state));

            string session = await _client.AnswerAsync(code, allow, CancellationToken.None);
            if (allow)
            {
                Assert.Matches("^[0-9]{6}$", session);
                // The code the answer gives is a session the agent can join.
                Assert.Contains("code " + session, _hub.Tester("list"));
            }
            else
            {
                Assert.Null(session);
            }
            // An answered or refused code is gone: the window stops waiting instead of polling on.
            Assert.Equal("gone", (await _client.StateAsync(code, CancellationToken.None)).Status);
        }

        [Theory]
        [InlineData("cancel")]
        [InlineData("report")]
        public async Task WithdrawnCode_IsGone_AndCannotBeClaimed(string how)
        {
            var code = await _client.CreateAsync("device-2", "PC-02", CancellationToken.None);

            await (how == "cancel" ? _client.CancelAsync(code, CancellationToken.None) : _client.ReportAsync(code, CancellationToken.None));

            Assert.Equal("gone", (await _client.StateAsync(code, CancellationToken.None)).Status);
            // The hub's refusal to claim names how the code was withdrawn.
            Assert.Contains("is " + (how == "cancel" ? "cancelled" : "reported"), _hub.Tester("claim " + Digits(code) + " Ai đó"));
        }

        [Fact]
        public async Task ServerRefusal_CarriesTheServersReason()
        {
            var code = await _client.CreateAsync("device-3", "PC-03", CancellationToken.None);

            // Nobody claimed it yet, so there is nobody to allow in.
            var error = await Assert.ThrowsAsync<RemoteCodeClient.RemoteCodeException>(
                () => _client.AnswerAsync(code, true, CancellationToken.None));

            Assert.Equal("Chưa có nhân viên nào nhập mã này.", error.Message);
        }

        [Theory]
        [InlineData(503, "{\"error\":\"Máy chủ bận.\"}", "Máy chủ bận.")]
        [InlineData(200, "<html>không phải JSON</html>", "Máy chủ hỗ trợ trả lời không đúng dạng.")]
        [InlineData(200, "{\"status\":7}", "Máy chủ hỗ trợ trả lời không đúng dạng.")]
        [InlineData(0, null, "Không kết nối được máy chủ hỗ trợ.")]
        public async Task PollThatMayBeRetried_ThrowsRemoteCodeException(int status, string? body, string message)
        {
            using (var server = new OneReplyServer(status, body))
            {
                var client = new RemoteCodeClient(server.BaseUrl);
                var code = new RemoteCodeClient.Code("rc_1", "secret", "123 456", DateTime.UtcNow);

                var error = await Assert.ThrowsAsync<RemoteCodeClient.RemoteCodeException>(
                    () => client.StateAsync(code, CancellationToken.None));

                Assert.Equal(message, error.Message);
            }
        }

        [Fact]
        public async Task CallersCancel_StaysACancel()
        {
            // -1 accepts requests and never answers, so only the 300 ms token ends the call; that
            // must surface as a cancel, not a RemoteCodeException.
            using (var server = new OneReplyServer(-1, null))
            using (var cancel = new CancellationTokenSource(300))
            {
                var client = new RemoteCodeClient(server.BaseUrl);

                await Assert.ThrowsAnyAsync<OperationCanceledException>(
                    () => client.CreateAsync("device-4", "PC-04", cancel.Token));
            }
        }

        // One reply for every call of the window: the code, its state and the answer to the staff.
        private const string Reply = "{\"codeId\":\"rc_1\",\"secret\":\"s\",\"display\":\"123 456\",\"expiresAt\":\"2099-01-01T00:00:00Z\",\"status\":";

        [Fact]
        public async Task StaffRefused_LeavesNoScreenApprovalForTheNextSession()
        {
            using (var server = new OneReplyServer(200, Reply + "\"claimed\",\"sessionCode\":null}"))
            {
                AgentForm form = Window(server.BaseUrl);
                try
                {
                    await Until(form, "Đã từ chối");
                    // The flag is private, so it is read by reflection.
                    UiThread.Run(() => Assert.False((bool)Field(form, "_screenPreApproved")));
                }
                finally { Close(form); }
            }
        }

        [Fact]
        public async Task ReportThatFails_IsShownAsAFailure()
        {
            // Not in a using: disposed mid-test and again in finally; Dispose only stops a
            // listener still listening.
            var server = new OneReplyServer(200, Reply + "\"waiting\"}");
            AgentForm form = Window(server.BaseUrl);
            try
            {
                await Until(form, "Đang chờ nhân viên nhập mã");
                UiThread.Run(() =>
                {
                    LinkLabel report = UiThread.All(form).OfType<LinkLabel>().First(l => l.Text == "Báo lừa đảo");
                    // OnLinkClicked is protected, so it is invoked by reflection to click the link
                    // as a user would, opening the confirmation.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(report, new object[] { new LinkLabelLinkClickedEventArgs(report.Links[0]) });
                });
                // The server is gone when the customer confirms the report.
                server.Dispose();
                UiThread.Run(() => UiThread.Click(form, "Báo lừa đảo, huỷ mã"));
                await Until(form, "Chưa báo được lừa đảo");
            }
            finally
            {
                Close(form);
                server.Dispose();
            }
        }

        private static AgentForm Window(string api)
        {
            AgentForm form = null;
            UiThread.Run(() => { form = new AgentForm(new SupportAgentConfig(api, null, null, "device-5", null), new PowerShellRunner()); form.Show(); });
            return form;
        }

        private static object Field(AgentForm form, string name)
            => typeof(AgentForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);


        /// <summary>Waits up to 10 seconds for a label of the window to read the title.</summary>
        private static async Task Until(AgentForm form, string title)
        {
            var shown = false;
            // 100 tries of 100 ms, about 10 s.
            for (var i = 0; i < 100 && !shown; i++)
            {
                await Task.Delay(100);
                UiThread.Run(() => shown = UiThread.All(form).OfType<Label>().Any(l => l.Text == title));
            }
            Assert.True(shown, title);
        }

        private static void Close(AgentForm form)
        {
            UiThread.Run(() =>
            {
                form.Close();
                form.Dispose();
                // The window fits itself to the screen; the other tests' controls are made at full size.
                UiScale.Fit(1, 1, 96f);
            });
        }

        /// <summary>Answers every request with one status and body; 0 closes the port first (nothing
        /// listens), -1 never answers.</summary>
        private sealed class OneReplyServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public OneReplyServer(int status, string body)
            {
                // With status 0 the port is taken but never bound, so connecting fails.
                BaseUrl = "http://127.0.0.1:" + SupportHubFixture.FreePort();
                if (status == 0) return;
                _listener.Prefixes.Add(BaseUrl + "/");
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        // GetContextAsync throws once the listener is stopped or closed, which
                        // ends the loop.
                        try { context = await _listener.GetContextAsync(); }
                        catch (Exception) { return; }
                        // The request is accepted and left without a response, so the caller waits
                        // until it cancels.
                        if (status < 0) continue;
                        var bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            public string BaseUrl { get; }

            public void Dispose()
            {
                if (_listener.IsListening) _listener.Stop();
                _listener.Close();
            }
        }
    }
}
