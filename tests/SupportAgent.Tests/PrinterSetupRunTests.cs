/*
 * End-to-end tests of the RUN_PRINTER_SETUP command and of the printer page in AgentForm. The
 * first test opens a session on the SupportHubFixture hub, connects a form, sends the command
 * through the tester and answers each question on the page by its title. It then reads the agent's
 * frames from the hub's tester log and checks the printer state file kept by _standIn. Other tests
 * cover consent refusal, a stop chosen from the close question, and the paper guide of a dual
 * printer through the scripted Host. Waiting is done by polling with Until, and every touch of a
 * control is routed through UiThread.Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.App;
using SupportAgent.App.PrinterSetup;
using SupportAgent.Core;
using SupportAgent.Core.AgentPrinterSetup;
using Xunit;

namespace SupportAgent.Tests
{
    /// <summary>RUN_PRINTER_SETUP on the printer page of the main window. The window's tests make controls, so
    /// they need a display (xvfb-run).</summary>
    [Collection("PowerShell stand-in")]
    public sealed class PrinterSetupRunTests : IClassFixture<SupportHubFixture>, IDisposable
    {
        /// <summary>
        /// xUnit makes one hub for the whole class and hands it to each test instance.
        /// </summary>
        private readonly SupportHubFixture _hub;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh _standIn, which
        /// Dispose releases.
        /// </summary>
        private readonly PrintStandIn _standIn = new PrintStandIn();

        public PrinterSetupRunTests(SupportHubFixture hub)
        {
            _hub = hub;
        }

        public void Dispose() => _standIn.Dispose();

        [Fact]
        public async Task ServersCommand_InstallsTheLabelPrinterFromTheCatalogue_OnThePage_AndAnswersWithTheSummary()
        {
            // The tester's "open" reply carries the session number and a six-digit code, and both
            // are taken out with regexes.
            string opened = _hub.Tester("open");
            int session = int.Parse(Regex.Match(opened, @"session #(\d+)").Groups[1].Value);
            // The config joins the hub using the session's code under a device name built from the
            // session number.
            var config = new SupportAgentConfig(_hub.BaseUrl, Regex.Match(opened, @"code (\d{6})").Groups[1].Value, null, "device-" + session, null);
            // The page's questions and their answers: its own consent, the dual printer's use, two
            // labels across, the sample came out.
            var answers = new Dictionary<string, int>
            {
                [AgentPrinterSetupFlow.ConsentAsk().Title] = 0,
                ["Máy in Xprinter XP-365B"] = 0,
                ["Khổ tem — Xprinter XP-365B"] = 1,
                ["Tem mẫu — Xprinter XP-365B"] = 0,
            };
            AgentForm form = null;
            // The form must be created and shown on the UI thread.
            UiThread.Run(() => { form = new AgentForm(config, new PowerShellRunner()); form.Show(); });
            try
            {
                // The command is sent only after the agent's ready frame shows up in the log,
                // within 30 s.
                await Until(() => Frames(session).Any(f => (string)f["type"] == "ready"), 30);
                _hub.Tester("cmd RUN_PRINTER_SETUP {\"mode\":\"setup\"}");
                // Each poll clicks the chosen option of the current question, presses Xong once
                // the Cards screen offers it, and returns the result frame. Until keeps polling
                // while that frame is null, for at most 240 s. An unknown question title fails the
                // test from inside the poll.
                JObject result = await Until(() =>
                {
                    UiThread.Run(() =>
                    {
                        AskItem asked = Layer(form).Queue.Current;
                        if (asked != null)
                        {
                            Assert.True(answers.TryGetValue(asked.Ask.Title, out int pick), "unexpected question: " + asked.Ask.Title + " · " + asked.Ask.Message);
                            UiThread.Click(Layer(form), asked.Ask.Options[pick]);
                        }
                        // Once the install is done the cards offer "Xong", which ends the run.
                        AgentScreenState page = form.Controls.OfType<PrinterSetupView>().SingleOrDefault()?.State;
                        if (page?.Screen == AgentScreen.Cards) page.Buttons.FirstOrDefault(b => b.Text == "Xong")?.Action();
                    });
                    return Frames(session).FirstOrDefault(f => (string)f["type"] == "result");
                }, 240);

                List<JObject> frames = Frames(session);
                // The statuses must be exactly these two, in this order, with nothing else.
                Assert.Equal(new[] { "WAITING_FOR_USER", "RUNNING" }, frames.Where(f => (string)f["type"] == "status").Select(f => (string)f["status"]));
                Assert.Contains(frames, f => (string)f["type"] == "chatMessage" && ((string)f["text"]).StartsWith("Đã tải và cài gói 103"));
                Assert.True((bool)result["success"], (string)result["errorMessage"]);
                JObject data = (JObject)result["data"];
                JToken installed = Assert.Single(data["installed"]);
                Assert.Equal("Xprinter XP-365B", (string)installed["printer"]);
                Assert.Contains("driver từ kho Support Hub", (string)installed["detail"]);
                Assert.Empty(data["failed"]);
                // The customer's own default printer is left alone.
                Assert.Equal(JTokenType.Null, data["madeDefault"].Type);
                Assert.Equal(new[] { false, false, false }, new[] { "needsRestart", "sessionEnded", "closedByCustomer" }.Select(k => (bool)data[k]));
                JObject state = JObject.Parse(File.ReadAllText(_standIn.State));
                JToken queue = state["printers"].Single(p => (string)p["name"] == "Xprinter XP-365B");
                // The _standIn state file shows the queue placed on USB002 with the driver name it
                // recorded.
                Assert.Equal(("USB002", "XP-365B (stand-in)"), ((string)queue["portName"], (string)queue["driverName"]));
                // Two labels across: 72 × 23.1 mm, a custom size the driver takes.
                Assert.Equal((256, 720, 231), ((int)queue["userPage"]["paperSize"], (int)queue["userPage"]["paperWidth"], (int)queue["userPage"]["paperLength"]));
                // The default printer is still the one that was default before the run.
                Assert.Equal("Canon LBP2900", (string)state["defaultPrinter"]);
                Assert.Contains(state["printed"], j => (string)j["printer"] == "Xprinter XP-365B" && (string)j["document"] == "In mau - Ho tro tu xa");
            }
            finally { Close(form); }
        }

        [Fact]
        public async Task ThePagesConsentRefused_OrItsStopFromTheCloseQuestion_StepsThePageOutAtOnce()
        {
            AgentForm form = null;
            // This config has no pairing code, so the test drives the page directly and not
            // through the hub.
            UiThread.Run(() => { form = new AgentForm(new SupportAgentConfig("http://127.0.0.1:9", null, null, "page", null), new PowerShellRunner()); form.Show(); });
            try
            {
                // Answering "Không" to the page's own consent question makes AskAsync return
                // false, and the page must then leave printer mode within 2 s.
                Task<bool> consent = new DesktopConsentPrompt().AskAsync("RUN_PRINTER_SETUP", "Cài máy in", CancellationToken.None);
                await Answer(form, AgentPrinterSetupFlow.ConsentAsk().Title, "Không");
                Assert.False(await consent);
                await Until(() => !Ui(() => form.PrinterMode), 2);

                // The "none" demo machine finds no printer, so the shared session stops on the
                // NothingFound screen.
                Task<JObject> run = PrinterSetupSession.Shared.RunWithAsync(new JObject(), new DemoPrinterMachine("none"), _ => { }, CancellationToken.None);
                await Until(() => Ui(() => form.Controls.OfType<PrinterSetupView>().SingleOrDefault()?.State?.Screen == AgentScreen.NothingFound), 20);
                // Closing the form during a run asks a question instead. Choosing the stop option
                // ends the run with closedByCustomer, and the form stays undisposed.
                UiThread.Run(() => form.Close());
                await Answer(form, "Đóng màn Cài máy in?", "Dừng cài máy in");
                JObject summary = await run;
                Assert.True((bool)summary["closedByCustomer"]);
                Assert.False((bool)summary["sessionEnded"]);
                // Stopped by the customer: no lingering on the finished screen.
                await Until(() => !Ui(() => form.PrinterMode), 2);
                Assert.False(form.IsDisposed);
            }
            finally { Close(form); }
        }

        [Fact]
        public async Task PaperGuide_ReachesTheCardOfADualPrinter_WhileItInstalls_AndAsAPair()
        {
            // The flow writes its files into _standIn's folder and reports to the scripted Host,
            // not to a window.
            var host = new Host();
            var flow = new AgentPrinterSetupFlow(new DemoPrinterMachine("dual"), host, _standIn.Folder);
            using (var session = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                Task<AgentSetupSummary> run = flow.RunAsync(AgentSetupMode.Setup, null, session.Token);
                // Split into two queues while it installs, then its paper set up again from the pair's card.
                AgentCard pair = await Until(() => flow.IsWorking ? null
                    : host.State?.Cards.FirstOrDefault(c => c.Title.EndsWith("(In tem + In hóa đơn)") && c.Open != null), 20);
                await pair.Open();
                await host.State.Buttons.Single(b => b.Text == "Xong").Action();
                AgentSetupSummary summary = await run;

                Assert.Equal("Xprinter XP-365B - In tem", Assert.Single(summary.Installed).Printer);
                // Two guides come from the install itself and one from the pair's card. The pair's
                // title carries two spaces before the bracket.
                Assert.Equal(new[] { "Xprinter XP-365B", "Xprinter XP-365B", "Xprinter XP-365B  (In tem + In hóa đơn)" }, host.Guided);
            }
        }

        /// <summary>Answers like a customer whose every sample first comes out blank, so each shows the paper
        /// guide; presses "Đã lắp giấy" on whichever card carries the guide, and keeps the guided cards' titles.</summary>
        private sealed class Host : IAgentSetupHost
        {
            /// <summary>
            /// _samples counts the sample questions answered. Even counts pick option 1 and odd
            /// counts pick option 0, so every second sample gets the other answer.
            /// </summary>
            private int _samples;
            /// <summary>
            /// _guidedAt holds the _samples value at which a guide was last pressed, so each
            /// sample's guide is pressed once, however often Show repeats the card.
            /// </summary>
            private int _guidedAt = -1;
            private bool _split;
            public List<string> Guided { get; } = new List<string>();
            /// <summary>
            /// State is volatile because the flow calls Show on its own thread while the test polls
            /// State from another.
            /// </summary>
            public volatile AgentScreenState State;

            public Task<AgentAnswer> AskAsync(AgentAsk ask, CancellationToken cancellationToken)
            {
                List<string> options = ask.Options.ToList();
                // FindIndex returns -1 when nothing matches, and Math.Max then falls back to
                // option 0.
                int pick = Math.Max(0, options.FindIndex(o => o.StartsWith("Giấy 2 tem") || o == "Thiết lập khổ giấy và in thử"));
                if (options.Contains("Không ra giấy")) pick = _samples++ % 2 == 0 ? 1 : 0;
                // The first time both queues are made; the pair's own setup then prints labels.
                if (options.Contains("Cả hai (tạo 2 máy in)")) { pick = _split ? 0 : 2; _split = true; }
                return Task.FromResult(new AgentAnswer(pick, null, -1));
            }

            public void Show(AgentScreenState state)
            {
                State = state;
                AgentCard guided = state.Cards.FirstOrDefault(c => c.ActionText == "Đã lắp giấy");
                if (guided == null || _guidedAt == _samples) return;
                _guidedAt = _samples;
                Guided.Add(guided.Title);
                // Task.Run presses the guide on the thread pool, so Show returns without waiting
                // for the guided step.
                Task.Run(guided.Action);
            }

            /// <summary>
            /// The remaining host calls do nothing, and PickFolderAsync answers with null.
            /// </summary>
            public void Activity(bool busy, string title, string detail, double? progress) { }
            public void Log(string line) { }
            public Task<string> PickFolderAsync(string description) => Task.FromResult<string>(null);
            public void OpenUrl(string url) { }
        }

        /// <summary>
        /// Single throws unless the form holds exactly one AskLayer.
        /// </summary>
        private static AskLayer Layer(AgentForm form) => form.Controls.OfType<AskLayer>().Single();

        /// <summary>
        /// Ui runs the read on the UI thread and returns its value to the calling thread.
        /// </summary>
        private static T Ui<T>(Func<T> read)
        {
            T value = default(T);
            UiThread.Run(() => value = read());
            return value;
        }

        /// <summary>
        /// Returns false until a question with this title is current, then clicks the option and
        /// returns true, which ends the polling. It waits at most 20 s.
        /// </summary>
        private static Task Answer(AgentForm form, string title, string option)
            => Until(() => Ui(() =>
            {
                if (Layer(form).Queue.Current?.Ask.Title != title) return false;
                UiThread.Click(Layer(form), option);
                return true;
            }), 20);

        /// <summary>
        /// Until polls every 100 ms until the value differs from its type's default. For bool that
        /// means until true, and for references until non-null. The time limit is checked only
        /// after a default value, so a value arriving late still wins. An exception thrown by value
        /// stops the wait.
        /// </summary>
        private static async Task<T> Until<T>(Func<T> value, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                T got = value();
                if (!EqualityComparer<T>.Default.Equals(got, default(T))) return got;
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(seconds), "not within " + seconds + " s");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Only log lines tagged with this session's number and "&lt;" and ending in a JSON object
        /// are kept. Each one is parsed in log order.
        /// </summary>
        private List<JObject> Frames(int session)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                string log = web.DownloadString(_hub.BaseUrl + "/tester/log");
                return Regex.Matches(log, @"\[#" + session + @" <\] (\{.*\})\s*$", RegexOptions.Multiline).Cast<Match>()
                    .Select(m => JObject.Parse(m.Groups[1].Value)).ToList();
            }
        }

        /// <summary>
        /// Close is null-safe for a form that was never made. Leaving printer mode with no delay
        /// before Close keeps the page from lingering.
        /// </summary>
        private static void Close(AgentForm form)
        {
            UiThread.Run(() =>
            {
                if (form == null) return;
                form.LeavePrinterModeAfter(0);
                form.Close();
                form.Dispose();
                // The window fits itself to the screen; the other tests' controls are made at full size.
                UiScale.Fit(1, 1, 96f);
            });
        }
    }
}
