using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.App;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    [CollectionDefinition("The shared screen", DisableParallelization = true)]
    public sealed class SharedScreenCollection { }

    // The screen is shared for real: needs an X display and the user32 stand-in (stubs/user32)
    // on LD_LIBRARY_PATH. No other test's window may sit under the presses, so these run alone.
    [Collection("The shared screen")]
    public sealed class ScreenShareTests : IDisposable
    {
        // The server's end of the socket: every frame the controller sends, a binary one as its
        // header with its "jpeg".
        private readonly List<JObject> _sent = new List<JObject>();
        private readonly List<bool> _sharing = new List<bool>();
        private readonly ScreenShareChannel _channel;
        private readonly ScreenShareController _screen;
        private int _read;

        public ScreenShareTests()
        {
            // The UI thread is there before the overlay makes its forms (UiThread.cs).
            UiThread.Run(() => { });
            _channel = new ScreenShareChannel((text, _) => Keep(JObject.Parse(text)), (bytes, _) =>
            {
                var frame = ScreenFrameCodec.Read(bytes).Value;
                frame.Header["jpeg"] = bytes.Skip(frame.JpegStart).ToArray();
                return Keep(frame.Header);
            }, CancellationToken.None);
            _screen = new ScreenShareController(_ => { }, on => { lock (_sharing) _sharing.Add(on); });
        }

        public void Dispose()
        {
            _screen.StopAll("session_ended");
            // The next test's overlay opens once this one's has closed: under Mono, one overlay thread
            // hiding its forms while another starts can hang them both.
            Until(() => !Open("FrameForm").Any(), "the overlay to close");
        }

        private Task Keep(JObject frame) { lock (_sent) _sent.Add(frame); return Task.CompletedTask; }
        private List<JObject> Texts { get { lock (_sent) return _sent.Where(f => f["jpeg"] == null).ToList(); } }
        private List<JObject> Frames { get { lock (_sent) return _sent.Where(f => f["jpeg"] != null).ToList(); } }
        private void Send(string json) => _screen.Handle(ServerFrame.TryParse(json), _channel);
        private void Input(string input) => Send("{type:'controlInput'," + input + "}");
        private string Acted() => (string)Next("guideAction")["action"];

        // A share the customer allowed when they let the staff in.
        private void Share()
        {
            _screen.ScreenApproved = true;
            Send("{type:'screenStart',viewer:'Nguyễn Văn A',tiles:true}");
            Next("screenState", "sharing");
        }

        // The next text frame of this type (and state) after the last one taken.
        private JObject Next(string type, string state = null)
        {
            JObject found = null;
            Until(() =>
            {
                var texts = Texts;
                int at = texts.FindIndex(_read, t => (string)t["type"] == type && (state == null || (string)t["state"] == state));
                if (at >= 0) { found = texts[at]; _read = at + 1; }
                return found != null;
            }, type + " " + state);
            return found;
        }

        // The tiles of the first whole picture after these frames (of this width).
        private List<JObject> Keyframe(int after, int width = 0)
        {
            List<JObject> tiles = null;
            Until(() => (tiles = Frames.Skip(after).Where(f => f["w"] != null && (width == 0 || (int)f["width"] == width)).GroupBy(f => (int)f["frame"])
                .Select(g => g.ToList()).FirstOrDefault(g => g.Count == TileGrid.Cols * TileGrid.Rows)) != null, "a whole picture");
            return tiles;
        }

        private static void Until(Func<bool> done, string what)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // A read racing the UI threads' changes looks again.
                try { if (done()) return; }
                catch (InvalidOperationException) { }
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "waited for " + what);
                Thread.Sleep(20);
            }
        }


        private static IEnumerable<Form> Open(string type)
            => Application.OpenForms.Cast<Form>().ToList().Where(f => f.GetType().Name == type);

        // The control with this text the customer sees in the open windows of this type (in a
        // window never shown, the one there).
        private static Control Find(string text, string type, Form window = null)
        {
            Control found = null;
            Until(() => (found = (window != null ? new[] { window } : Open(type)).SelectMany(f => UiThread.All(f).Where(c => c.Visible || !f.Visible))
                .FirstOrDefault(c => c.Text == text)) != null, text);
            return found;
        }

        // The customer presses it, on the thread that owns it.
        private static void Press(string text, string type, Form window = null)
        {
            Control button = Find(text, type, window);
            MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            button.Invoke((Action)(() => onClick.Invoke(button, new object[] { EventArgs.Empty })));
        }

        private static int Pixel(Form frame, double x, double y)
            => (int)frame.Invoke((Func<int>)(() =>
            {
                using (var picture = new Bitmap(frame.Width, frame.Height))
                {
                    frame.DrawToBitmap(picture, new Rectangle(Point.Empty, frame.Size));
                    return picture.GetPixel((int)(x * frame.Width), (int)(y * frame.Height)).ToArgb();
                }
            }));

        [Fact]
        public void Share_AllowedBeforehand_SendsTheScreenAsTiles_AnswersElements_AndStopsWhenTheServerSays()
        {
            Share();
            var monitor = Screen.AllScreens[0].Bounds;
            int width = Math.Min(1280, monitor.Width), height = (int)Math.Round(monitor.Height * (width / (double)monitor.Width));
            // Eight JPEGs of the sizes their headers give, covering the scaled screen once.
            var tiles = Keyframe(0);
            Assert.All(tiles, t =>
            {
                using (var image = Image.FromStream(new MemoryStream((byte[])t["jpeg"])))
                    Assert.Equal(((int)t["w"], (int)t["h"], width, height), (image.Width, image.Height, (int)t["width"], (int)t["height"]));
            });
            Assert.Equal(width * height, tiles.Sum(t => (int)t["w"] * (int)t["h"]));

            Send("{type:'screenElements',requestId:'r1'}");
            JObject elements = Next("screenElementsResult");
            Assert.Equal("r1", (string)elements["requestId"]);
            // Where UI Automation is missing (Mono) the answer says so.
            Assert.True(elements["elements"] != null || (string)elements["error"] == "read_failed");

            Send("{type:'screenStop',reason:'no_viewer'}");
            Assert.Equal("no_viewer", (string)Next("screenState", "stopped")["reason"]);
            Assert.Equal(new[] { true, false }, _sharing);
            Until(() => !Open("FrameForm").Any(), "the frame to close");
        }

        [Fact]
        public void NothingIsShownReadOrControlled_WithoutTheCustomersYes()
        {
            // No window to ask in: the question gets its safe answer, a no.
            Send("{type:'screenElements',requestId:'r1'}");
            Send("{type:'controlRequest'}");
            Send("{type:'rtcStart'}");
            Send("{type:'screenStart',viewer:'Nguyễn Văn A'}");

            Assert.Equal("not_sharing", (string)Next("screenElementsResult")["error"]);
            Assert.Equal("not_sharing", (string)Next("controlState")["state"]);
            Assert.Equal("rtc", (string)Next("screenState", "unsupported")["transport"]);
            Next("screenState", "asking");
            Next("screenState", "denied");
            Assert.Empty(_sharing);
            Assert.Empty(Frames);
        }

        [Fact]
        public void SharingBar_PausesWithNothingSent_ResumesWithTheWholeScreen_AndStops()
        {
            Share();
            Keyframe(0);
            Press("Tạm dừng", "BarForm");
            Next("screenState", "paused");
            int sent = Frames.Count;
            Thread.Sleep(1200);
            Assert.Equal(sent, Frames.Count);

            Press("Tiếp tục", "BarForm");
            Next("screenState", "sharing");
            Keyframe(sent);

            Press("Dừng", "BarForm");
            Assert.Equal("customer", (string)Next("screenState", "stopped")["reason"]);
            Assert.Equal(new[] { true, false }, _sharing);
        }

        [Fact]
        public void Annotations_AreDrawnOnTheFrame_ThenExpireOrAreCleared()
        {
            Share();
            Form frame = Open("FrameForm").First();
            int key = frame.TransparencyKey.ToArgb();
            Send("{type:'screenAnnotate',kind:'pointer',points:[[0.8,0.3]],color:'#d97706',ttl:1}");
            Send("{type:'screenAnnotate',kind:'box',points:[[0.2,0.2],[0.4,0.4]],color:'#2563eb',ttl:1}");
            Send("{type:'screenAnnotate',kind:'label',points:[[0.6,0.6]],text:'Bấm vào đây',color:'#16a34a',ttl:1}");
            var marks = new[] { (0.8, 0.3, "#d97706"), (0.2, 0.3, "#2563eb"), (0.6, 0.6, "#16a34a") };
            Until(() => marks.All(m => Pixel(frame, m.Item1, m.Item2) == ColorTranslator.FromHtml(m.Item3).ToArgb()), "the marks");
            // Under Mono, on a loaded machine, looking at the frame without a pause keeps its thread too
            // busy for the expiry timer: the marks' second passes before the next look.
            Thread.Sleep(1500);
            Until(() => marks.All(m => Pixel(frame, m.Item1, m.Item2) == key), "the marks to expire");

            // No ttl: it stays until the staff clears the screen.
            Send("{type:'screenAnnotate',kind:'box',points:[[0.2,0.2],[0.4,0.4]],ttl:0}");
            Until(() => Pixel(frame, 0.2, 0.3) != key, "the box");
            Send("{type:'screenClear'}");
            Until(() => Pixel(frame, 0.2, 0.3) == key, "the box to go");
        }

        [Fact]
        public void QualityAndMonitor_ChangeTheStream_WithAWholeNewPicture()
        {
            Share();
            Keyframe(0);
            int sent = Frames.Count;
            Send("{type:'screenQuality',quality:0.4,maxWidth:640}");
            int width = (int)Next("screenState", "sharing")["width"];
            Assert.Equal(Math.Min(640, Screen.AllScreens[0].Bounds.Width), width);
            // A picture at the old width may still be on its way, as the overlay's frame first shows.
            Keyframe(sent, width);

            // A monitor the machine does not have is its last one.
            sent = Frames.Count;
            Send("{type:'screenMonitor',monitor:8}");
            Assert.Equal(Screen.AllScreens.Length - 1, (int)Next("screenState", "sharing")["monitor"]);
            Keyframe(sent);
        }

        [Fact]
        public void GuideBar_ButtonsReachTheServerThroughTheLimiter_AndAPressOnTheTargetIsReported()
        {
            Share();
            Send("{type:'guideBar',state:'show',step:{n:1,text:'Bấm nút In'},target:{rect:[0.05,0.3,0.2,0.2]}}");
            Press("Xong rồi", "GuideBarForm");
            Assert.Equal("done", Acted());
            // Under half a second after the last: not sent, and the bar stays.
            Press("Dừng", "GuideBarForm");
            Thread.Sleep(600);
            Assert.DoesNotContain(Texts, t => (string)t["action"] == "stop");
            Press("Dừng", "GuideBarForm");
            Assert.Equal("stop", Acted());

            Send("{type:'guideBar',state:'show',step:{n:2,text:'Hỏi nếu không thấy'},target:{rect:[0.05,0.3,0.2,0.2]}}");
            Thread.Sleep(600);
            Press("Không thấy nút", "GuideBarForm");
            Assert.Equal("not_found", Acted());
            Press("Hỏi AI", "GuideBarForm");
            TextBox ask = Open("GuideBarForm").First().Controls.OfType<TextBox>().First();
            ask.Invoke((Action)(() => ask.Text = "Nút In ở đâu?"));
            Thread.Sleep(600);
            Press("Gửi", "GuideBarForm");
            JObject asked = Next("guideAction");
            Assert.Equal(("ask", "Nút In ở đâu?"), ((string)asked["action"], (string)asked["text"]));

            // The customer's own press in the step's target, held as a hand holds it.
            var monitor = Screen.AllScreens[0].Bounds;
            InputInjector.Apply(JObject.Parse("{kind:'down',x:0.15,y:0.4}"), monitor);
            Thread.Sleep(150);
            InputInjector.Apply(JObject.Parse("{kind:'up',x:0.15,y:0.4}"), monitor);
            Assert.Equal(2, (int)Next("guideEvidence")["step"]);
        }

        [Fact]
        public void Control_Allowed_ReachesTheDisplay_NeverTheAgentsWindows_AndEndsOnReleaseRevokeOrSessionEnd()
        {
            AgentForm window = null;
            UiThread.Run(() =>
            {
                window = new AgentForm(new SupportAgentConfig("http://127.0.0.1:1", null, null, "test", new JObject()), new PowerShellRunner());
                Assert.NotEqual(IntPtr.Zero, window.Handle);
            });
            try
            {
                Share();
                void Grant()
                {
                    Send("{type:'controlRequest'}");
                    Next("controlState", "asking");
                    Press(AgentAsks.Allow, null, window);
                    Next("controlState", "granted");
                    // As while sharing: the window is out of the way.
                    UiThread.Run(window.Hide);
                }
                Grant();
                var monitor = Screen.AllScreens[0].Bounds;
                Input("kind:'down',x:0.3,y:0.7");
                Input("kind:'keydown',key:'a'");
                Until(() => GetAsyncKeyState(0x01) < 0 && GetAsyncKeyState(0x41) < 0, "the press and the key");
                Input("kind:'up',x:0.3,y:0.7");
                Until(() => GetAsyncKeyState(0x01) >= 0, "the release");

                // The sharing bar is the agent's own: a press there never arrives.
                Control stop = Find("Dừng", "BarForm");
                Point bar = (Point)stop.Invoke((Func<Point>)(() => stop.PointToScreen(new Point(stop.Width / 2, stop.Height / 2))));
                Input($"kind:'down',x:{(bar.X - monitor.X) / (double)monitor.Width},y:{(bar.Y - monitor.Y) / (double)monitor.Height}");
                Thread.Sleep(300);
                Assert.True(GetAsyncKeyState(0x01) >= 0);

                // The key still held is let go with the control.
                Send("{type:'controlRelease'}");
                Next("controlState", "released");
                Until(() => GetAsyncKeyState(0x41) >= 0, "the key to be let go");

                Grant();
                Press("Thu hồi điều khiển", "BarForm");
                Next("controlState", "revoked");

                // The session ends while the customer is asked: the question goes, and the share.
                Send("{type:'controlRequest'}");
                Next("controlState", "asking");
                Find(AgentAsks.Allow, null, window);
                _screen.StopAll("session_ended");
                Assert.Equal("session_ended", (string)Next("screenState", "stopped")["reason"]);
                Until(() => !UiThread.All(window).Any(c => c.Text == AgentAsks.Allow), "the question to go");
                Assert.Equal(2, Texts.Count(t => (string)t["state"] == "granted"));
            }
            finally
            {
                UiThread.Run(() => { window.Close(); window.Dispose(); });
            }
        }

        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    }
}
