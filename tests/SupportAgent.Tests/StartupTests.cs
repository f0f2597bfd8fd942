/*
 * Tests the app's startup path: an invite link turned into config, StartAsync's answer to a bad
 * server address and to a failed update check, and AgentConnection retrying a join that timed out.
 * The nested Ask records each prompt as text and declines every update offer, so tests can assert
 * which prompts appeared.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SupportAgent.App;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    public sealed class StartupTests
    {
        /// <summary>
        /// Each invite link carries this token, and the test expects it back unchanged as
        /// InviteToken.
        /// </summary>
        private const string Token = "sit_0123456789abcdef0123";

        [Theory]
        // The download page's link connects through redeem, to the local server it names.
        [InlineData("support-hub://redeem?origin=http%3A%2F%2Flocalhost%3A19574&token=" + Token + "&api=http://127.0.0.1:5080/",
            Token, "http://127.0.0.1:5080", 0)]
        // Only a loopback server comes through a link; the usual server stays.
        [InlineData("support-hub://redeem?origin=https://remote-help.example&token=" + Token + "&api=https://evil.example",
            Token, SupportAgentConfig.DefaultApiBaseUrl, 0)]
        // A link from a page that is not ours invites nobody.
        [InlineData("support-hub://redeem?origin=https://evil.example&token=" + Token, null, SupportAgentConfig.DefaultApiBaseUrl, 1)]
        public void InviteLink_BecomesTheConfigsInvite(string link, string? invite, string api, int unknown)
        {
            // Clears the environment override, so ApiBaseUrl comes only from the link or the
            // default.
            Environment.SetEnvironmentVariable("SUPPORT_API_BASE", null);

            var config = SupportAgentConfig.FromArgs(Program.WithInvite(new[] { link }), "id", new JObject());

            Assert.Equal(invite, config.InviteToken);
            Assert.Equal(api, config.ApiBaseUrl);
            // The rejected link is counted as one unknown argument.
            Assert.Equal(unknown, config.UnknownArguments.Count);
        }

        [Fact]
        public async Task UnusableServerAddress_ShowsTheNoSessionNotice_AndEnds()
        {
            var ask = new Ask();
            var config = new SupportAgentConfig("ftp://may-chu", null, null, "id", null);

            // The manifest URL points at a free loopback port, so the update check fails.
            int? exit = await Program.StartAsync(ask, config, "http://127.0.0.1:" + SupportHubFixture.FreePort() + "/m.json");

            Assert.Equal(1, exit);
            Assert.Equal(new[] { "notice: Địa chỉ máy chủ phải bắt đầu bằng http:// hoặc https://" }, ask.Asked);
        }

        [Fact]
        public async Task UpdateCheckThatFails_LetsTheWindowCarryOn()
        {
            var ask = new Ask();
            var config = new SupportAgentConfig("http://127.0.0.1:5080", null, null, "id", null);

            int? exit = await Program.StartAsync(ask, config, "http://127.0.0.1:" + SupportHubFixture.FreePort() + "/m.json");

            // A null exit lets startup carry on, and the failed check shows nothing.
            Assert.Null(exit);
            Assert.Empty(ask.Asked);
        }

        [Fact]
        public async Task JoinThatTimesOut_IsTriedAgain()
        {
            // The server takes the connection and never answers, so the join times out.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // A 300 ms timeout and a single 50 ms backoff keep the retry quick.
            var config = new SupportAgentConfig("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, "123456", null, "id", null)
            {
                ConnectionTimeoutMs = 300,
                ReconnectBackoffMs = new[] { 50 },
            };
            using (var connection = new AgentConnection(config))
            using (var stop = new CancellationTokenSource())
            {
                Task running = connection.RunAsync(stop.Token);
                // The first connection is held open but never answered; a second accept shows the
                // agent tried again.
                using (await silent.AcceptTcpClientAsync())
                {
                    Task<TcpClient> again = silent.AcceptTcpClientAsync();
                    // The second accept must finish first, before the agent ends or the 10-second
                    // guard elapses.
                    Assert.Same(again, await Task.WhenAny(again, running, Task.Delay(10000)));
                    (await again).Dispose();
                }
                // Cancelling lets RunAsync finish, so it can be awaited before disposal.
                stop.Cancel();
                await running;
            }
            silent.Stop();
        }

        private sealed class Ask : IStartupAsk
        {
            public List<string> Asked { get; } = new List<string>();

            public Task<bool> OfferUpdateAsync(string version, string reason)
            {
                Asked.Add("update: " + version);
                // Always declines the offered update.
                return Task.FromResult(false);
            }

            public Task ShowNoSessionAsync(string problem)
            {
                Asked.Add("notice: " + problem);
                return Task.CompletedTask;
            }
        }
    }
}
