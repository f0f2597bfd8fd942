using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>
    /// The session's screen share: what the staff sees of this machine, what they draw on it,
    /// the AI's step guide and the staff's hands on the mouse and keyboard. Nothing is shown or
    /// done without the customer's yes in the window (or the yes given when they let this staff
    /// member in), and the red frame and its bar stay on the screen the whole time, with pause,
    /// stop and the return of control one click away.
    /// </summary>
    /// <remarks>
    /// What goes back to the server: screenState {"state":"asking"|"sharing"|"paused"|"denied"|
    /// "stopped"} ("sharing" and "paused" with monitor, monitors, width, height; "stopped" with
    /// reason), and "unsupported" with "transport":"rtc" for an rtcStart, since no WebRTC stack
    /// is here and the viewer stays on tiles; controlState "asking"|"granted"|"denied"|"released"
    /// |"revoked"|"not_sharing". Each binary frame is one JPEG, of the changed cell (tiles) or of
    /// the whole scaled screen, with a header {"frame":n,"x","y","w","h" of the JPEG on the
    /// scaled screen,"width","height","pointer":{"x","y","shape"} or null}; a frame whose only
    /// news is the pointer carries the header alone.
    /// </remarks>
    internal sealed class ScreenShareController : IScreenShare
    {
        private readonly Action<string> _log;
        private readonly Action<bool> _onSharing;
        private readonly object _sync = new object();
        private readonly GuideActionLimiter _limiter = new GuideActionLimiter();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        // Cancelled by StopAll, so a question still on the screen is taken back.
        private CancellationTokenSource _stopping = new CancellationTokenSource();
        private Share _share;
        private bool _askingScreen;

        public ScreenShareController(Action<string> log, Action<bool> onSharing)
        {
            _log = log;
            _onSharing = onSharing;
        }

        /// <summary>The customer already allowed the screen when they let this staff member in.
        /// It answers the first screen request, once.</summary>
        public bool ScreenApproved { get; set; }

        public void Handle(ServerFrame frame, ScreenShareChannel channel)
        {
            Share share;
            lock (_sync) share = _share;
            switch (frame.Kind)
            {
                case "screenStart":
                    Start(new ScreenStartRequest(frame), channel);
                    break;
                case "screenStop":
                    Stop(share, ScreenStopReason.Normalize(frame.Reason));
                    break;
                case "screenTiles":
                    if (share == null) break;
                    lock (share) { share.Tiles = true; share.Key = true; }
                    share.Wake.Set();
                    break;
                case "screenMonitor":
                    if (share != null) Move(share, new ScreenStartRequest(frame).Monitor);
                    break;
                case "screenQuality":
                    if (share == null) break;
                    // A quality the staff picks gets one sharp picture, then the steady quality.
                    lock (share)
                    {
                        share.Quality = ScreenStartRequest.QualityOf(frame.Raw);
                        share.MaxWidth = ScreenStartRequest.WidthOf(frame.Raw);
                        share.Key = share.Sharp = true;
                    }
                    share.Wake.Set();
                    SendState(share);
                    break;
                case "screenAnnotate":
                    var shape = ScreenAnnotation.From(frame);
                    if (share != null && shape != null) share.Overlay.Annotate(shape);
                    break;
                case "screenClear":
                    share?.Overlay.ClearAnnotations();
                    break;
                case "screenElements":
                    Elements(frame, channel, share);
                    break;
                case "guideBar":
                    Guide(frame, share);
                    break;
                case "controlRequest":
                    RequestControl(share, channel);
                    break;
                case "controlInput":
                    // Paused, the staff cannot see where their input would land.
                    if (share == null || !share.Controlled || share.Paused) break;
                    Rectangle bounds;
                    lock (share) bounds = share.Bounds;
                    InputInjector.Apply(frame.Raw, bounds);
                    break;
                case "controlRelease":
                    EndControl(share, "released", "[điều khiển] Nhân viên đã trả lại quyền điều khiển.");
                    break;
                case "rtcStart":
                    Send(channel.SendStateAsync("unsupported", new JObject { ["transport"] = "rtc" }));
                    break;
            }
        }

        public void StopAll(string reason)
        {
            CancellationTokenSource stopping;
            Share share;
            lock (_sync)
            {
                stopping = _stopping;
                _stopping = new CancellationTokenSource();
                share = _share;
            }
            stopping.Cancel();
            Stop(share, ScreenStopReason.Normalize(reason));
        }

        private void Start(ScreenStartRequest request, ScreenShareChannel channel)
        {
            Share current;
            bool approved = false;
            CancellationToken token;
            lock (_sync)
            {
                current = _share;
                if (current == null)
                {
                    // One question at a time; a repeated request waits for its answer.
                    if (_askingScreen) return;
                    _askingScreen = true;
                    approved = ScreenApproved;
                    ScreenApproved = false;
                }
                token = _stopping.Token;
            }
            if (current != null)
            {
                // Already shared with this staff: the new request only changes how.
                lock (current)
                {
                    current.Fps = request.Fps;
                    current.MaxWidth = request.MaxWidth;
                    current.Quality = request.JpegQuality;
                    current.Tiles = request.Tiles;
                    current.MaskApps = request.MaskApps;
                    current.Key = true;
                }
                Move(current, request.Monitor);
                return;
            }
            Run(async () =>
            {
                bool allowed = approved;
                try
                {
                    if (!allowed)
                    {
                        _log("[màn hình] " + request.Viewer + " xin xem màn hình của bạn.");
                        Send(channel.SendStateAsync("asking"));
                        using (var asking = CancellationTokenSource.CreateLinkedTokenSource(token, channel.SessionToken))
                            allowed = await DesktopConsentPrompt.AskScreenAsync(request.Viewer, asking.Token).ConfigureAwait(false);
                    }
                }
                finally
                {
                    lock (_sync) _askingScreen = false;
                }
                if (!allowed)
                {
                    _log("[màn hình] Bạn đã từ chối cho xem màn hình.");
                    Send(channel.SendStateAsync("denied"));
                    return;
                }
                Share share = Open(request, channel);
                lock (_sync)
                {
                    // The session ended while the window was being asked.
                    if (!token.IsCancellationRequested) _share = share;
                }
                if (token.IsCancellationRequested)
                {
                    share.Watcher.Dispose();
                    share.Overlay.Dispose();
                    return;
                }
                _onSharing(true);
                SendState(share);
                _log("[màn hình] Đang chia sẻ màn hình với " + request.Viewer + ". Bấm “Tạm dừng” hoặc “Dừng” trên thanh ở mép trên bất cứ lúc nào.");
                new Thread(() => Capture(share)) { IsBackground = true, Name = "screen-capture" }.Start();
            });
        }

        private Share Open(ScreenStartRequest request, ScreenShareChannel channel)
        {
            var share = new Share
            {
                Channel = channel,
                Viewer = request.Viewer,
                Fps = request.Fps,
                MaxWidth = request.MaxWidth,
                Quality = request.JpegQuality,
                Tiles = request.Tiles,
                MaskApps = request.MaskApps,
            };
            share.Bounds = MonitorBounds(request.Monitor, out share.Monitor);
            share.Overlay = new ScreenOverlay(share.Bounds, share.Viewer, paused => Pause(share, paused), () => Stop(share, "customer"),
                () => EndControl(share, "revoked", "[điều khiển] Bạn đã thu hồi quyền điều khiển."),
                (action, text) => GuideAction(share, action, text));
            X11ColorKey.FollowKeyedForms();
            share.Watcher = new GuideClickWatcher(step =>
            {
                string evidence = GuideEvidence.PressedFrame(step);
                if (evidence != null) Send(share.Channel.SendTextAsync(evidence));
            });
            return share;
        }

        private void Pause(Share share, bool paused)
        {
            if (share.Stopped) return;
            lock (share)
            {
                share.Paused = paused;
                share.Key = true;
            }
            // The bar already shows it; the frame turns amber and the guide bar goes.
            share.Overlay.SetPaused(paused);
            if (paused) share.Watcher.Clear();
            share.Wake.Set();
            SendState(share);
            _log(paused ? "[màn hình] Đã tạm dừng chia sẻ màn hình." : "[màn hình] Đã tiếp tục chia sẻ màn hình.");
        }

        private void Stop(Share share, string reason)
        {
            lock (_sync)
            {
                if (share == null || share.Stopped) return;
                share.Stopped = true;
                if (_share == share) _share = null;
            }
            share.Wake.Set();
            if (share.Controlled)
            {
                share.Controlled = false;
                InputInjector.ReleaseAll();
                Send(share.Channel.SendTextAsync(ControlFrames.State("released")));
            }
            share.Watcher.Dispose();
            share.Overlay.Dispose();
            Send(share.Channel.SendStateAsync("stopped", new JObject { ["reason"] = reason }));
            _onSharing(false);
            _log("[màn hình] Đã dừng chia sẻ màn hình: " + ScreenStopReason.Describe(reason) + ".");
        }

        private void Move(Share share, int monitor)
        {
            int index;
            Rectangle bounds = MonitorBounds(monitor, out index);
            bool moved;
            lock (share)
            {
                moved = bounds != share.Bounds;
                share.Bounds = bounds;
                share.Monitor = index;
                share.Key = true;
            }
            if (moved)
            {
                share.Overlay.MoveTo(bounds);
                share.Watcher.Clear();
                _log("[màn hình] Đang chia sẻ màn hình " + (index + 1) + ".");
            }
            share.Wake.Set();
            SendState(share);
        }

        private void SendState(Share share)
        {
            Rectangle bounds;
            int monitor, width;
            lock (share)
            {
                bounds = share.Bounds;
                monitor = share.Monitor;
                width = Math.Min(share.MaxWidth, bounds.Width);
            }
            // The size TileStream.Scale gives the picture.
            var size = new JObject
            {
                ["monitor"] = monitor,
                ["monitors"] = Screen.AllScreens.Length,
                ["width"] = width,
                ["height"] = (int)Math.Round(bounds.Height * (width / (double)bounds.Width)),
            };
            Send(share.Channel.SendStateAsync(share.Paused ? "paused" : "sharing", size));
        }

        private static Rectangle MonitorBounds(int monitor, out int index)
        {
            // A monitor the machine does not have is the last one it has.
            Screen[] screens = Screen.AllScreens;
            index = Math.Min(monitor, screens.Length - 1);
            return screens[index].Bounds;
        }

        private void Elements(ServerFrame frame, ScreenShareChannel channel, Share share)
        {
            string id = ScreenElements.RequestIdOf(frame.Raw);
            if (id == null) return;
            if (share == null || share.Paused)
            {
                Send(channel.SendTextAsync(ScreenElements.Error(id, "not_sharing")));
                return;
            }
            Rectangle bounds;
            int monitor;
            lock (share)
            {
                bounds = share.Bounds;
                monitor = share.Monitor;
            }
            // The walk may take its whole budget; the socket's reader does not wait for it.
            Run(() =>
            {
                Send(channel.SendTextAsync(UiAutomation.Elements(id, monitor, bounds) ?? ScreenElements.Error(id, "read_failed")));
                return Task.CompletedTask;
            });
        }

        private void Guide(ServerFrame frame, Share share)
        {
            GuideBarFrame guide = GuideBarFrame.From(frame.Raw);
            if (guide == null)
            {
                _log("[hướng dẫn] Máy chủ gửi một bước hướng dẫn không đọc được; bỏ qua.");
                return;
            }
            // The guide points at what the staff sees; paused, they see nothing.
            if (share == null || share.Paused) return;
            share.Overlay.Guide(guide);
            if (!guide.Show)
            {
                share.Watcher.Clear();
                return;
            }
            Rectangle? target = null;
            if (guide.Target != null)
            {
                Rectangle bounds;
                lock (share) bounds = share.Bounds;
                GuideRect on = guide.Target.On(new GuideRect(bounds.X, bounds.Y, bounds.Width, bounds.Height));
                target = new Rectangle(on.X, on.Y, on.Width, on.Height);
            }
            share.Watcher.Watch(guide.Step, target);
            if (guide.Step > 0 && guide.Step != share.GuideStep && guide.Text.Length > 0)
                _log("[hướng dẫn] Bước " + guide.Step + ": " + guide.Text.Replace('\n', ' '));
            share.GuideStep = guide.Step;
        }

        /// <summary>A guide bar button: true when it went to the server.</summary>
        private bool GuideAction(Share share, string action, string text)
        {
            if (share.Stopped) return false;
            // Built first, so an empty question does not use up the limiter's turn.
            string built = GuideActions.Build(action, text);
            if (built == null) return false;
            lock (_limiter)
            {
                if (!_limiter.Allow(action, _clock.ElapsedMilliseconds)) return false;
            }
            Send(share.Channel.SendTextAsync(built));
            if (action == GuideActions.Stop) share.Watcher.Clear();
            return true;
        }

        private void RequestControl(Share share, ScreenShareChannel channel)
        {
            if (share == null)
            {
                Send(channel.SendTextAsync(ControlFrames.State("not_sharing")));
                return;
            }
            CancellationToken token;
            lock (_sync)
            {
                if (share.Controlled || share.AskingControl) return;
                share.AskingControl = true;
                token = _stopping.Token;
            }
            _log("[điều khiển] " + share.Viewer + " xin điều khiển chuột và bàn phím của bạn.");
            Send(share.Channel.SendTextAsync(ControlFrames.State("asking")));
            Run(async () =>
            {
                bool allowed;
                try
                {
                    using (var asking = CancellationTokenSource.CreateLinkedTokenSource(token, channel.SessionToken))
                        allowed = await DesktopConsentPrompt.AskControlAsync(share.Viewer, asking.Token).ConfigureAwait(false);
                }
                finally
                {
                    lock (_sync) share.AskingControl = false;
                }
                if (share.Stopped) return;
                if (!allowed)
                {
                    _log("[điều khiển] Bạn đã từ chối cho nhân viên điều khiển.");
                    Send(share.Channel.SendTextAsync(ControlFrames.State("denied")));
                    return;
                }
                lock (_sync)
                {
                    if (share.Stopped) return;
                    share.Controlled = true;
                }
                // The question card just closed; the windows to keep the staff's clicks off are
                // looked up again.
                InputInjector.ForgetOwnWindows();
                share.Overlay.SetControl(true);
                Send(share.Channel.SendTextAsync(ControlFrames.State("granted")));
                _log("[điều khiển] " + share.Viewer + " đang điều khiển chuột và bàn phím. Bấm “Thu hồi điều khiển” trên thanh ở mép trên để lấy lại.");
            });
        }

        private void EndControl(Share share, string state, string line)
        {
            lock (_sync)
            {
                if (share == null || share.Stopped || !share.Controlled) return;
                share.Controlled = false;
            }
            InputInjector.ReleaseAll();
            share.Overlay.SetControl(false);
            Send(share.Channel.SendTextAsync(ControlFrames.State(state)));
            _log(line);
        }

        // ---------------------------------------------------------------- The capture loop

        private void Capture(Share share)
        {
            // Real pixels, so the picture is the whole monitor on a scaled screen too.
            DpiScope.EnterForThread();
            var clock = Stopwatch.StartNew();
            bool failed = false;
            try
            {
                while (!share.Stopped)
                {
                    long began = clock.ElapsedMilliseconds;
                    if (!share.Paused)
                    {
                        try
                        {
                            Tick(share);
                        }
                        catch (Exception ex)
                        {
                            // A locked screen or a lost socket: said once, tried again next time.
                            if (!failed && !share.Stopped) _log("[màn hình] Chưa gửi được hình màn hình: " + ex.GetBaseException().Message);
                            failed = true;
                        }
                    }
                    double fps;
                    lock (share) fps = share.Fps;
                    share.Wake.WaitOne((int)Math.Max(1, 1000 / fps - (clock.ElapsedMilliseconds - began)));
                }
            }
            finally
            {
                share.Full?.Dispose();
                share.Scaled?.Dispose();
            }
        }

        private static void Tick(Share share)
        {
            Rectangle bounds;
            int maxWidth;
            bool tiles, key, sharp;
            string[] mask;
            lock (share)
            {
                bounds = share.Bounds;
                maxWidth = share.MaxWidth;
                tiles = share.Tiles;
                key = share.Key;
                sharp = share.Sharp;
                mask = share.MaskApps;
                // A new picture after a change of settings starts again from the asked quality.
                if (key) share.Current = share.Quality;
                share.Key = share.Sharp = false;
            }
            if (share.Full == null || share.Full.Size != bounds.Size)
            {
                share.Full?.Dispose();
                share.Full = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
                share.Prints = null;
                key = true;
            }
            using (Graphics g = Graphics.FromImage(share.Full))
            {
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
                BlackOut(g, bounds, mask);
            }
            Rectangle[] changed = Changes(share.Full, ref share.Prints);
            JToken pointer = Pointer(bounds);
            bool pointerMoved = !JToken.DeepEquals(pointer, share.Pointer);
            share.Pointer = pointer;
            if (!key && changed.Length == 0)
            {
                // A still screen sends nothing, but the staff follows the pointer.
                if (pointerMoved && share.Scaled != null)
                    Deliver(share, Header(++share.Number, share.Scaled.Size, pointer), new byte[0]);
                return;
            }
            bool whole = key || share.Scaled == null || share.Scaled.Width != Math.Min(maxWidth, bounds.Width)
                         || TileStream.ChangedShare(changed, bounds.Size) > TileStream.RegionScaleLimit;
            if (whole) share.Scaled = TileStream.Scale(share.Full, maxWidth, share.Scaled);
            else TileStream.ScaleRegions(share.Full, share.Scaled, changed);
            Size size = share.Scaled.Size;
            List<Rectangle> cells = !tiles ? new List<Rectangle> { new Rectangle(Point.Empty, size) }
                : key ? TileStream.AllCells(size) : TileStream.DirtyCells(changed, bounds.Size, size);
            byte[][] jpegs = TileStream.Encode(share.Scaled, cells, sharp ? TileStream.QualitySharp : share.Current);
            int number = ++share.Number;
            var sending = Stopwatch.StartNew();
            for (int i = 0; i < cells.Count; i++)
            {
                JObject header = Header(number, size, pointer);
                header["x"] = cells[i].X;
                header["y"] = cells[i].Y;
                header["w"] = cells[i].Width;
                header["h"] = cells[i].Height;
                Deliver(share, header, jpegs[i]);
            }
            // A slow link gets a lighter picture, a fast one a clearer one, within 40..70.
            if (!sharp) share.Current = TileStream.Adapt(share.Current, sending.ElapsedMilliseconds);
        }

        private static void Deliver(Share share, JObject header, byte[] jpeg)
        {
            // A pause or a stop that came while this picture was made: nothing more leaves.
            if (share.Paused || share.Stopped) return;
            // One frame at a time, so the send time is the link's and the frames keep their order.
            share.Channel.SendFrameAsync(ScreenFrameCodec.Build(header, jpeg)).Wait();
        }

        private static JObject Header(int number, Size size, JToken pointer)
            => new JObject { ["frame"] = number, ["width"] = size.Width, ["height"] = size.Height, ["pointer"] = pointer.DeepClone() };

        private static JToken Pointer(Rectangle bounds)
        {
            (double X, double Y, string Shape)? at = null;
            // Without user32 (or its stand-in) the pointer is simply not reported.
            try { at = TileStream.Pointer(bounds); }
            catch (Exception) { }
            return at == null ? (JToken)JValue.CreateNull()
                : new JObject { ["x"] = at.Value.X, ["y"] = at.Value.Y, ["shape"] = at.Value.Shape };
        }

        /// <summary>The windows of the programs the company hides, and the password being typed,
        /// painted black before anything is compared or sent.</summary>
        private static void BlackOut(Graphics g, Rectangle bounds, string[] mask)
        {
            List<Rectangle> areas = WindowScan.WindowsOf(mask);
            Rectangle? password = UiAutomation.FocusedPassword();
            if (password != null) areas.Add(password.Value);
            foreach (Rectangle area in areas)
            {
                Rectangle hidden = Rectangle.Intersect(area, bounds);
                if (hidden.IsEmpty) continue;
                hidden.Offset(-bounds.X, -bounds.Y);
                g.FillRectangle(Brushes.Black, hidden);
            }
        }

        /// <summary>
        /// The areas of the picture that changed since the last one, in source pixels: every
        /// RowStep-th row is fingerprinted in each of the grid's columns, and a run of changed
        /// rows becomes one rectangle of that column. The first picture is all changed.
        /// </summary>
        private static Rectangle[] Changes(Bitmap picture, ref ulong[] prints)
        {
            int width = picture.Width, height = picture.Height, cols = TileGrid.Cols, step = ScreenFingerprint.RowStep;
            int rows = (height + step - 1) / step;
            bool first = prints == null || prints.Length != rows * cols;
            if (first) prints = new ulong[rows * cols];
            var changed = new List<Rectangle>();
            var open = new int[cols];
            for (int c = 0; c < cols; c++) open[c] = -1;
            BitmapData data = picture.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                var buffer = new byte[(width / cols + 1) * 4];
                for (int r = 0; r <= rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        int x0 = width * c / cols, x1 = width * (c + 1) / cols;
                        bool differs = false;
                        if (r < rows)
                        {
                            int count = (x1 - x0) * 4;
                            Marshal.Copy(data.Scan0 + r * step * data.Stride + x0 * 4, buffer, 0, count);
                            ulong print = ScreenFingerprint.Add(ScreenFingerprint.Seed, buffer, count);
                            differs = first || print != prints[r * cols + c];
                            prints[r * cols + c] = print;
                        }
                        if (differs && open[c] < 0) open[c] = r;
                        else if (!differs && open[c] >= 0)
                        {
                            // The rows between the fingerprinted ones go with the row above them.
                            int top = open[c] * step, bottom = Math.Min(height, r * step);
                            changed.Add(new Rectangle(x0, top, x1 - x0, bottom - top));
                            open[c] = -1;
                        }
                    }
                }
            }
            finally
            {
                picture.UnlockBits(data);
            }
            return changed.ToArray();
        }

        private void Run(Func<Task> work)
        {
            Task.Run(work).ContinueWith(t =>
            {
                // A question taken back (disconnect, session end) is no failure.
                Exception error = t.Exception.GetBaseException();
                if (!(error is OperationCanceledException)) _log("[lỗi] Chia sẻ màn hình: " + error.Message);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        // Sends are not awaited; one that fails because the socket went away is not a fault here.
        private static void Send(Task send)
        {
            send.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>One share, from the customer's yes to its stop. Settings are read and changed
        /// under its lock; the pictures belong to the capture thread.</summary>
        private sealed class Share
        {
            public ScreenShareChannel Channel;
            public string Viewer;
            public ScreenOverlay Overlay;
            public GuideClickWatcher Watcher;
            public Rectangle Bounds;
            public int Monitor;
            public double Fps;
            public int MaxWidth;
            public long Quality;
            public bool Tiles;
            public string[] MaskApps;
            // The next picture is sent whole (after a change of settings), and sharp.
            public bool Key = true, Sharp = true;
            public volatile bool Paused, Stopped, Controlled, AskingControl;
            public int GuideStep;
            public readonly AutoResetEvent Wake = new AutoResetEvent(false);
            public Bitmap Full, Scaled;
            public ulong[] Prints;
            public long Current;
            public JToken Pointer;
            public int Number;
        }
    }
}
