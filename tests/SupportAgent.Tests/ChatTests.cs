/*
 * Checks the customer's chat from two sides. One test runs a full session against the hub fixture:
 * a line said before the agent connects arrives with the history, a later staff line arrives live,
 * and the customer's reply reaches the hub log. Other tests feed AppChat frames directly, parsed
 * as the connection parses them, and record what it sends. The EdgeDock tests run on a UI thread,
 * find the window the dock opens, and drive its text box and buttons with real Click events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.App;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    // The dock's tests need an X display (xvfb-run).
    public sealed class ChatTests : IClassFixture<SupportHubFixture>
    {
        private readonly SupportHubFixture _hub;

        public ChatTests(SupportHubFixture hub)
        {
            _hub = hub;
        }

        /// <summary>A frame as the socket hands it to the chat: parsed the way the connection parses it.</summary>
        private static JObject Frame(string json) => ServerFrame.TryParse(json).Raw;

        /// <summary>
        /// Every frame goes into Sent before the optional send runs. When that send throws, the
        /// frame is still recorded but the send fails.
        /// </summary>
        private static (AppChat Chat, List<string> Sent) Attached(Func<string, Task> send = null)
        {
            var chat = new AppChat();
            var sent = new List<string>();
            chat.Attach((frame, _) => { sent.Add(frame); return send?.Invoke(frame) ?? Task.CompletedTask; }, "http://127.0.0.1:9", () => "agt_test");
            return (chat, sent);
        }

        private static async Task UntilAsync(Func<bool> done, string what)
        {
            // Polls every 100 ms for up to 30 s, then throws with the given text.
            for (var waited = 0; waited < 30000; waited += 100)
            {
                if (done()) return;
                await Task.Delay(100);
            }
            throw new TimeoutException(what);
        }

        private sealed class NoCommands : SupportAgent.Core.ICommandExecutor, IConsentPrompt
        {
            /// <summary>
            /// The chat test sends no commands, so any command would surface as an error, and every
            /// consent question is refused.
            /// </summary>
            public Task<CommandExecution> ExecuteAsync(string command, JObject args, CancellationToken cancellationToken) => throw new InvalidOperationException(command);
            public Task<bool> AskAsync(string command, string label, CancellationToken cancellationToken) => Task.FromResult(false);
        }

        [Fact]
        public async Task Session_BringsTheHistoryAtConnect_ShowsTheStaffsLines_AndTheCustomersReplyReachesTheServer()
        {
            string opened = _hub.Tester("open");
            int session = int.Parse(Regex.Match(opened, @"session #(\d+)").Groups[1].Value);
            // Said before the agent connects: it can only come with the history.
            _hub.Tester("chat Chào anh, em là nhân viên hỗ trợ.");
            var config = new SupportAgentConfig(_hub.BaseUrl, Regex.Match(opened, @"code (\d{6})").Groups[1].Value, null, "chat-device-" + session, null);
            var chat = new AppChat();
            var none = new NoCommands();
            using (var stop = new CancellationTokenSource())
            {
                Task running = SessionRunner.RunAsync(config, none, none, _ => { }, stop.Token, chat: chat);
                // The history is the only way the first line can arrive, so a count of 1 shows it
                // came at connect.
                await UntilAsync(() => chat.Messages.Count == 1, "no history");
                _hub.Tester("chat Anh thử in lại giúp em.");
                await UntilAsync(() => chat.Messages.Count == 2, "the staff's line did not arrive");
                await chat.SendAsync("Dạ, đèn đỏ đang nháy ạ.", CancellationToken.None);
                // The customer's frame carries only type and text; the log line quotes it as the
                // hub received it.
                string said = "[#" + session + " <] {\"type\":\"chatMessage\",\"text\":\"Dạ, đèn đỏ đang nháy ạ.\"}";
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                    await UntilAsync(() => web.DownloadString(_hub.BaseUrl + "/tester/log").Contains(said), "the customer's line did not reach the server");
                stop.Cancel();
                await running;
            }

            // The customer's own line is in Messages as the third entry, after the two staff
            // lines, and it is the only one marked FromCustomer.
            Assert.Equal(new[] { "Chào anh, em là nhân viên hỗ trợ.", "Anh thử in lại giúp em.", "Dạ, đèn đỏ đang nháy ạ." }, chat.Messages.Select(m => m.Text));
            Assert.Equal(new[] { false, false, true }, chat.Messages.Select(m => m.FromCustomer));
            Assert.Equal("Nhân viên hỗ trợ", chat.Messages[0].Name);
            // The ended session took its socket with it: nothing more goes out.
            await chat.SendAsync("còn ai không?", CancellationToken.None);
            Assert.Equal(3, chat.Messages.Count);
        }

        [Fact]
        public async Task Chat_AsksForTheHistory_AndTheHistoryAfterAReconnectReplacesWhatItHad()
        {
            var (chat, sent) = Attached();

            await chat.AskHistoryAsync(CancellationToken.None);
            // m2 has empty text and is expected to be left out, so only m1 remains from this
            // history.
            chat.Handle(Frame("{\"type\":\"chatHistory\",\"messages\":[{\"id\":\"m1\",\"from\":\"staff\",\"name\":\"Chị Lan\",\"text\":\"Chào anh\",\"at\":\"2026-01-05T03:04:00Z\"},{\"id\":\"m2\",\"from\":\"staff\",\"text\":\"\"}]}"));
            chat.Handle(Frame("{\"type\":\"chatMessage\",\"message\":{\"id\":\"m3\",\"from\":\"staff\",\"text\":\"Anh in thử nhé\",\"at\":\"2026-01-05T03:05:00Z\"}}"));
            // The same message again, as when it crossed a history answer on the way.
            chat.Handle(Frame("{\"type\":\"chatMessage\",\"message\":{\"id\":\"m3\",\"from\":\"staff\",\"text\":\"Anh in thử nhé\"}}"));
            // m3 is shown once: a message whose id is already held is not added again.
            Assert.Equal(new[] { "Chào anh", "Anh in thử nhé" }, chat.Messages.Select(m => m.Text));
            // The "at" stamp is read as UTC and shown in local time.
            Assert.Equal(new DateTime(2026, 1, 5, 3, 4, 0, DateTimeKind.Utc).ToLocalTime(), chat.Messages[0].At);
            Assert.Equal("Chị Lan", chat.Messages[0].Name);

            // What was said while the link was down comes only with the history asked after the reconnect.
            await chat.AskHistoryAsync(CancellationToken.None);
            // This history replaces the list rather than adding to it: m1 disappears and m3 is not
            // doubled.
            chat.Handle(Frame("{\"type\":\"chatHistory\",\"messages\":[{\"id\":\"m3\",\"from\":\"staff\",\"text\":\"Anh in thử nhé\"},{\"id\":\"m4\",\"from\":\"customer\",\"text\":\"Dạ\"},{\"id\":\"m5\",\"from\":\"staff\",\"text\":\"Xong rồi\"}]}"));

            // Handling frames sends nothing; only the two history requests went out.
            Assert.Equal(new[] { "{\"type\":\"chatHistoryRequest\"}", "{\"type\":\"chatHistoryRequest\"}" }, sent);
            Assert.Equal(new[] { "Anh in thử nhé", "Dạ", "Xong rồi" }, chat.Messages.Select(m => m.Text));
            // A message from "customer" is marked FromCustomer.
            Assert.True(chat.Messages[1].FromCustomer);
        }

        /// <summary>A click as the button gets it from the mouse.</summary>
        private sealed class Clicker : Control
        {
            /// <summary>
            /// Control.InvokeOnClick is protected, so a Control subclass is needed to raise Click
            /// on another control.
            /// </summary>
            public void On(Control target) => InvokeOnClick(target, EventArgs.Empty);
        }


        private static Form Shown(EdgeDock dock, string status)
        {
            // The window is found as the one form that Show adds to Application.OpenForms. Single
            // fails if Show opened none or more than one.
            var before = Application.OpenForms.Cast<Form>().ToList();
            dock.Show(status);
            return Application.OpenForms.Cast<Form>().Except(before).Single();
        }

        [Fact]
        public void Dock_ShowsTheStatusAndTheChat_SendsTheCustomersLine_AndItsButtonsExpandOrDisconnect()
        {
            UiThread.Run(() =>
            {
                var (chat, sent) = Attached();
                int expanded = 0, disconnected = 0;
                var dock = new EdgeDock(chat, () => disconnected++, () => expanded++);
                // This message arrives before the window exists, so seeing it in the view shows
                // that the dock shows what the chat already holds.
                chat.Handle(Frame("{\"type\":\"chatMessage\",\"message\":{\"id\":\"m1\",\"from\":\"staff\",\"text\":\"Chào anh\"}}"));
                var window = Shown(dock, "Đang kết nối…");
                try
                {
                    dock.SetStatus("Chỉ xem màn hình hay điều khiển khi bạn cho phép.");
                    var controls = UiThread.All(window).ToList();
                    var view = controls.OfType<ChatView>().Single();
                    var click = new Clicker();

                    Assert.True(window.Visible && window.TopMost);
                    var area = Screen.PrimaryScreen.WorkingArea;
                    // The window sits at the bottom right of the primary screen's working area,
                    // WindowFit.Margin in from both edges.
                    Assert.Equal(new[] { area.Right - WindowFit.Margin, area.Bottom - WindowFit.Margin }, new[] { window.Right, window.Bottom });
                    Assert.Contains(controls, c => c is Label && c.Text == "Chỉ xem màn hình hay điều khiển khi bạn cho phép.");
                    Assert.Equal("Chào anh", view.Messages.Single().Text);

                    // m2 arrives while the window is open, and the view list checked below shows
                    // it was added live.
                    chat.Handle(Frame("{\"type\":\"chatMessage\",\"message\":{\"id\":\"m2\",\"from\":\"staff\",\"text\":\"Anh in thử nhé\"}}"));
                    var input = controls.OfType<TextBox>().Single();
                    input.Text = " Dạ, được ạ ";
                    // The send here completes at once, so the effects can be checked right after
                    // the click.
                    click.On(controls.Single(c => c.Text == "Gửi"));
                    // The line is trimmed before it goes out. After a successful send the box is
                    // cleared and the line joins the view without any echo from a server.
                    Assert.Equal("{\"type\":\"chatMessage\",\"text\":\"Dạ, được ạ\"}", sent.Single());
                    Assert.Equal("", input.Text);
                    Assert.Equal(new[] { "Chào anh", "Anh in thử nhé", "Dạ, được ạ" }, view.Messages.Select(m => m.Text));

                    click.On(controls.Single(c => c.Text == "Mở cửa sổ"));
                    click.On(controls.Single(c => c.Text == "Ngắt kết nối"));
                    // Each button calls its own callback exactly once.
                    Assert.Equal(new[] { 1, 1 }, new[] { expanded, disconnected });

                    dock.Hide();
                    Assert.False(window.Visible);
                }
                finally
                {
                    // Disposed even when an assert fails, so the window does not stay open for
                    // later tests.
                    window.Dispose();
                }
            });
        }

        [Fact]
        public void Dock_KeepsALineThatDidNotGoOut_AndClearLeavesNothingForTheNextSession()
        {
            UiThread.Run(() =>
            {
                // Every send fails, as when the connection is down.
                var (chat, _) = Attached(frame => throw new WebException("mất mạng"));
                var dock = new EdgeDock(chat, () => { }, () => { });
                chat.Handle(Frame("{\"type\":\"chatHistory\",\"messages\":[{\"id\":\"m1\",\"from\":\"staff\",\"text\":\"Chào anh\"}]}"));
                var window = Shown(dock, "Đang được hỗ trợ");
                try
                {
                    var controls = UiThread.All(window).ToList();
                    var input = controls.OfType<TextBox>().Single();
                    input.Text = "Dạ";
                    new Clicker().On(controls.Single(c => c.Text == "Gửi"));
                    // A failed send keeps the text in the box and adds nothing to the chat, so the
                    // customer can try again.
                    Assert.Equal("Dạ", input.Text);
                    Assert.Single(chat.Messages);

                    // Clear empties the box, the chat and the view together, so the next session
                    // starts with nothing.
                    dock.Clear();

                    Assert.Equal("", input.Text);
                    Assert.Empty(chat.Messages);
                    // The ChatView found before Clear is the same control, so its empty list shows
                    // the view was emptied in place.
                    Assert.Empty(controls.OfType<ChatView>().Single().Messages);
                }
                finally
                {
                    window.Dispose();
                }
            });
        }
    }
}
