/*
 * Runs the agent's one WinForms window, where a customer either types a 6-digit code sent by staff
 * or fetches a code for this machine from RemoteCodeClient and polls until staff claim it. Either
 * path ends in BeginSession, which starts SessionRunner.RunAsync; its phase, fact, sharing and log
 * callbacks arrive off the UI thread and are marshalled back through Post. Questions from anywhere
 * in the process reach the static Live window and are queued on one AskLayer; pending answers are
 * tracked so closing the window settles them with fallbacks. Layout is computed by hand in
 * Relayout from flags such as _busy, _compact, _printerMode and _asking, with every pixel size
 * passed through S for DPI scaling. Compact mode swaps the window for an EdgeDock, and printer
 * mode lays a PrinterSetupView over the lower part of the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SupportAgent.App.PrinterSetup;
using SupportAgent.Core;
using AgentPrinterSetup = SupportAgent.Core.AgentPrinterSetup;

namespace SupportAgent.App
{
    /// <summary>
    /// The agent's single window: connect with a code (typed in, or shown for
    /// the staff to read), see a plain status, the session facts and the log
    /// of everything this computer did, disconnect. Every question the session
    /// asks is answered inside this window through the ask layer.
    /// </summary>
    internal sealed class AgentForm : Form, IStartupAsk
    {
        /// <summary>
        /// Choose shows a single get-code button, Enter shows the digit box and connect button, and
        /// Show shows the code fetched for this machine. ApplyMode switches the visible controls to
        /// match.
        /// </summary>
        private enum CodeMode { Choose, Enter, Show }

        /// <summary>
        /// Drives both the CodeBox length and the length check in BeginSessionFromInput, so the two
        /// cannot disagree.
        /// </summary>
        private const int CodeLength = 6;
        /// <summary>
        /// Design size of the client area in 96-dpi pixels. It is passed to UiScale.Fit and scaled
        /// through S for the real window size.
        /// </summary>
        private const int Width0 = 680;
        private const int Height0 = 700;
        private const int Gutter = 16;
        /// <summary>
        /// Lower bound on the log card height, used by LayoutLog and by the ContentHeight estimate.
        /// </summary>
        private const int LogMinHeight = 100;
        /// <summary>
        /// Shown as the log card title when it fits. LayoutLog also measures this exact string to
        /// decide when to fall back to the short title.
        /// </summary>
        private const string FullLogTitle = "Nhật ký phiên — mọi thao tác trên máy bạn";
        /// <summary>
        /// Shared by MeasureLogLine and DrawLogLine, so measured and drawn row heights wrap the
        /// same way. NoPrefix keeps '&amp;' literal instead of turning it into a mnemonic
        /// underline.
        /// </summary>
        private const TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

        // Every question is asked here, inside the one main window.
        private readonly AskLayer _ask = new AskLayer();

        /// <summary>
        /// Run once from OnShownAsync. A non-null result becomes ExitCode and closes the window;
        /// null lets normal startup continue.
        /// </summary>
        readonly Func<IStartupAsk, Task<int?>> _startup;
        /// <summary>
        /// When set, OnShownAsync runs this preview face instead of the startup hook and any
        /// session.
        /// </summary>
        readonly string _preview;
        /// <summary>
        /// True from OnAskOpening until OnAskClosed. SetCompact, OnSharing, PlaceAskLayer and
        /// LeavePrinterMode consult it to avoid moving the window while a question is up.
        /// </summary>
        bool _asking;
        /// <summary>
        /// Whether the window was compact when the current run of questions began; OnAskClosed
        /// re-compacts only if a session is still busy.
        /// </summary>
        bool _compactBeforeAsk;
        /// <summary>
        /// Records a minimize by the user, not one done for screen sharing, so OnAskClosed can put
        /// the window back where the user left it.
        /// </summary>
        bool _minimizedBeforeAsk;
        /// <summary>
        /// Reset in OnAskOpening, so the backdrop snapshot and card disabling happen once per run
        /// of queued questions, not once per question.
        /// </summary>
        bool _backdropTaken;
        PrinterSetupView _printerView;
        /// <summary>
        /// True while a PrinterSetupView is installed. It changes layout, close handling,
        /// WM_DEVICECHANGE forwarding and the compact and share rules.
        /// </summary>
        bool _printerMode;
        /// <summary>
        /// Compact state saved when printer mode starts, or a compact request deferred during it;
        /// LeavePrinterMode applies it if a session is still busy.
        /// </summary>
        bool _compactBeforePrinter;
        /// <summary>
        /// Set while the stop-or-close question is open, so repeated close clicks do not queue a
        /// second one.
        /// </summary>
        bool _closeAsking;
        /// <summary>
        /// Set once the user chose to close during printer mode, letting the follow-up Close pass
        /// AskBeforeClosing.
        /// </summary>
        bool _closeConfirmed;

        readonly SupportAgentConfig _config;
        readonly PowerShellRunner _runner;
        readonly AgentCommandExecutor _executor;
        /// <summary>
        /// Combined factor of monitor DPI over 96 and UiScale.Factor. Every S call multiplies by
        /// it.
        /// </summary>
        readonly float _scale;
        readonly Panel _host;
        readonly HeroCard _hero;
        readonly RoundedPanel _connectCard;
        readonly SectionTitle _codeTitle;
        readonly LinkLabel _paste;
        readonly Label _codePrompt;
        readonly CodeBox _code;
        readonly RoundButton _connect;
        readonly Label _codeHint;
        readonly RoundButton _getCode;
        readonly LinkLabel _switchMode;
        readonly Label _myCode;
        readonly LinkLabel _cancelMyCode;
        readonly LinkLabel _reportMyCode;
        readonly LinkLabel _copyMyCode;
        readonly LinkLabel _expand;
        /// <summary>
        /// True while the window is hidden behind the EdgeDock. Only SetCompact changes it.
        /// </summary>
        bool _compact;
        EdgeDock _dock;
        /// <summary>
        /// One-shot permission, set after the user approves a staff claim. It is consumed by
        /// TakeScreenPreApproval in the next BeginSession.
        /// </summary>
        bool _screenPreApproved;
        /// <summary>
        /// Set when the user expands out of compact mode. It stops later Live phases from
        /// compacting the window again until the session ends.
        /// </summary>
        bool _userExpanded;
        /// <summary>
        /// Mirrors the last status kind being Live. LayoutSessionCard uses it to decide whether the
        /// live pill may show.
        /// </summary>
        bool _liveNow;
        /// <summary>
        /// Set when a Running phase arrives and cleared when the session ends. It lets the
        /// elevation warning show outside printer mode.
        /// </summary>
        bool _printerJob;
        /// <summary>
        /// Set in OnShownAsync when the runner reports the process is not elevated. It only matters
        /// for printer-related or invite sessions.
        /// </summary>
        bool _needsElevation;
        /// <summary>
        /// Created lazily on the first GetCodeAsync and reused for polling, answering, cancelling
        /// and reporting.
        /// </summary>
        RemoteCodeClient _codes;
        /// <summary>
        /// The code currently shown to the user, or null when none is live. Many handlers clear it
        /// before any awaits so later checks see no code.
        /// </summary>
        RemoteCodeClient.Code _myCodeInfo;
        /// <summary>
        /// Non-null only while a GetCodeAsync run is in flight; it serves as the single-flight
        /// guard and as the way to stop polling.
        /// </summary>
        CancellationTokenSource _codeWait;
        readonly RoundedPanel _warning;
        readonly Label _warningText;
        readonly RoundedPanel _sessionCard;
        readonly DotPanel _statusDot;
        readonly Label _statusTitle;
        readonly PillLabel _livePill;
        readonly Label _statusSub;
        readonly RoundButton _disconnect;
        readonly MetaRow _meta;
        readonly RoundedPanel _logCard;
        readonly SectionTitle _logTitle;
        readonly Label _logNote;
        readonly ListBox _log;
        readonly FooterBar _footer;
        /// <summary>
        /// Cancellation source of the running session; EndSession cancels it and the session's
        /// completion continuation disposes it.
        /// </summary>
        CancellationTokenSource _stopping;
        /// <summary>
        /// True from BeginSession until the session's continuation runs. Late callbacks check it
        /// and do nothing once it is false.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Set when OnSharing or LeavePrinterMode minimized the window for screen sharing, so only
        /// that minimize is undone when sharing stops.
        /// </summary>
        bool _minimizedForShare;
        /// <summary>
        /// Set once a phase reached Live or Running, so later connecting phases read as
        /// reconnecting.
        /// </summary>
        bool _wasLive;
        /// <summary>
        /// One chat object handed both to SessionRunner and to the EdgeDock, so the dock shows the
        /// same conversation.
        /// </summary>
        readonly AppChat _chat = new AppChat();
        /// <summary>
        /// Only a starting value; the constructor replaces it through ApplyMode.
        /// </summary>
        CodeMode _mode = CodeMode.Enter;

        public AgentForm(SupportAgentConfig config, PowerShellRunner runner,
            Func<IStartupAsk, Task<int?>> startup = null, string preview = null)
        {
            _config = config;
            _runner = runner;
            _startup = startup;
            _preview = preview;
            _executor = new AgentCommandExecutor(runner, config);
            // DPI is read from a short-lived Graphics. For example, 144 dpi with a factor of 1
            // gives _scale 1.5, so the 680-pixel design width becomes 1020.
            float dpi;
            using (var graphics = CreateGraphics()) dpi = graphics.DpiX;
            UiScale.Fit(Width0, Height0, dpi);
            _scale = dpi / 96f * UiScale.Factor;

            SuspendLayout();
            Text = "Support Hub — Hỗ trợ từ xa";
            // Automatic scaling is off because every size is already scaled through S; both
            // together would scale twice.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(S(Width0), S(Height0));
            Font = UiScale.F(UiTheme.Body);
            BackColor = UiTheme.Canvas;
            DoubleBuffered = true;
            var icon = AgentWindow.AppIcon();
            if (icon != null) Icon = icon;

            _host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Canvas };
            // Horizontal scrolling is switched off before AutoScroll is enabled, so the card host
            // only ever scrolls vertically.
            _host.HorizontalScroll.Maximum = 0;
            _host.HorizontalScroll.Visible = false;
            _host.HorizontalScroll.Enabled = false;
            _host.AutoScroll = true;

            _hero = new HeroCard
            {
                Text = "Hỗ trợ từ xa",
                State = "Sẵn sàng",
                Machine = MachineName(),
                Platform = PlatformName(),
                AppIcon = icon,
                ScreenGlyph = true,
                ShowSystem = config.InviteToken != null,
                Subtitle = "Người hỗ trợ chỉ xem hay điều khiển khi bạn cho phép",
                Zoom = _scale,
                Surface = UiTheme.Canvas
            };

            // ---- connect card ----
            _connectCard = UiTheme.NewCard(0, 0, S(648), S(236), AnchorStyles.Top | AnchorStyles.Left);
            _codeTitle = new SectionTitle { Text = "Bước 1 · Mã hỗ trợ" };
            _paste = new LinkLabel
            {
                AutoSize = true, Text = "Dán mã", Font = UiScale.F(UiTheme.Small), LinkColor = UiTheme.Muted,
                ActiveLinkColor = UiTheme.Brand, LinkBehavior = LinkBehavior.HoverUnderline, BackColor = Color.White
            };
            _codePrompt = new Label
            {
                AutoSize = false, Font = UiScale.F(UiTheme.Strong), ForeColor = UiTheme.Ink, BackColor = Color.White,
                Text = "Nhập mã 6 số nhân viên hỗ trợ hoặc Trợ lý gửi cho bạn"
            };
            // The code box is given the same length that BeginSessionFromInput checks.
            _code = new CodeBox { Length = CodeLength, Font = UiScale.F(UiTheme.MonoDigit), GapShare = 0.035f };
            // Pressing submit in the box and clicking the connect button share one path, so the
            // length check applies to both.
            _code.Submitted += (_, __) => BeginSessionFromInput();
            _paste.LinkClicked += (_, __) => _code.PasteDigits();
            _connect = UiTheme.NewPrimary("Kết nối với nhân viên hỗ trợ");
            _connect.Click += (_, __) => BeginSessionFromInput();
            _codeHint = new Label
            {
                AutoSize = false, Font = UiScale.F(UiTheme.Small), ForeColor = UiTheme.Muted, BackColor = Color.White,
                TextAlign = ContentAlignment.TopCenter,
                Text = "Mã được gửi qua tin nhắn Zalo, SMS hoặc đọc qua điện thoại. Bạn ngắt kết nối được bất cứ lúc nào."
            };
            _getCode = UiTheme.NewPrimary("Lấy mã hỗ trợ");
            _getCode.Click += async (_, __) => await GetCodeAsync().ConfigureAwait(true);
            _switchMode = new LinkLabel
            {
                AutoSize = true, Font = UiScale.F(UiTheme.Small), LinkColor = UiTheme.Brand,
                ActiveLinkColor = UiTheme.Brand, LinkBehavior = LinkBehavior.HoverUnderline, BackColor = Color.White
            };
            // From Enter, switches to Show and starts fetching a code. From Show, stops polling
            // and cancels the live code on the server before switching to Enter. From Choose,
            // switches straight to Enter.
            _switchMode.LinkClicked += (_, __) =>
            {
                if (_mode == CodeMode.Enter)
                {
                    SetMode(CodeMode.Show);
                    GetCodeAsync();
                    return;
                }
                if (_mode == CodeMode.Show)
                {
                    _codeWait?.Cancel();
                    // The field is cleared before the server call, so the cancelled code is not
                    // treated as live by ApplyMode or RetryCodeLater.
                    var pending = _myCodeInfo;
                    _myCodeInfo = null;
                    if (pending != null && _codes != null) _codes.CancelAsync(pending, CancellationToken.None);
                }
                SetMode(CodeMode.Enter);
            };
            _myCode = new Label
            {
                AutoSize = false, Font = UiScale.F(UiTheme.MonoDigit), ForeColor = UiTheme.Brand, BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter
            };
            _cancelMyCode = new LinkLabel
            {
                AutoSize = true, Text = "Huỷ mã", Font = UiScale.F(UiTheme.Small), LinkColor = UiTheme.Muted,
                BackColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline
            };
            _cancelMyCode.LinkClicked += (_, __) => CancelMyCode();
            _reportMyCode = new LinkLabel
            {
                AutoSize = true, Text = "Báo lừa đảo", Font = UiScale.F(UiTheme.Small), LinkColor = UiTheme.Warn,
                BackColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline
            };
            _reportMyCode.LinkClicked += async (_, __) => await ReportMyCodeAsync().ConfigureAwait(true);
            _copyMyCode = new LinkLabel
            {
                AutoSize = true, Text = "Chép mã", Font = UiScale.F(UiTheme.Small), LinkColor = UiTheme.Brand,
                BackColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline
            };
            _copyMyCode.LinkClicked += (_, __) =>
            {
                // Display holds spaced digits, so "482 913" is copied as "482913". A missing code
                // yields null and the handler returns.
                var digits = _myCodeInfo?.Display.Replace(" ", string.Empty);
                if (string.IsNullOrEmpty(digits)) return;
                try
                {
                    Clipboard.SetText(digits);
                    AppendLog("Đã chép mã " + _myCodeInfo.Display + ".");
                }
                catch (Exception) { /* clipboard held by another program */ }
            };
            _expand = new LinkLabel
            {
                AutoSize = true, Text = "Xem chi tiết", Font = UiScale.F(UiTheme.Small), LinkColor = UiTheme.Brand,
                BackColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline, Visible = false
            };
            // Toggles compact mode. _userExpanded becomes true only when leaving compact, which
            // keeps Live phases from shrinking the window again.
            _expand.LinkClicked += (_, __) =>
            {
                _userExpanded = _compact;
                SetCompact(!_compact);
            };
            _connectCard.Controls.AddRange(new Control[]
            {
                _codeTitle, _paste, _codePrompt, _code, _connect, _codeHint, _getCode, _switchMode,
                _myCode, _cancelMyCode, _reportMyCode, _copyMyCode
            });
            // With neither a session code nor an invite in the config, the card opens in Show and
            // fetches this machine's code; otherwise it waits in Enter for auto-start.
            ApplyMode(_config.SessionCode == null && _config.InviteToken == null ? CodeMode.Show : CodeMode.Enter);

            // ---- elevation warning ----
            _warning = new RoundedPanel
            {
                Fill = UiTheme.WarnSoft, BorderColor = UiTheme.WarnLine, Accent = UiTheme.Warn,
                BackColor = UiTheme.Canvas, CornerRadius = 10, Visible = false
            };
            _warningText = new Label
            {
                AutoSize = false, Font = UiScale.F(UiTheme.Small), ForeColor = UiTheme.Warn, BackColor = Color.Transparent,
                Text = "Ứng dụng chưa chạy với quyền quản trị, nên nhân viên chưa cài được driver hay máy in. Hãy đóng app, bấm chuột phải vào biểu tượng → “Run as administrator”."
            };
            _warning.Controls.Add(_warningText);

            // ---- session card ----
            _sessionCard = UiTheme.NewCard(0, 0, S(648), S(96), AnchorStyles.Top | AnchorStyles.Left);
            _statusDot = new DotPanel();
            _statusTitle = new Label
            {
                AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
                Font = UiScale.F(UiTheme.Strong), ForeColor = UiTheme.Ink, BackColor = Color.White, Text = "Chưa kết nối"
            };
            _livePill = new PillLabel { Text = "Đang trực tiếp", Visible = false };
            _statusSub = new Label
            {
                AutoSize = false, Font = UiScale.F(UiTheme.Small), ForeColor = UiTheme.Muted, BackColor = Color.White,
                Text = "Nhập mã ở trên để bắt đầu."
            };
            // The disconnect button starts disabled. BeginSession enables it and the session
            // continuation disables it again.
            _disconnect = UiTheme.NewGhost("Ngắt kết nối");
            _disconnect.Danger = true;
            _disconnect.Enabled = false;
            _disconnect.Click += (_, __) => EndSession("Bạn đã ngắt kết nối.");
            // The meta row marks the connection secure only when the API base URL uses https,
            // matched without regard to case.
            _meta = new MetaRow
            {
                Visible = false,
                Secure = config.ApiBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            };
            _sessionCard.Controls.AddRange(new Control[] { _statusDot, _statusTitle, _livePill, _statusSub, _disconnect, _meta, _expand });

            // ---- log card ----
            _logCard = UiTheme.NewCard(0, 0, S(648), S(200), AnchorStyles.Top | AnchorStyles.Left);
            _logTitle = new SectionTitle { Text = FullLogTitle, Prompt = true, Ink = UiTheme.Ink };
            _logNote = new Label
            {
                AutoSize = true, Font = UiScale.F(UiTheme.Mono), ForeColor = UiTheme.Idle, BackColor = Color.White,
                Text = "Tự động ghi nhận"
            };
            // Variable owner-draw lets MeasureLogLine give each wrapped line its own height.
            // SelectionMode.None keeps rows from being highlighted.
            _log = new ListBox
            {
                IntegralHeight = false, Font = UiScale.F(UiTheme.Mono), BorderStyle = BorderStyle.None,
                BackColor = UiTheme.CardSurface, ForeColor = UiTheme.Ink, DrawMode = DrawMode.OwnerDrawVariable,
                SelectionMode = SelectionMode.None
            };
            // MeasureItem fires when items are added, which is why RemeasureLog re-adds every line
            // after a width change.
            _log.MeasureItem += MeasureLogLine;
            _log.DrawItem += DrawLogLine;
            _logCard.Controls.AddRange(new Control[] { _logTitle, _logNote, _log });

            // Cards are added once and placed by position in RelayoutCards, not by docking.
            _host.Controls.AddRange(new Control[] { _hero, _connectCard, _warning, _sessionCard, _logCard });
            // The version label comes from the assembly version through Version.
            _footer = new FooterBar { Dock = DockStyle.Bottom, Height = S(44), Version = "v" + Version() };
            _footer.PrivacyClicked += (_, __) => ShowPrivacy();

            Controls.Add(_host);
            Controls.Add(_footer);
            // Docking lays out controls from the back of the z-order forward. Bringing the Fill
            // host to the front makes it take what the bottom footer leaves.
            _host.BringToFront();
            // The ask layer is added last and brought to the front, so it can cover the cards and
            // the printer view.
            Controls.Add(_ask);
            _ask.BringToFront();
            WireAskLayer();
            // Layout is resumed without a pass because Relayout positions everything explicitly
            // right after.
            ResumeLayout(false);
            UiScale.Apply(this);
            Relayout();

            _host.Resize += (_, __) => Relayout();
            _log.Resize += (_, __) => RemeasureLog();
            SetStatus(StatusKind.Idle, "Chưa kết nối", "Nhập mã ở trên để bắt đầu.");
            // The window is centred on whichever screen holds the cursor at load time.
            Load += (_, __) => FitToScreen(Screen.FromPoint(Cursor.Position));
            // The async startup waits for Shown so questions asked during startup already have a
            // created handle.
            Shown += async (_, __) => await OnShownAsync().ConfigureAwait(true);
            Move += (_, __) => RememberScreen();
            ResizeEnd += (_, __) => KeepOnScreen();
            // SystemEvents is static and would keep the form reachable, so the handler is removed
            // again when the form closes.
            SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
            FormClosed += (_, __) => SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
            // A close that AskBeforeClosing holds back keeps the session running; any other close
            // cancels it through EndSession.
            FormClosing += (_, e) =>
            {
                if (AskBeforeClosing(e)) return;
                EndSession("Cửa sổ đóng nên phiên hỗ trợ kết thúc.");
            };
        }

        // The ask layer's events, and the window registered as the live one
        // while its handle exists.
        private void WireAskLayer()
        {
            // Opening, Opened and Closed bracket each run of questions and drive the layout save
            // and restore.
            _ask.Opening += OnAskOpening;
            _ask.Opened += OnAskOpened;
            _ask.Closed += OnAskClosed;
            // Live is set now if the handle already exists, and again whenever it is recreated.
            if (IsHandleCreated) Live = this;
            HandleCreated += (_, __) => Live = this;
            // Live is cleared only if it still points here, so a newer window is not unset. Every
            // unanswered question then gets its fallback answer.
            FormClosed += (_, __) => { if (ReferenceEquals(Live, this)) Live = null; AnswerPendingAsGone(); };
        }

        /// <summary>The installed window, or null once it is closed. Prompts
        /// from anywhere in the process go through it.</summary>
        public static AgentForm Live { get; private set; }

        /// <summary>
        /// Can be called from any thread; the returned task completes with the user's answer or
        /// with the fallback.
        /// </summary>
        public Task<AgentPrinterSetup.AgentAnswer> AskAsync(
            AgentPrinterSetup.AgentAsk ask, AskKind kind, TimeSpan? timeout,
            CancellationToken cancellationToken, int primary = 0)
        {
            if (ask == null) throw new ArgumentNullException(nameof(ask));
            // Asynchronous continuations keep awaiting code from running inline on whichever
            // thread sets the answer, often the UI thread.
            var done = new TaskCompletionSource<AgentPrinterSetup.AgentAnswer>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The fallback is computed before anything else, so every early exit below can
            // complete with it.
            var fallback = AskLayer.Expired(kind, ask);

            // Without a handle nothing can be shown, so the caller gets the fallback at once.
            if (IsDisposed || !IsHandleCreated) { done.TrySetResult(fallback); return done.Task; }

            // If the window closes with this question unanswered, the caller
            // gets the fallback answer.
            lock (_pendingLock) { _pending.Add(new KeyValuePair<TaskCompletionSource<AgentPrinterSetup.AgentAnswer>, AgentPrinterSetup.AgentAnswer>(done, fallback)); }
            // Each question removes itself from _pending once answered, so AnswerPendingAsGone
            // only sees open ones.
            done.Task.ContinueWith(_ =>
            {
                lock (_pendingLock) { _pending.RemoveAll(p => ReferenceEquals(p.Key, done)); }
            }, TaskScheduler.Default);

            // The dispose check is repeated inside the marshalled action because the window may
            // close between queueing and running.
            Action show = () => { if (IsDisposed) { done.TrySetResult(fallback); return; }
                _ask.Ask(ask, kind, timeout, primary, cancellationToken, done); };
            if (!InvokeRequired) show();
            else { try { BeginInvoke(show); } catch (Exception) { done.TrySetResult(fallback); } }
            return done.Task;
        }

        /// <summary>Whichever window is installed, or the layer's own fallback
        /// answer once the window is gone.</summary>
        public static Task<AgentPrinterSetup.AgentAnswer> AskLiveAsync(AgentPrinterSetup.AgentAsk ask,
            AskKind kind, TimeSpan? timeout, CancellationToken cancellationToken, int primary = 0)
        {
            // With no window, a cancelled token yields a cancelled task and otherwise the same
            // fallback the layer would give on expiry.
            var form = Live;
            if (form != null) return form.AskAsync(ask, kind, timeout, cancellationToken, primary);
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled<AgentPrinterSetup.AgentAnswer>(cancellationToken);
            return Task.FromResult(AskLayer.Expired(kind, ask));
        }

        /// <summary>Pauses the ask layer until the returned handle is disposed.</summary>
        public static IDisposable PauseQuestions()
        {
            // With no live window the handle does nothing when disposed.
            var form = Live;
            if (form == null || form.IsDisposed) return new Once(null);
            form.OnUiNow(() => form._ask.Pause());
            // Resume is posted to the same window that was paused, even if Live changes later.
            // Once keeps it from running twice.
            return new Once(() => form.OnUiNow(() => form._ask.Resume()));
        }

        /// <summary>
        /// Unlike Post, this runs inline when the handle is not created yet and drops the action
        /// only after disposal.
        /// </summary>
        void OnUiNow(Action action)
        {
            if (IsDisposed) return;
            if (!IsHandleCreated || !InvokeRequired) { action(); return; }
            try { BeginInvoke(action); } catch (Exception) { }
        }

        /// <summary>Fires on WM_DEVICECHANGE while in printer mode, so the
        /// printer setup can re-scan when a cable is plugged in.</summary>
        public event Action DeviceChanged;

        /// <summary>Fires when the user chooses to stop a printer setup now.</summary>
        public event Action PrinterStopRequested;

        /// <summary>The printer-setup view is up.</summary>
        public bool PrinterMode { get { return _printerMode; } }

        /// <summary>Into printer mode, the window raised.</summary>
        public Task<PrinterSetupView> EnterPrinterModeAsync()
        {
            // Completes with the view once it is installed on the UI thread, or faults if the
            // window is closed or marshalling fails.
            var done = new TaskCompletionSource<PrinterSetupView>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Action run = () => { try
                {
                    if (IsDisposed) done.TrySetException(
                        new InvalidOperationException("Cửa sổ chính đã đóng."));
                    else done.TrySetResult(EnterPrinterMode());
                }
                catch (Exception error) { done.TrySetException(error); } };
            if (IsDisposed || !IsHandleCreated)
                done.TrySetException(new InvalidOperationException("Cửa sổ chính đã đóng."));
            else if (!InvokeRequired) run();
            else { try { BeginInvoke(run); } catch (Exception error) { done.TrySetException(error); } }
            return done.Task;
        }

        /// <summary>
        /// Must run on the UI thread. Bumping the ticket first cancels any delayed leave still
        /// pending from LeavePrinterModeAfter.
        /// </summary>
        PrinterSetupView EnterPrinterMode()
        {
            _printerLeaveTicket++;
            // A second entry while the view is still alive only raises the window and returns the
            // same view.
            if (_printerMode && _printerView != null && !_printerView.IsDisposed)
            {
                BringUpPrinterNow();
                return _printerView;
            }
            // Compact state is saved, then the full window is restored and shown, since the view
            // needs the real window.
            _compactBeforePrinter = _compact;
            if (_compact) SetCompact(false);
            if (!Visible) base.Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            _minimizedForShare = false;
            _printerMode = true;

            // Questions raised by the view go through AskAsync as ordinary questions, so they
            // queue with every other question.
            var view = new PrinterSetupView { Asker = (ask, cancellation) => AskAsync(ask, AskKind.Question, null, cancellation) };
            _printerView = view;
            Controls.Add(view);
            view.BringToFront();
            // The view is brought in front of the cards, then the ask layer in front of it, so
            // questions still cover the view.
            _ask.BringToFront();
            _expand.Visible = false;
            Relayout();
            PromptWindow.BringForward(this, false);
            InputInjector.ForgetOwnWindows();
            return view;
        }

        /// <summary>The session header: status card, and the elevation warning
        /// when it applies. In printer mode the meta row is hidden.</summary>
        int LayoutSessionHeader(int x, int y)
        {
            var width = _host.ClientSize.Width - S(32);
            // Before the host has a width there is nothing to place, and y is returned unchanged.
            if (width <= 0) return y; // not laid out yet
            // AutoScrollPosition.Y is zero or negative, so adding it places cards in the scrolled
            // coordinates the host expects.
            var top = _host.AutoScrollPosition.Y;
            _hero.Visible = false;
            _connectCard.Visible = false;
            _logCard.Visible = false;
            _sessionCard.Visible = true;
            // The taller 138 card leaves room for the meta row; printer mode always uses 96 and
            // shrinks the meta row to nothing.
            var panelHeight = _meta.Visible && !_printerMode ? S(138) : S(96);
            _sessionCard.Bounds = new Rectangle(x, top + y, width, panelHeight);
            LayoutSessionCard(width);
            if (_printerMode) _meta.Size = Size.Empty;
            y += panelHeight + S(12);

            // In this header the warning may also show for printer mode, which RelayoutCards' own
            // rule leaves out.
            _warning.Visible = _needsElevation && (_printerMode || _printerJob || _config.InviteToken != null);
            if (_warning.Visible)
            {
                _warning.Bounds = new Rectangle(x, top + y, width, S(56));
                _warningText.Bounds = new Rectangle(S(16), S(8), width - S(28), S(42));
                y += S(56) + S(12);
            }
            // Printer mode never scrolls the host. For a busy session, LayoutLog sets the scroll
            // extent again right after.
            _host.AutoScrollMinSize = Size.Empty;
            return y;
        }

        /// <summary>
        /// Bottom edge, in host coordinates, of what stays visible above the printer view or the
        /// ask layer. Callers add _host.Top.
        /// </summary>
        int HeaderBottom()
        {
            if (_printerMode || (_busy && !_compact))
                return Math.Max(_sessionCard.Bottom, _warning.Visible ? _warning.Bottom : 0);
            return _hero.Bottom;
        }

        /// <summary>The printer view fills the band between the header and the footer.</summary>
        void PlacePrinterView()
        {
            var view = _printerView;
            if (!_printerMode || view == null || view.IsDisposed) return;
            var top = _host.Top + Math.Max(0, HeaderBottom()) + S(6);
            var bottom = _footer.Visible ? _footer.Top : ClientSize.Height;
            var target = new Rectangle(0, top, ClientSize.Width, Math.Max(S(160), bottom - top));
            if (view.Bounds != target) view.Bounds = target;
        }

        /// <summary>Printer mode ends after a pause, or at once. Marshalled to
        /// the window thread.</summary>
        public void LeavePrinterModeAfter(int delayMs)
        {
            OnUiNow(() =>
            {
                var ticket = ++_printerLeaveTicket;
                if (delayMs <= 0) { LeavePrinterMode(); return; }
                // A WinForms timer ticks on the UI thread, so LeavePrinterMode needs no further
                // marshalling.
                var timer = new System.Windows.Forms.Timer { Interval = delayMs };
                timer.Tick += (_, __) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    // A newer entry or ending moved the ticket on: that one
                    // owns the single leave.
                    if (ticket == _printerLeaveTicket) LeavePrinterMode();
                };
                timer.Start();
            });
        }

        /// <summary>
        /// Removes and disposes the view, then restores whichever outside state still applies.
        /// </summary>
        void LeavePrinterMode()
        {
            if (!_printerMode) return;
            _printerMode = false;
            var view = _printerView;
            _printerView = null;
            if (view != null) { Controls.Remove(view); view.Dispose(); }
            // The expand link only makes sense during a session, so its visibility follows _busy.
            _expand.Visible = _busy;
            Relayout();
            // Re-compacting wins over re-minimizing for sharing, and only happens if a session is
            // still busy.
            var compactAgain = _compactBeforePrinter && _busy;
            _compactBeforePrinter = false;
            if (compactAgain) SetCompact(true);
            // Still sharing the screen: back to minimized.
            else if (_meta.Sharing && !_asking && WindowState == FormWindowState.Normal)
            {
                RememberScreen();
                _minimizedForShare = true;
                WindowState = FormWindowState.Minimized;
            }
        }

        /// <summary>Raises the printer window with no state change.</summary>
        public void BringUpPrinter() => OnUiNow(BringUpPrinterNow);

        /// <summary>
        /// The window is restored and raised; the second BringForward argument passes whether a
        /// question is open.
        /// </summary>
        void BringUpPrinterNow()
        {
            if (!_printerMode || IsDisposed) return;
            if (!Visible) base.Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            PromptWindow.BringForward(this, _asking);
        }

        /// <summary>In printer mode the window does not close silently: a
        /// question asks whether to stop first.</summary>
        bool AskBeforeClosing(FormClosingEventArgs e)
        {
            if (!_printerMode || _closeConfirmed || e.CloseReason != CloseReason.UserClosing) return false;
            e.Cancel = true;
            // The question runs without being awaited, since FormClosing cannot wait; it returns
            // true so the caller skips EndSession.
            if (!_closeAsking) AskPrinterCloseAsync();
            return true;
        }

        /// <summary>
        /// Answer 0 asks the running setup to stop after its current step, answer 1 closes for
        /// real, and any other answer leaves everything as it was.
        /// </summary>
        async Task AskPrinterCloseAsync()
        {
            _closeAsking = true;
            try
            {
                var answer = await AskAsync(AgentAsks.PrinterClose(), AskKind.Question, null, CancellationToken.None);
                if (answer.Index == 0)
                {
                    // Printer mode is checked again because it may have ended while the question
                    // was open.
                    if (_printerMode)
                    {
                        AppendLog("Bạn đã dừng cài máy in — app dừng sau bước đang làm.");
                        PrinterStopRequested?.Invoke();
                    }
                }
                else if (answer.Index == 1)
                {
                    // Set before Close so AskBeforeClosing lets this second close through.
                    _closeConfirmed = true;
                    Close();
                }
                // Any other answer: printer mode stays as it is.
            }
            finally { _closeAsking = false; }
        }

        /// <summary>
        /// Device-change broadcasts are forwarded only in printer mode and only for device arrival
        /// or node changes.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // WM_DEVICECHANGE while in printer mode.
            if (m.Msg == 0x0219 && _printerMode)
            {
                var eventType = m.WParam.ToInt64();
                if (eventType == 0x0007 /* DBT_DEVNODES_CHANGED */ ||
                    eventType == 0x8000 /* DBT_DEVICEARRIVAL */)
                {
                    // Handler exceptions are swallowed so base.WndProc still receives the message.
                    try { DeviceChanged?.Invoke(); } catch (Exception) { }
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>Preview: shows one question without a server.</summary>
        async Task RunPreviewAsync(string face)
        {
            Text += "  ·  xem thử";
            // These faces need a session-looking window behind the question; every other face gets
            // the Show code card.
            var sessionFace = face == "screen" || face == "control" || face == "command" || face == "prompt"
                || face == "text" || face == "queue" || face == "compact" || face == "minimized"
                || face.StartsWith("printer", StringComparison.Ordinal);
            if (sessionFace) PreviewSession();
            else PreviewCode();
            AppendLog("[xem thử] Không có máy chủ, không gửi gì đi: chỉ để xem câu hỏi \"" + face + "\".");
            try
            {
                switch (face)
                {
                    case "connect":
                        PreviewAnswer(await DesktopConsentPrompt.AskConnectChoiceAsync("Nguyễn Văn A – Công ty B", CancellationToken.None).ConfigureAwait(true));
                        return;
                    case "screen":
                        PreviewAnswer(await DesktopConsentPrompt.AskScreenAsync("Nguyễn Văn A", CancellationToken.None).ConfigureAwait(true));
                        return;
                    case "control":
                        PreviewAnswer(await DesktopConsentPrompt.AskControlAsync("Nguyễn Văn A", CancellationToken.None).ConfigureAwait(true));
                        return;
                    case "command":
                        PreviewAnswer(await new DesktopConsentPrompt().AskAsync("RESTART_PRINT_SPOOLER", "Khởi động lại dịch vụ in (Print Spooler)", CancellationToken.None).ConfigureAwait(true));
                        return;
                    case "prompt":
                        PreviewAnswer(await new DesktopCustomerPrompt().AskAsync(PreviewPrompt(false), CancellationToken.None).ConfigureAwait(true));
                        return;
                    case "text":
                        PreviewAnswer(await new DesktopCustomerPrompt().AskAsync(PreviewPrompt(true), CancellationToken.None).ConfigureAwait(true));
                        return;
                    case "update":
                        PreviewAnswer(await OfferUpdateAsync("0.18.0", "Bản 0.18.0: mọi câu hỏi nằm trong cửa sổ chính, không còn hộp bật lên.").ConfigureAwait(true));
                        return;
                    case "nosession":
                        await ShowNoSessionAsync("Địa chỉ máy chủ không hợp lệ: ftp://may-chu.").ConfigureAwait(true);
                        PreviewAnswer("Đóng");
                        return;
                    case "scam":
                        PreviewAnswer(await ConfirmReportScamAsync().ConfigureAwait(true));
                        return;
                    case "privacy":
                        await AskAsync(AgentAsks.Privacy(), AskKind.Notice, null, CancellationToken.None).ConfigureAwait(true);
                        PreviewAnswer("Đã hiểu");
                        return;
                    // A second question is raised 900 ms after the first while it is still open,
                    // so the preview shows questions queueing in the layer.
                    case "queue":
                        var first = new DesktopCustomerPrompt().AskAsync(PreviewPrompt(false), CancellationToken.None);
                        await Task.Delay(900).ConfigureAwait(true);
                        var second = DesktopConsentPrompt.AskControlAsync("Nguyễn Văn A", CancellationToken.None);
                        PreviewAnswer(await first.ConfigureAwait(true));
                        PreviewAnswer(await second.ConfigureAwait(true));
                        return;
                    // The window is compacted or minimized first, so the preview shows a question
                    // bringing it back.
                    case "compact":
                    case "minimized":
                        if (face == "compact") SetCompact(true);
                        else WindowState = FormWindowState.Minimized;
                        await Task.Delay(1500).ConfigureAwait(true);
                        PreviewAnswer(await DesktopConsentPrompt.AskScreenAsync("Nguyễn Văn A", CancellationToken.None).ConfigureAwait(true));
                        return;
                    default:
                        // Any name starting with "printer" goes to the printer preview; unknown
                        // names only log the list of valid faces.
                        if (face.StartsWith("printer", StringComparison.Ordinal))
                        {
                            await RunPrinterPreviewAsync(face).ConfigureAwait(true);
                            return;
                        }
                        AppendLog("[xem thử] Không có câu hỏi \"" + face + "\". Dùng: connect, screen, control, command, prompt, text, update, nosession, scam, privacy, queue, compact, minimized, printer, printer-consent, printer-staff, printer-close, printer-done (máy giả: printer:dual…).");
                        return;
                }
            }
            catch (OperationCanceledException)
            {
                AppendLog("[xem thử] Câu hỏi đã đóng.");
            }
        }

        /// <summary>Preview of printer mode: face is printer[-consent|-staff|-close|-done][:scenario],
        /// run against a demo printer machine.</summary>
        async Task RunPrinterPreviewAsync(string face)
        {
            var colon = face.IndexOf(':');
            var scenario = colon > 0 ? face.Substring(colon + 1) : "usb";
            var kind = colon > 0 ? face.Substring(0, colon) : face;
            // Consent is asked first for the consent face, and a refusal ends the preview before
            // any demo job starts.
            var session = PrinterSetupSession.Shared;
            using (var ended = new CancellationTokenSource())
            {
                if (kind == "printer-consent")
                {
                    var consent = await session.AskConsentAsync(CancellationToken.None);
                    PreviewAnswer(consent);
                    if (!consent) return;
                }
                var machine = new AgentPrinterSetup.DemoPrinterMachine(scenario, 700);
                // The demo job runs in the background while the switch below adds questions or
                // events on top of it.
                var job = session.RunWithAsync(new JObject(), machine,
                    line => AppendLog("[máy in] " + line), ended.Token);
                switch (kind)
                {
                    // A printer-view question and a staff question are raised 900 ms apart to show
                    // both sharing one layer.
                    case "printer-staff":
                        await Task.Delay(2500);
                        var view = _printerView;
                        if (view == null) break;
                        var printerQuestion = view.AskAsync(
                            new AgentPrinterSetup.AgentAsk("Đặt XP-80C làm máy in mặc định?", "Máy tính này chưa có máy in mặc định. Đặt máy in hoá đơn vừa cài làm mặc định?", new[] { "Đặt làm mặc định", "Để sau" })
                            { Why = "Phần mềm bán hàng sẽ in ra máy này khi không chọn máy in." },
                            CancellationToken.None);
                        await Task.Delay(900);
                        var staff = DesktopConsentPrompt.AskControlAsync("Nguyễn Văn A", CancellationToken.None);
                        var printerAnswer = await printerQuestion;
                        PreviewAnswer("câu máy in → " + printerAnswer.Index);
                        PreviewAnswer(await staff);
                        break;
                    // Calls Close during the demo job to show the stop-or-close question that
                    // AskBeforeClosing raises.
                    case "printer-close":
                        await Task.Delay(2500);
                        Close();
                        break;
                    // Mimics a session ending mid-job: status and flags are reset, then the job's
                    // token is cancelled.
                    case "printer-done":
                        await Task.Delay(3000);
                        SetStatus(StatusKind.Done, "Phiên hỗ trợ đã kết thúc", "Cảm ơn bạn! Nhập mã mới nếu cần hỗ trợ tiếp.");
                        _busy = false;
                        _meta.Visible = false;
                        _disconnect.Enabled = false;
                        ended.Cancel();
                        break;
                }
                // Every face except a refused consent awaits the job's result and logs it as
                // one-line JSON.
                var result = await job;
                AppendLog("[xem thử] Kết quả máy in: " + result.ToString(Formatting.None));
            }
        }

        /// <summary>
        /// Incremented by EnterPrinterMode and by each LeavePrinterModeAfter call; only a timer
        /// holding the current value may leave.
        /// </summary>
        int _printerLeaveTicket;

        /// <summary>
        /// A PromptReply shows its answer id, then its text, or a dismissed note; a bool shows yes
        /// or no; anything else uses ToString.
        /// </summary>
        void PreviewAnswer(object answer)
        {
            var text = answer is PromptReply reply ? (reply.Dismissed ? "không trả lời" : reply.AnswerId ?? reply.Text ?? "?")
                     : answer is bool yes       ? (yes ? "đồng ý" : "không") : answer?.ToString() ?? "?";
            AppendLog("[xem thử] Trả lời: " + text);
        }

        /// <summary>Preview prompt: either one typed line or a choice of printers.</summary>
        static CustomerPrompt PreviewPrompt(bool freeText)
        {
            var frame = new JObject
            {
                ["type"] = "prompt", ["promptId"] = "xem-thu", ["text"] = freeText
                    ? "Máy in của anh/chị tên là gì (ghi trên tem dán ở mặt trước)?"
                    : "Anh/chị muốn xử lý máy in nào?", ["timeoutMs"] = 120000
            };
            if (freeText) frame["freeText"] = true;
            else frame["options"] = new JArray(
                new JObject { ["id"] = "p1", ["label"] = "Máy in hoá đơn XP-80C (USB)" },
                new JObject { ["id"] = "p2", ["label"] = "Máy in tem Xprinter XP-365B" },
                new JObject { ["id"] = "p3", ["label"] = "Canon LBP2900 (văn phòng)" });
            return CustomerPrompt.From(ServerFrame.TryParse(frame.ToString()));
        }

        /// <summary>
        /// Fills the session card with sample facts and a Live status so session questions have a
        /// realistic backdrop.
        /// </summary>
        void PreviewSession()
        {
            _busy = true;
            _meta.Visible = true;
            _meta.SessionId = 48213;
            _meta.LatencyMs = 38;
            _disconnect.Enabled = true;
            _expand.Visible = true;
            _expand.Text = "Thu gọn vào cạnh màn hình";
            SetStatus(StatusKind.Live, "Đang được hỗ trợ từ xa", "Chỉ xem màn hình hay điều khiển khi bạn cho phép.");
            AppendLog("Bắt đầu phiên hỗ trợ.");
            AppendLog("[máy chủ] Đã vào phiên với Nguyễn Văn A – Công ty B.");
            Relayout();
        }

        /// <summary>
        /// Shows a sample code with its links and hint so the code card can be previewed without a
        /// server.
        /// </summary>
        void PreviewCode()
        {
            ApplyMode(CodeMode.Show);
            _myCode.Text = "482 913";
            _cancelMyCode.Visible = true;
            _reportMyCode.Visible = true;
            _copyMyCode.Visible = true;
            _codeHint.Text = "Đọc mã này cho nhân viên đang hỗ trợ bạn. Mã hết hạn sau 10 phút.\n" +
                             "Chỉ đọc cho người bạn chủ động gọi — Support Hub không bao giờ gọi điện xin mã.";
            SetStatus(StatusKind.Working, "Đang chờ nhân viên nhập mã", "Mã hết hạn sau 10 phút.");
            Relayout();
        }

        /// <summary>
        /// Read-and-clear, so one approval applies to exactly one BeginSession.
        /// </summary>
        bool TakeScreenPreApproval()
        {
            var approved = _screenPreApproved;
            _screenPreApproved = false;
            return approved;
        }

        /// <summary>
        /// Set only from the startup hook's result before the window closes itself.
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>Questions in flight with their fallback answers, answered
        /// with the fallback if the window goes away.</summary>
        readonly object _pendingLock = new object();
        /// <summary>
        /// Each entry pairs a question's completion source with its fallback answer. It is guarded
        /// by _pendingLock because AskAsync and the ContinueWith cleanup may run on other threads.
        /// </summary>
        readonly List<KeyValuePair<TaskCompletionSource<AgentPrinterSetup.AgentAnswer>, AgentPrinterSetup.AgentAnswer>> _pending
            = new List<KeyValuePair<TaskCompletionSource<AgentPrinterSetup.AgentAnswer>, AgentPrinterSetup.AgentAnswer>>();

        /// <summary>
        /// The list is copied and cleared under the lock, then completed outside it, since
        /// completion triggers continuations that take the same lock. TrySetResult leaves questions
        /// that are already answered untouched.
        /// </summary>
        void AnswerPendingAsGone()
        {
            KeyValuePair<TaskCompletionSource<AgentPrinterSetup.AgentAnswer>, AgentPrinterSetup.AgentAnswer>[] drained;
            lock (_pendingLock) { drained = _pending.ToArray(); _pending.Clear(); }
            foreach (var item in drained) item.Key.TrySetResult(item.Value);
        }

        // ---- ask layer geometry ----

        /// <summary>Called from Relayout: the ask layer spans the band between
        /// the header and the footer.</summary>
        void PlaceAskLayer()
        {
            if (!_asking) return;
            _host.AutoScrollMinSize = Size.Empty;
            var top = _host.Top + Math.Max(0, HeaderBottom()) + S(6);
            var bottom = _footer.Visible ? _footer.Top : ClientSize.Height;
            // Keeps the layer at least 120 scaled pixels tall, even on a small window.
            var fill = new Rectangle(0, top, ClientSize.Width, Math.Max(S(120), bottom - top));
            if (_ask.Bounds != fill) _ask.Bounds = fill;
        }

        /// <summary>A question is about to show: the window comes back to its
        /// full size, remembering how it was.</summary>
        void OnAskOpening()
        {
            _asking = true;
            _compactBeforeAsk = _compact;
            _minimizedBeforeAsk = WindowState == FormWindowState.Minimized && !_minimizedForShare;
            // Clearing the share flag keeps OnSharing from restoring the window mid-question;
            // OnAskClosed decides afterwards.
            _minimizedForShare = false;
            _backdropTaken = false;
            if (_compact) SetCompact(false);
            if (!Visible) base.Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Scrolling to the top keeps HeaderBottom in step with the layer's position. Setting
            // the scroll position can throw while the host is being laid out, so errors are
            // ignored.
            try { _host.AutoScrollPosition = Point.Empty; }
            catch (Exception) { }
            Relayout();
        }

        /// <summary>Shown: the backdrop is snapshotted once per run of
        /// questions, and the cards behind are disabled.</summary>
        void OnAskOpened()
        {
            // The snapshot is taken before the cards are disabled, so it shows them as they looked
            // enabled.
            if (!_backdropTaken)
            {
                _backdropTaken = true;
                TakeBackdrop();
                _connectCard.Enabled = false;
                _warning.Enabled = false;
                _logCard.Enabled = false;
            }
            PromptWindow.BringForward(this, true);
            RememberScreen();
            // Called here and in EnterPrinterMode, each time a new surface of this window appears.
            InputInjector.ForgetOwnWindows();
            _ask.FocusSafe();
        }

        /// <summary>Snapshot of the face being covered: the printer view in
        /// printer mode, otherwise the card host.</summary>
        void TakeBackdrop()
        {
            try
            {
                Control board = _printerMode && _printerView != null ? (Control)_printerView : _host;
                var size = board.ClientSize;
                // A zero-sized board has nothing to capture, and any drawing failure leaves the
                // layer without a backdrop.
                if (size.Width <= 0 || size.Height <= 0) return;
                var bitmap = new Bitmap(size.Width, size.Height);
                board.DrawToBitmap(bitmap, new Rectangle(Point.Empty, size));
                _ask.SetBackdrop(bitmap, new Point(_ask.Left - board.Left, _ask.Top - board.Top));
            }
            catch (Exception) { /* no backdrop this time */ }
        }

        /// <summary>All questions answered: restore the layout the ask layer
        /// borrowed.</summary>
        void OnAskClosed()
        {
            _asking = false;
            _connectCard.Enabled = true;
            _warning.Enabled = true;
            _logCard.Enabled = true;
            try
            {
                // Setting TopMost on and off raises the window to the top of the z-order without
                // leaving it topmost.
                TopMost = true;
                TopMost = false;
            }
            catch (Exception) { }
            Relayout();
            // Restore order is compact first (only with a busy session), then minimize for
            // sharing, then the user's own minimize. The last two are skipped in printer mode.
            var wasCompact = _compactBeforeAsk && _busy;
            var wasMinimized = _minimizedBeforeAsk;
            _compactBeforeAsk = false;
            _minimizedBeforeAsk = false;
            if (wasCompact)
            {
                SetCompact(true);
                return;
            }
            if (_meta.Sharing && !_printerMode) // printer mode: the next step owns the window
            {
                RememberScreen();
                _minimizedForShare = true;
                WindowState = FormWindowState.Minimized;
                return;
            }
            if (wasMinimized && !_printerMode) WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Update and no-session prompts live in their own types and only receive this window.
        /// </summary>
        public Task<bool> OfferUpdateAsync(string version, string reason)
            => UpdatePrompt.AskAsync(this, version, reason);

        public Task ShowNoSessionAsync(string problem) => NoSessionPrompt.ShowAsync(this, problem);

        /// <summary>
        /// Answer index 1 is the confirming choice; every other answer, including the fallback,
        /// means no report.
        /// </summary>
        async Task<bool> ConfirmReportScamAsync()
            => (await this.AskAsync(AgentAsks.ReportScam(), AskKind.Question, null, CancellationToken.None).ConfigureAwait(true)).Index == 1;

        // ---- geometry ----

        int S(int pixels) => (int)Math.Round(pixels * _scale);

        /// <summary>
        /// Converts to the GuideRect type that WindowFit works with.
        /// </summary>
        static GuideRect Rect(Rectangle r) => new GuideRect(r.X, r.Y, r.Width, r.Height);

        /// <summary>
        /// SizeFromClientSize adds the border and caption, so the design client size fits entirely
        /// inside the working area when centred.
        /// </summary>
        void FitToScreen(Screen screen)
        {
            var area = screen.WorkingArea;
            var size = SizeFromClientSize(new Size(S(Width0), S(Height0)));
            var fit = WindowFit.Centre(size.Width, size.Height, Rect(area));
            Bounds = new Rectangle(fit.X, fit.Y, fit.Width, fit.Height);
            RememberScreen();
        }

        /// <summary>
        /// Only a normal window is moved; minimized and maximized bounds are left alone.
        /// WindowFit.Inside gives bounds within the current screen's working area.
        /// </summary>
        void KeepOnScreen()
        {
            if (WindowState != FormWindowState.Normal) return;
            var area = Screen.FromControl(this).WorkingArea;
            var fit = WindowFit.Inside(Rect(Bounds), Rect(area));
            var bounds = new Rectangle(fit.X, fit.Y, fit.Width, fit.Height);
            if (bounds != Bounds) Bounds = bounds;
            RememberScreen();
        }

        /// <summary>
        /// Posted to the window thread; MinimumSize is cleared so the window can shrink to fit a
        /// smaller display.
        /// </summary>
        void OnDisplayChanged(object sender, EventArgs e)
        {
            Post(() =>
            {
                MinimumSize = Size.Empty;
                KeepOnScreen();
            });
        }

        /// <summary>
        /// Publishes this window's screen work area for PromptWindow. Skipped while minimized,
        /// because minimized bounds do not show where the window was.
        /// </summary>
        void RememberScreen()
        {
            if (WindowState == FormWindowState.Minimized || !IsHandleCreated) return;
            try { PromptWindow.AgentWorkArea = Screen.FromControl(this).WorkingArea; }
            catch (Exception) { }
        }

        /// <summary>
        /// Cards are placed first because PlacePrinterView and PlaceAskLayer read their bottom
        /// edges through HeaderBottom.
        /// </summary>
        void Relayout()
        {
            RelayoutCards();
            PlacePrinterView();
            PlaceAskLayer();
        }

        /// <summary>
        /// Stacks the cards for the current state: a busy or printer header with the log, compact,
        /// idle centred, or the full column.
        /// </summary>
        void RelayoutCards()
        {
            // Space for the scrollbar is reserved only when content will overflow and the bar is
            // not yet shown; once shown, ClientSize already excludes it.
            var scrollBar = _host.VerticalScroll.Visible || ContentHeight() <= _host.ClientSize.Height
                ? 0 : SystemInformation.VerticalScrollBarWidth;
            var width = _host.ClientSize.Width - scrollBar - S(32);
            if (width <= 0) return;
            var top = _host.AutoScrollPosition.Y;
            var x = S(Gutter);
            var y = S(Gutter);
            // A busy or printer-mode window that is not compact uses the header layout; the log
            // card shows outside printer mode only.
            if (!_compact && (_busy || _printerMode))
            {
                y = LayoutSessionHeader(x, y);
                _logCard.Visible = !_printerMode;
                if (!_printerMode) LayoutLog(x, _host.AutoScrollPosition.Y, y, _host.ClientSize.Width - S(32));
                return;
            }

            _hero.Visible = true;
            _hero.Bounds = new Rectangle(x, top + y, width, S(92));
            y += S(92) + S(12);

            // The connect card appears only with no session running and the window not compact.
            _connectCard.Visible = !_busy && !_compact;
            if (!_busy)
            {
                _connectCard.Bounds = new Rectangle(x, top + y, width, S(236));
                var inner = width - S(36);
                var paste = _paste.PreferredSize;
                // The paste link is right-aligned on the title row and the title is narrowed to
                // leave it room.
                _paste.Location = new Point(width - S(18) - paste.Width, S(16));
                _codeTitle.Bounds = new Rectangle(S(18), S(14), inner - paste.Width - S(8), S(20));
                _codePrompt.Bounds = new Rectangle(S(18), S(44), inner, S(22));
                // In Enter mode the switch link sits left of the paste link, and the title is
                // narrowed again to end before it, but kept at least 60 scaled pixels wide.
                if (_mode == CodeMode.Enter)
                {
                    var link = _switchMode.PreferredSize;
                    _switchMode.Location = new Point(_paste.Left - S(14) - link.Width, S(16));
                    _codeTitle.Width = Math.Max(S(60), _switchMode.Left - S(26));
                    _code.Bounds = new Rectangle(S(18), S(74), inner, S(60));
                    _connect.Bounds = new Rectangle(S(18), S(146), inner, S(44));
                    _codeHint.Bounds = new Rectangle(S(18), S(198), inner, S(34));
                }
                else if (_mode == CodeMode.Choose)
                {
                    _getCode.Bounds = new Rectangle(S(18), S(76), inner, S(48));
                    var link = _switchMode.PreferredSize;
                    _switchMode.Location = new Point(S(18) + (inner - link.Width) / 2, S(136));
                    _codeHint.Bounds = new Rectangle(S(18), S(166), inner, S(64));
                }
                else
                {
                    // Show puts the copy link top right, the code big in the middle, and the
                    // cancel and report links at the bottom corners.
                    var copy = _copyMyCode.PreferredSize;
                    _copyMyCode.Location = new Point(width - S(18) - copy.Width, S(16));
                    _myCode.Bounds = new Rectangle(S(18), S(66), inner, S(60));
                    _codeHint.Bounds = new Rectangle(S(18), S(128), inner, S(46));
                    var link = _switchMode.PreferredSize;
                    _switchMode.Location = new Point(S(18) + (inner - link.Width) / 2, S(178));
                    _cancelMyCode.Location = new Point(S(18), S(206));
                    _reportMyCode.Location = new Point(S(18) + inner - _reportMyCode.PreferredSize.Width, S(206));
                }
                y += S(236) + S(12);
            }

            // Compact keeps only the session card laid out, though the window itself is hidden
            // behind the dock.
            if (_compact)
            {
                _sessionCard.Bounds = new Rectangle(x, top + S(16), width, _meta.Visible ? S(138) : S(96));
                LayoutSessionCard(width);
                _host.AutoScrollMinSize = new Size(0, _sessionCard.Bottom + S(16));
                return;
            }

            // Outside printer mode the warning only shows for a printer job or an invite session
            // when elevation is missing.
            _warning.Visible = _needsElevation && (_printerJob || _config.InviteToken != null);
            // Idle means no session, no code or invite to start with, and no printer job; the
            // session and log cards are hidden then.
            var idle = !_busy && _config.InviteToken == null && _config.SessionCode == null && !_printerJob;
            _sessionCard.Visible = !idle;
            _logCard.Visible = !idle;
            if (idle)
            {
                // Nothing but the connect card: centre it in the free space.
                var above = S(92) + S(12) + S(16);
                var room = _host.ClientSize.Height - above - S(16);
                var block = S(236) + (_warning.Visible ? S(56) + S(12) : 0);
                _connectCard.Top += Math.Max(0, (room - block) / 2);
                if (_warning.Visible)
                {
                    _warning.Bounds = new Rectangle(x, _connectCard.Bottom + S(12), width, S(56));
                    _warningText.Bounds = new Rectangle(S(16), S(8), width - S(28), S(42));
                }
                _host.AutoScrollMinSize = new Size(0, above + block + S(16));
                return;
            }

            // The warning comes before the session card in the full layout, and everything below
            // moves down by its height.
            if (_warning.Visible)
            {
                _warning.Bounds = new Rectangle(x, top + y, width, S(56));
                _warningText.Bounds = new Rectangle(S(16), S(8), width - S(28), S(42));
                y += S(56) + S(12);
            }
            var sessionHeight = _meta.Visible ? S(138) : S(96);
            _sessionCard.Bounds = new Rectangle(x, top + y, width, sessionHeight);
            LayoutSessionCard(width);
            y += sessionHeight + S(12);
            LayoutLog(x, top, y, width);
        }

        /// <summary>
        /// The log fills the rest of the host height, at least LogMinHeight, and sets the host's
        /// scroll extent to its bottom.
        /// </summary>
        void LayoutLog(int x, int top, int y, int width)
        {
            var height = Math.Max(S(LogMinHeight), _host.ClientSize.Height - y - S(16));
            _logCard.Bounds = new Rectangle(x, top + y, width, height);
            // Title width includes the uppercased header text, the ">_" prompt glyph and 12 extra
            // pixels, matching how SectionTitle draws it.
            var titleWidth = TextRenderer.MeasureText(FullLogTitle.ToUpperInvariant(), UiTheme.CardHeader, Size.Empty, TextFormatFlags.NoPadding).Width
                + TextRenderer.MeasureText(">_", UiTheme.MonoStrong, Size.Empty, TextFormatFlags.NoPadding).Width + 12;
            var inner = width - S(36);
            // The note shows only if it fits beside the full title; the title drops to the short
            // text only if even it alone does not fit.
            _logNote.Visible = titleWidth + _logNote.PreferredSize.Width + S(8) <= inner;
            _logTitle.Text = titleWidth <= inner ? FullLogTitle : "Nhật ký phiên";
            _logTitle.Bounds = new Rectangle(S(18), S(14), inner - (_logNote.Visible ? _logNote.PreferredSize.Width + S(8) : 0), S(20));
            _logNote.Location = new Point(width - S(18) - _logNote.PreferredSize.Width, S(16));
            _log.Bounds = new Rectangle(S(10), S(44), width - S(20), height - S(54));
            _host.AutoScrollMinSize = new Size(0, y + height + S(16));
        }

        /// <summary>
        /// Positions controls inside the session card; width is the card width.
        /// </summary>
        void LayoutSessionCard(int width)
        {
            var buttonWidth = S(128);
            _disconnect.Bounds = new Rectangle(width - S(18) - buttonWidth, S(26), buttonWidth, S(40));
            _statusDot.Bounds = new Rectangle(S(18), S(22), S(22), S(22));
            var left = S(50);
            // At scale 1 and width 616, the disconnect button starts at 470, so room for title and
            // pill is 410.
            var room = _disconnect.Left - S(10) - left;
            // The live pill shows only while live and not compact, and only when it leaves at
            // least 120 scaled pixels for the title.
            _livePill.Visible = _liveNow && !_compact && room - _livePill.PreferredSize.Width - S(8) >= S(120);
            var pill = _livePill.Visible ? _livePill.PreferredSize.Width + S(8) : 0;
            // The title is sized to its text but kept within the room beside the pill, and never
            // under 60 scaled pixels.
            var titleWidth = Math.Max(S(60), Math.Min(
                TextRenderer.MeasureText(_statusTitle.Text, UiScale.F(UiTheme.Strong)).Width + S(2), room - pill));
            _statusTitle.Bounds = new Rectangle(left, S(18), titleWidth, S(26));
            _livePill.Size = _livePill.PreferredSize;
            _livePill.Location = new Point(_statusTitle.Right + S(8), S(18) + (S(26) - _livePill.Height) / 2);
            _statusSub.Bounds = new Rectangle(left, S(46), Math.Max(S(80), room), S(40));
            _meta.Bounds = new Rectangle(S(18), S(94), width - S(36), S(36));
            var expand = _expand.PreferredSize;
            // The expand link is centred under the disconnect button but clamped so it never
            // passes the card's right edge.
            _expand.Location = new Point(
                Math.Min(_disconnect.Left + (_disconnect.Width - expand.Width) / 2, width - S(12) - expand.Width),
                _disconnect.Bottom + S(6));
            _expand.BringToFront();
        }

        /// <summary>
        /// Estimated height of the stacked layout, used only to decide whether to reserve scrollbar
        /// width. At scale 1, with no warning or meta row, it is 592.
        /// </summary>
        int ContentHeight()
        {
            if (_compact) return S(16) + (_meta.Visible ? S(138) : S(96)) + S(16);
            // The busy and printer layouts size the log to the window, so they report no overflow.
            if (_busy || _printerMode) return 0;
            var height = S(16) + S(92) + S(12) + S(236) + S(12);
            if (_warning.Visible) height += S(56) + S(12);
            height += (_meta.Visible ? S(138) : S(96)) + S(12);
            return height + S(LogMinHeight) + S(16);
        }

        // ---- start and session ----

        async Task OnShownAsync()
        {
            KeepOnScreen();
            if (_preview != null)
            {
                await RunPreviewAsync(_preview).ConfigureAwait(true);
                return;
            }
            if (_startup != null)
            {
                int? exit;
                // A failing startup hook is logged and treated like a null result, so the agent
                // still opens normally.
                try { exit = await _startup(this).ConfigureAwait(true); }
                catch (Exception error)
                {
                    AppendLog("[cập nhật] " + error.Message);
                    exit = null;
                }
                if (exit.HasValue)
                {
                    ExitCode = exit.Value;
                    Close();
                    return;
                }
            }
            if (_mode == CodeMode.Show)
            {
                AppendLog("Sẵn sàng. Đọc mã của máy bạn cho nhân viên hỗ trợ, hoặc nhập mã nhân viên gửi cho bạn.");
                // The code fetch is not awaited, so the elevation check and auto-start below
                // proceed at once.
                _ = GetCodeAsync();
            }
            else if (_mode == CodeMode.Choose)
            {
                AppendLog("Sẵn sàng. Bấm “Lấy mã hỗ trợ” rồi đọc mã cho nhân viên, hoặc nhập mã nhân viên đọc cho bạn.");
                _getCode.Focus();
            }
            else
            {
                AppendLog("Sẵn sàng. Nhập mã 6 số nhân viên gửi để bắt đầu.");
                _code.Focus();
            }
            // The elevation result only affects the warning, which RelayoutCards shows for
            // printer-related or invite sessions.
            if (!await _runner.IsElevatedAsync().ConfigureAwait(true))
            {
                _needsElevation = true;
                Relayout();
            }
            // A session code in the config wins over an invite token; either starts a session with
            // no user input.
            if (_config.SessionCode != null)
            {
                _code.Value = _config.SessionCode;
                BeginSession(_config.SessionCode, null);
            }
            else if (_config.InviteToken != null)
            {
                AppendLog("Đã nhận link mời từ trang tải — đang kết nối.");
                BeginSession(null, _config.InviteToken);
            }
        }

        /// <summary>
        /// A short code marks the box invalid and reports a failed status without starting
        /// anything.
        /// </summary>
        void BeginSessionFromInput()
        {
            var code = _code.Value;
            if (code.Length != CodeLength)
            {
                _code.Invalid = true;
                _code.Invalidate();
                SetStatus(StatusKind.Failed, "Mã chưa đủ " + CodeLength + " số", "Kiểm tra lại mã trong tin nhắn, hoặc hỏi lại nhân viên hỗ trợ.");
                _code.Focus();
                return;
            }
            BeginSession(code, null);
        }

        /// <summary>
        /// Ignored while a session runs. A fresh config copies the API address and device fields
        /// with the chosen code or invite; the UI locks, and the runner's completion restores it.
        /// </summary>
        void BeginSession(string code, string invite)
        {
            if (_busy) return;
            var config = new SupportAgentConfig(_config.ApiBaseUrl, code, invite, _config.DeviceInstallationId, _config.DeviceInfo);
            var stopping = new CancellationTokenSource();
            _stopping = stopping;
            var token = stopping.Token;
            _busy = true;
            _wasLive = false;
            _connect.Enabled = false;
            _connect.Text = "Đang kết nối phiên hỗ trợ…";
            _connect.Busy = true;
            _code.ReadOnly = true;
            _paste.Enabled = false;
            _disconnect.Enabled = true;
            _meta.Sharing = false;
            _meta.SessionId = null;
            _meta.LatencyMs = null;
            _meta.Visible = true;
            Relayout();
            SetStatus(StatusKind.Working, "Đang kết nối…", "Vui lòng giữ cửa sổ này mở.");
            AppendLog("Bắt đầu phiên hỗ trợ.");
            // Taken here so a pre-approval from a claimed code applies to this session only.
            var screenApproved = TakeScreenPreApproval();
            SessionRunner.RunAsync(config, _executor, new DesktopConsentPrompt(), AppendLog, token, OnPhase,
                    new ScreenShareController(AppendLog, OnSharing) { ScreenApproved = screenApproved },
                    new DesktopCustomerPrompt(), OnFacts, _chat)
                .ContinueWith(task => Post(() =>
                {
                    // Cancellation is read before the source is disposed below.
                    var cancelled = token.IsCancellationRequested;
                    _busy = false;
                    _connect.Busy = false;
                    _connect.Enabled = true;
                    _connect.Text = "Kết nối với nhân viên hỗ trợ";
                    _code.ReadOnly = false;
                    _paste.Enabled = true;
                    _disconnect.Enabled = false;
                    _meta.Visible = false;
                    // _stopping is cleared before disposal, so a later EndSession sees no session.
                    // EndSession also tolerates a source disposed in between.
                    _stopping = null;
                    stopping.Dispose();
                    OnSharing(false);
                    Relayout();
                    // An exception wins over a user cancel, which wins over a normal end when
                    // choosing the final status.
                    if (task.IsFaulted)
                    {
                        AppendLog("[lỗi] " + Message(task.Exception));
                        SetStatus(StatusKind.Failed, "Không kết nối được", "Xem dòng lỗi trong Nhật ký, rồi thử lại.");
                    }
                    else if (cancelled)
                        SetStatus(StatusKind.Done, "Đã ngắt kết nối", "Nhập mã mới nếu bạn cần hỗ trợ tiếp.");
                    else
                        SetStatus(StatusKind.Done, "Phiên hỗ trợ đã kết thúc", "Cảm ơn bạn! Nhập mã mới nếu cần hỗ trợ tiếp.");
                    _printerJob = false;
                    _hero.ShowSystem = _config.InviteToken != null;
                    _hero.Invalidate();
                    SetCompact(false);
                    _dock?.Clear();
                    _userExpanded = false;
                    // Without an invite, the agent goes back to showing a fresh code for this
                    // machine after every session.
                    if (_config.InviteToken == null)
                    {
                        SetMode(CodeMode.Show);
                        GetCodeAsync();
                    }
                }), TaskScheduler.Default);
        }

        // ---- code modes ----

        void ApplyMode(CodeMode mode)
        {
            _mode = mode;
            var enter = mode == CodeMode.Enter;
            var choose = mode == CodeMode.Choose;
            var show = mode == CodeMode.Show;
            _paste.Visible = enter;
            _code.Visible = enter;
            _connect.Visible = enter;
            _getCode.Visible = choose;
            _switchMode.Visible = true;
            // The switch link is always visible: in Enter it offers Show, in the other modes it
            // offers Enter.
            _switchMode.Text = enter ? "Đọc mã của máy này cho nhân viên" : "Nhân viên gửi mã cho bạn? Nhập mã";
            _copyMyCode.Visible = show && _myCodeInfo != null;
            _myCode.Visible = show;
            _cancelMyCode.Visible = show && _myCodeInfo != null;
            _reportMyCode.Visible = show && _myCodeInfo != null;
            _codeTitle.Text = show ? "Mã của máy bạn" : enter ? "Nhập mã nhân viên gửi" : "Mã hỗ trợ";
            _codePrompt.Text = enter ? "Nhập mã 6 số nhân viên hỗ trợ hoặc Trợ lý gửi cho bạn"
                : choose ? "Bạn đang gọi điện cho nhân viên hỗ trợ?" : "Đọc mã này cho nhân viên đang hỗ trợ bạn";
            // Show with no code yet gets a placeholder; once a code exists its hint is left to
            // ShowCodeLeft.
            if (show && _myCodeInfo == null)
            {
                _myCode.Text = "· · · · · ·";
                _codeHint.Text = "Đang lấy mã…";
            }
            if (enter)
                _codeHint.Text = "Kết nối là bạn cho nhân viên xem và điều khiển máy này. Bạn ngắt được bất cứ lúc nào bằng nút Dừng.";
            else if (choose)
                _codeHint.Text = "Đọc mã là cho nhân viên xem và điều khiển máy này. Ngân hàng, công an, Support Hub không bao giờ gọi điện xin mã.";
        }

        void SetMode(CodeMode mode)
        {
            ApplyMode(mode);
            Relayout();
            if (mode == CodeMode.Enter) _code.Focus();
            else if (mode == CodeMode.Choose) _getCode.Focus();
        }

        /// <summary>
        /// Single-flight through _codeWait and skipped during a session. It fetches a code, shows
        /// it, then polls until the staff claim it, it expires or it stops waiting.
        /// </summary>
        async Task GetCodeAsync()
        {
            if (_busy || _codeWait != null) return;
            var waiting = new CancellationTokenSource();
            _codeWait = waiting;
            _getCode.Busy = true;
            _getCode.Enabled = false;
            try
            {
                if (_codes == null) _codes = new RemoteCodeClient(_config.ApiBaseUrl);
                // The code is created for this installation id, with "machine · platform" as the
                // label.
                var code = await _codes.CreateAsync(_config.DeviceInstallationId, MachineName() + " · " + PlatformName(), waiting.Token).ConfigureAwait(true);
                _myCodeInfo = code;
                _myCode.Text = code.Display;
                ApplyMode(CodeMode.Show);
                _cancelMyCode.Visible = true;
                _reportMyCode.Visible = true;
                _copyMyCode.Visible = true;
                ShowCodeLeft(code);
                Relayout();
                AppendLog("Đã lấy mã hỗ trợ " + code.Display + ". Đọc mã này cho nhân viên đang hỗ trợ bạn.");
                SetStatus(StatusKind.Working, "Đang chờ nhân viên nhập mã", "Mã hết hạn sau 10 phút.");
                await WaitForStaffAsync(code, waiting.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException) { }
            catch (RemoteCodeClient.RemoteCodeException error)
            {
                AppendLog("Chưa lấy được mã (" + error.Message + "), sẽ thử lại sau ít phút.");
                SetStatus(StatusKind.Working, "Đang lấy mã…", "Máy chủ đang bận, ứng dụng sẽ tự thử lại sau ít phút.");
                _myCodeInfo = null;
                // A server error clears the code and schedules another attempt 20 seconds later,
                // provided Show mode is still active then.
                RetryCodeLater(20000);
            }
            finally
            {
                _getCode.Busy = false;
                _getCode.Enabled = true;
                // _codeWait is cleared only if it is still this run's source, so a newer fetch is
                // not unlocked by an older one.
                if (ReferenceEquals(_codeWait, waiting)) _codeWait = null;
                waiting.Dispose();
            }
        }

        /// <summary>
        /// Rounds up, clamped at zero: 4 min 10 s left shows 5, and an expired code shows 0.
        /// </summary>
        void ShowCodeLeft(RemoteCodeClient.Code code)
        {
            var minutes = (int)Math.Ceiling(Math.Max(0d, (code.ExpiresAtUtc - DateTime.UtcNow).TotalMinutes));
            _codeHint.Text = "Đọc mã này cho nhân viên đang hỗ trợ bạn. Mã hết hạn sau " + minutes + " phút.\n" +
                             "Chỉ đọc cho người bạn chủ động gọi — Support Hub không bao giờ gọi điện xin mã.";
        }

        /// <summary>Polls the shown code until the staff claims it, it expires
        /// or it is gone.</summary>
        async Task WaitForStaffAsync(RemoteCodeClient.Code code, CancellationToken cancellationToken)
        {
            while (true)
            {
                await Task.Delay(2000, cancellationToken).ConfigureAwait(true);
                RemoteCodeClient.State state;
                try { state = await _codes.StateAsync(code, cancellationToken).ConfigureAwait(true); }
                catch (RemoteCodeClient.RemoteCodeException) { continue; }
                ShowCodeLeft(code);
                // On a claim the user's approval is sent with AnswerAsync; a null session code
                // from it is treated as a refusal.
                if (state.Status == "claimed")
                {
                    var who = RemoteCodeClient.WhoAsks(state);
                    _codeHint.Text = who + " đã nhập mã — đang kết nối.";
                    AppendLog(who + " đã nhập mã, đang kết nối.");
                    string sessionCode;
                    try { sessionCode = await _codes.AnswerAsync(code, true, cancellationToken).ConfigureAwait(true); }
                    catch (RemoteCodeClient.RemoteCodeException error)
                    {
                        _myCodeInfo = null;
                        AppendLog("[lỗi] " + error.Message);
                        SetStatus(StatusKind.Failed, "Chưa kết nối được", error.Message);
                        SetMode(CodeMode.Choose);
                        return;
                    }
                    _myCodeInfo = null;
                    if (sessionCode == null)
                    {
                        AppendLog("Bạn đã từ chối " + who + ".");
                        SetStatus(StatusKind.Done, "Đã từ chối", "Nhân viên không vào được máy này. Bấm “Lấy mã hỗ trợ” nếu cần mã mới.");
                        SetMode(CodeMode.Choose);
                        return;
                    }
                    AppendLog("Bạn đã cho phép " + who + " kết nối.");
                    // Switching to Enter shows the session code in the digit box while the session
                    // starts.
                    ApplyMode(CodeMode.Enter);
                    Relayout();
                    _code.Value = sessionCode;
                    // Set only once the staff member is let in, so a refusal or a failed answer
                    // leaves no approval behind for a later session.
                    _screenPreApproved = true;
                    BeginSession(sessionCode, null);
                    return;
                }
                // An expired code is replaced at once through RetryCodeLater(0).
                if (state.Status == "expired")
                {
                    _myCodeInfo = null;
                    AppendLog("Mã cũ đã hết hạn — đã lấy mã mới.");
                    RetryCodeLater(0);
                    return;
                }
                if (state.Status != "waiting") break;
            }
            // Reached for any other status; the user can fetch a new code from Choose.
            _myCodeInfo = null;
            SetStatus(StatusKind.Idle, "Mã không còn", "Bấm “Lấy mã hỗ trợ” để lấy mã mới.");
            SetMode(CodeMode.Choose);
        }

        /// <summary>
        /// One-shot UI timer. The interval is raised to at least 1 because a WinForms timer rejects
        /// 0.
        /// </summary>
        void RetryCodeLater(int ms)
        {
            var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, ms) };
            timer.Tick += async (_, __) =>
            {
                timer.Stop();
                timer.Dispose();
                // By the time it ticks, a session, a mode change, a live code or a fetch in flight
                // each cancel the retry.
                if (_busy || _mode != CodeMode.Show || _myCodeInfo != null || _codeWait != null) return;
                await GetCodeAsync().ConfigureAwait(true);
            };
            timer.Start();
        }

        /// <summary>Compact: the window hides and the edge dock shows instead.</summary>
        void SetCompact(bool on)
        {
            if (on == _compact) return;
            // During printer mode or an open question a compact request is only recorded, to be
            // applied when those end.
            if (on && _printerMode) { _compactBeforePrinter = true; return; }
            if (on && _asking) { _compactBeforeAsk = true; return; }
            // A minimized or maximized window is not compacted, since Hide would lose that state.
            if (on && WindowState != FormWindowState.Normal) return;
            _compact = on;
            _expand.Text = "Thu gọn vào cạnh màn hình";
            _expand.Visible = _busy;
            if (on)
            {
                // The dock is created once and reused; it can end the session or expand, which
                // counts as the user choosing the full window.
                if (_dock == null)
                    _dock = new EdgeDock(_chat,
                        () => EndSession("Bạn đã ngắt kết nối."),
                        () => { _userExpanded = true; SetCompact(false); });
                // The dock starts with the current status subtitle; SetStatus keeps it updated
                // afterwards.
                _dock.Show(_statusSub.Text);
                Hide();
            }
            else
            {
                _dock?.Hide();
                if (!Visible) base.Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            }
            Relayout();
        }

        /// <summary>
        /// Clears the code first, stops polling, asks the server to cancel without awaiting, and
        /// returns to Choose.
        /// </summary>
        void CancelMyCode()
        {
            var code = _myCodeInfo;
            _myCodeInfo = null;
            _codeWait?.Cancel();
            if (code != null && _codes != null) _codes.CancelAsync(code, CancellationToken.None);
            AppendLog("Đã huỷ mã hỗ trợ.");
            SetStatus(StatusKind.Idle, "Đã huỷ mã", "Bấm “Lấy mã hỗ trợ” khi cần.");
            SetMode(CodeMode.Choose);
        }

        /// <summary>
        /// Asks for confirmation first, then reports the code, which also withdraws it.
        /// </summary>
        async Task ReportMyCodeAsync()
        {
            var code = _myCodeInfo;
            if (code == null || _codes == null) return;
            if (!await ConfirmReportScamAsync().ConfigureAwait(true)) return;
            // If the code changed while the question was open, through a claim, expiry or cancel,
            // nothing is reported.
            if (!ReferenceEquals(_myCodeInfo, code)) return;
            _myCodeInfo = null;
            _codeWait?.Cancel();
            try { await _codes.ReportAsync(code, CancellationToken.None).ConfigureAwait(true); }
            catch (RemoteCodeClient.RemoteCodeException error)
            {
                AppendLog("[lỗi] " + error.Message);
                SetStatus(StatusKind.Failed, "Chưa báo được lừa đảo", error.Message);
                SetMode(CodeMode.Choose);
                return;
            }
            AppendLog("Đã báo lừa đảo cho Support Hub AI; mã đã huỷ.");
            SetStatus(StatusKind.Done, "Đã báo cho Support Hub AI", "Cảm ơn bạn. Mã đã huỷ, không ai vào được máy này.");
            SetMode(CodeMode.Choose);
        }

        // ---- session callbacks ----

        void OnPhase(SessionPhase phase, string detail)
        {
            Post(() =>
            {
                // Phases arriving after the session ended are ignored.
                if (!_busy) return;
                var live = phase == SessionPhase.Live || phase == SessionPhase.Running;
                if (live) _wasLive = true;
                _connect.Busy = !live;
                _connect.Text = live ? "Đang trong phiên hỗ trợ"
                    : _wasLive ? "Đang nối lại phiên hỗ trợ…" : "Đang kết nối phiên hỗ trợ…";
                _connect.Invalidate();
            });
            Post(() =>
            {
                if (!_busy) return;
                _expand.Visible = true;
                // A Running phase marks a printer job, shows the system badge and forces the full
                // window, so the user sees the work being done.
                if (phase == SessionPhase.Running)
                {
                    _printerJob = true;
                    _hero.ShowSystem = true;
                    _hero.Invalidate();
                    SetCompact(false);
                    return;
                }
                // A Live phase compacts the window unless the user expanded it during this
                // session.
                if (phase == SessionPhase.Live && !_userExpanded) SetCompact(true);
            });
            switch (phase)
            {
                case SessionPhase.Live:
                    SetStatus(StatusKind.Live, "Đang được hỗ trợ từ xa", "Chỉ xem màn hình hay điều khiển khi bạn cho phép.");
                    break;
                case SessionPhase.Running:
                    SetStatus(StatusKind.Working, "Đang thực hiện: " + detail, "Thao tác thay đổi máy sẽ hỏi bạn trước khi chạy.");
                    break;
                default:
                    SetStatus(StatusKind.Working, "Đang kết nối…", detail);
                    break;
            }
        }

        /// <summary>
        /// Latency is shown only while connected; otherwise the meta row shows none.
        /// </summary>
        void OnFacts(SessionFacts facts)
        {
            Post(() =>
            {
                if (!_busy) return;
                _meta.SessionId = facts.SessionId;
                _meta.LatencyMs = facts.Connected ? facts.LatencyMs : null;
                _meta.Invalidate();
            });
        }

        /// <summary>While the screen is shared the window minimizes itself so
        /// it does not cover the shared screen, and comes back afterwards.</summary>
        void OnSharing(bool on)
        {
            Post(() =>
            {
                _meta.Sharing = on;
                _meta.Invalidate();
                if (_asking)
                {
                    if (!on) _minimizedForShare = false;
                    return;
                }
                if (_printerMode)
                {
                    if (!on) _minimizedForShare = false;
                    RememberScreen();
                    return;
                }
                if (on)
                {
                    if (WindowState == FormWindowState.Minimized) return;
                    RememberScreen();
                    _minimizedForShare = true;
                    WindowState = FormWindowState.Minimized;
                    AppendLog("[màn hình] Đã thu nhỏ cửa sổ này để không che màn hình đang chia sẻ — viền đỏ và thanh chia sẻ vẫn ở đó.");
                    return;
                }
                if (!_minimizedForShare) return;
                _minimizedForShare = false;
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                KeepOnScreen();
                PromptWindow.BringForward(this, false);
            });
        }

        /// <summary>
        /// Only cancels the token; the session's continuation in BeginSession does the cleanup.
        /// Without a running session nothing happens.
        /// </summary>
        void EndSession(string message)
        {
            var stopping = _stopping;
            if (stopping == null) return;
            if (message != null) AppendLog(message);
            try { stopping.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        // ---- status and log ----

        void AppendLog(string line)
        {
            Post(() =>
            {
                // Auto-scroll only when the bottom of the view was already within three lines of
                // the end, or the lines all fit; a user scrolled back up to read older lines keeps
                // their place. The list is capped at 1000 lines, oldest dropped first.
                var bottom = _log.IndexFromPoint(0, _log.ClientSize.Height - 1);
                var follow = _log.Items.Count == 0 || bottom == ListBox.NoMatches || bottom >= _log.Items.Count - 3;
                _log.Items.Add(new LogLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), line));
                while (_log.Items.Count > 1000) _log.Items.RemoveAt(0);
                if (follow) _log.TopIndex = Math.Max(0, _log.Items.Count - 1);
            });
        }

        /// <summary>
        /// Updates the status card, dock, dot colour, card accent (none for Idle), live pill and
        /// hero state together, then relayouts because the title width moves the pill.
        /// </summary>
        void SetStatus(StatusKind kind, string title, string sub)
        {
            Post(() =>
            {
                _statusTitle.Text = title;
                _statusSub.Text = sub;
                _dock?.SetStatus(sub);
                _statusDot.Fill = UiTheme.ColorFor(kind);
                _statusDot.Invalidate();
                _sessionCard.Accent = kind == StatusKind.Idle ? Color.Empty : UiTheme.ColorFor(kind);
                _sessionCard.Invalidate();
                _liveNow = kind == StatusKind.Live;
                _livePill.Visible = _liveNow && !_compact;
                _hero.State = kind == StatusKind.Live ? "Online" : kind == StatusKind.Working ? "Đang kết nối" : "Sẵn sàng";
                _hero.Live = kind == StatusKind.Live;
                _hero.Invalidate();
                Relayout();
            });
        }

        /// <summary>
        /// Width of the time column, and of the tag column when a line has a tag.
        /// </summary>
        int TimeColumn => S(66);

        int TagColumn => S(92);

        /// <summary>
        /// Height is measured from the text wrapped to the width left after the time and tag
        /// columns, keeping at least 60 scaled pixels for text.
        /// </summary>
        void MeasureLogLine(object sender, MeasureItemEventArgs e)
        {
            var line = e.Index >= 0 ? _log.Items[e.Index] as LogLine : null;
            if (line == null) return;
            var textWidth = Math.Max(S(60), _log.ClientSize.Width - TimeColumn - (line.Tag.Length > 0 ? TagColumn : 0) - S(12));
            var textHeight = TextRenderer.MeasureText(e.Graphics, line.Text.Length == 0 ? " " : line.Text,
                UiScale.F(UiTheme.Mono), new Size(textWidth, 0), Wrap).Height;
            var tagHeight = line.Tag.Length == 0 ? 0 : TextRenderer.MeasureText(e.Graphics, line.Tag,
                UiScale.F(UiTheme.Mono), new Size(TagColumn - S(8), 0), Wrap).Height;
            // Capped at 255, the largest item height a variable owner-draw list box accepts. Three
            // 15-pixel lines give 45 + 8 = 53.
            e.ItemHeight = Math.Min(255, Math.Max(textHeight, tagHeight) + S(8));
        }

        /// <summary>Re-adds every line so the wrapped heights match the new width.</summary>
        void RemeasureLog()
        {
            if (_log.Items.Count == 0) return;
            var items = new object[_log.Items.Count];
            _log.Items.CopyTo(items, 0);
            _log.BeginUpdate();
            _log.Items.Clear();
            _log.Items.AddRange(items);
            _log.TopIndex = Math.Max(0, _log.Items.Count - 1);
            _log.EndUpdate();
        }

        /// <summary>
        /// Rows whose tag maps to the Ok colour get a soft fill and a bold tag; error-tagged rows
        /// draw their text in the error colour.
        /// </summary>
        void DrawLogLine(object sender, DrawItemEventArgs e)
        {
            var line = e.Index >= 0 ? _log.Items[e.Index] as LogLine : null;
            if (line == null) return;
            var graphics = e.Graphics;
            var tagColor = TagColor(line.Tag);
            var ok = tagColor == UiTheme.Ok;
            using (var fill = new SolidBrush(ok ? UiTheme.OkSoft : Color.White))
                graphics.FillRectangle(fill, e.Bounds);
            var top = e.Bounds.Y + S(4);
            var time = new Rectangle(e.Bounds.X + S(4), top, TimeColumn, e.Bounds.Height - S(4));
            TextRenderer.DrawText(graphics, line.Time, UiScale.F(UiTheme.Mono), time, UiTheme.Idle, Wrap);
            if (line.Tag.Length > 0)
            {
                var tag = new Rectangle(time.Right, top, TagColumn - S(8), e.Bounds.Height - S(4));
                TextRenderer.DrawText(graphics, line.Tag, ok ? UiScale.F(UiTheme.MonoStrong) : UiScale.F(UiTheme.Mono), tag, tagColor, Wrap);
            }
            // Untagged lines start their text straight after the time column.
            var left = time.Right + (line.Tag.Length > 0 ? TagColumn : 0);
            var text = new Rectangle(left, top, e.Bounds.Right - left - S(4), e.Bounds.Height - S(4));
            TextRenderer.DrawText(graphics, line.Text, UiScale.F(UiTheme.Mono), text,
                line.Tag == "[lỗi]" ? UiTheme.Error : UiTheme.Ink, Wrap);
        }

        /// <summary>
        /// Empty tags draw in Ink, unknown tags fall back to Brand, and the listed tags get their
        /// own colours.
        /// </summary>
        static Color TagColor(string tag)
        {
            switch (tag)
            {
                case "": return UiTheme.Ink;
                case "[lỗi]": return UiTheme.Error;
                case "[lệnh]": return UiTheme.Brand;
                case "[máy chủ]":
                case "[kết thúc]":
                case "[đã gửi kết quả]":
                    return UiTheme.Ok;
                case "[màn hình]":
                case "[hướng dẫn]":
                    return UiTheme.Violet;
                case "[điều khiển]": return UiTheme.Warn;
                default: return UiTheme.Brand;
            }
        }

        /// <summary>
        /// The privacy notice is a Notice shown through the same ask layer as every question.
        /// </summary>
        void ShowPrivacy()
        {
            AskAsync(AgentAsks.Privacy(), AskKind.Notice, null, CancellationToken.None);
        }

        /// <summary>
        /// Drops the action before the handle exists or after disposal. BeginInvoke can still throw
        /// if the handle goes away between the check and the call.
        /// </summary>
        void Post(Action action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (!InvokeRequired) { action(); return; }
            try { BeginInvoke(action); } catch (Exception) { }
        }

        /// <summary>
        /// Falls back to a fixed label if the machine name cannot be read.
        /// </summary>
        static string MachineName()
        {
            try { return Environment.MachineName; }
            catch (InvalidOperationException) { return "không xác định"; }
        }

        /// <summary>
        /// Windows 11 reports major version 10, so build 22000 and above is the split; build 22631
        /// on 64-bit gives "Win 11 x64".
        /// </summary>
        static string PlatformName()
        {
            try
            {
                var version = Environment.OSVersion.Version;
                var name = version.Major == 10 && version.Build >= 22000 ? "Win 11"
                    : version.Major == 10 ? "Win 10"
                    : "Windows " + version.Major + "." + version.Minor;
                return name + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
            }
            catch (Exception) { return "Windows"; }
        }

        /// <summary>
        /// Shows major.minor.build, such as "1.4.2", or "?" when the assembly has no version.
        /// </summary>
        static string Version()
        {
            var version = typeof(AgentForm).Assembly.GetName().Version;
            return version == null ? "?" : version.Major + "." + version.Minor + "." + version.Build;
        }

        /// <summary>
        /// The innermost exception's message is shown, with a fixed fallback when it is empty or
        /// missing.
        /// </summary>
        static string Message(AggregateException error)
        {
            var inner = error?.GetBaseException();
            return inner != null && !string.IsNullOrEmpty(inner.Message) ? inner.Message : "không rõ";
        }

        /// <summary>Runs its action on the first Dispose only.</summary>
        private sealed class Once : IDisposable
        {
            Action _action;

            public Once(Action action) { _action = action; }

            public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
        }

        /// <summary>One log line: time, an optional "[tag]" prefix, and the text.</summary>
        private sealed class LogLine
        {
            /// <summary>
            /// A line starting with '[' whose first ']' lies at index 1 to 24 is split into tag and
            /// text; "[máy chủ] Đã vào" gives that tag and the rest trimmed.
            /// </summary>
            public LogLine(string time, string line)
            {
                Time = time;
                var close = line.StartsWith("[", StringComparison.Ordinal) ? line.IndexOf(']') : -1;
                if (close > 0 && close <= 24)
                {
                    Tag = line.Substring(0, close + 1);
                    Text = line.Substring(close + 1).TrimStart();
                    return;
                }
                // Lines without a bracketed prefix, or with the ']' too far in, keep their whole
                // text and an empty tag.
                Tag = string.Empty;
                Text = line;
            }

            public string Time { get; }
            public string Tag { get; }
            public string Text { get; }

            /// <summary>
            /// Gives a plain-text form of the line: time, tag and text separated by spaces.
            /// </summary>
            public override string ToString() => Time + " " + Tag + " " + Text;
        }
    }
}
