/*
 * Shows the printer setup screen as a WinForms control that a setup flow drives through the host
 * interface, using Show, Activity, Log, AskAsync and PickFolderAsync, possibly from worker
 * threads. Each call is moved onto the UI thread by OnUi and PostUi; posts made before any
 * synchronization context or window handle exists wait in _early until OnHandleCreated runs them.
 * Draw switches between a hero face and a list of printer cards, then binds up to four bottom
 * buttons to the flow's async actions, which RunAction runs only while no question is open.
 * Questions become AskJob entries: one is shown in the ask panel over the current face, later ones
 * wait in a queue, and each job's Task is completed by a button, Escape or Enter, token
 * cancellation, or disposal. While a question is open, the buttons and cards are disabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;
using SupportAgent.Core.AgentPrinterSetup;

namespace SupportAgent.App.PrinterSetup
{
    /// <summary>
    /// The UI half of the setup host: state arrives through Show, and the user's choices go back
    /// through button actions and AskAsync results.
    /// </summary>
    internal sealed class PrinterSetupView : UserControl, IAgentSetupHost
    {
        /// <summary>
        /// Cap on the lines kept in memory; once the count passes it, Log drops the oldest lines
        /// from the front.
        /// </summary>
        private const int LogKeep = 500;
        /// <summary>
        /// Managed id of the thread that built the control; OnUi compares against it to decide
        /// between running inline and posting.
        /// </summary>
        private readonly int _uiThread;
        /// <summary>
        /// Context captured at construction; when it is non-null, PostUi posts through it rather
        /// than BeginInvoke, so posting works even before a handle exists.
        /// </summary>
        private readonly SynchronizationContext _sync;
        private readonly PrinterArt _art;
        private readonly DoneArt _doneArt;
        private readonly ActivityPanel _activity;
        /// <summary>
        /// The question now on screen; null means none, which is exactly what CanAct and
        /// QuestionOpen test.
        /// </summary>
        private AskJob _current;
        private AgentScreenState _state;
        /// <summary>
        /// Face chosen by the last Draw, either the hero or the cards panel; ApplyFaces shows it
        /// only while no question covers it.
        /// </summary>
        private Control _face;
        private int _running;
        /// <summary>
        /// Re-entrancy guard for PlaceAsk, whose bound changes can raise Layout on the ask panel
        /// and call PlaceAsk again.
        /// </summary>
        private bool _placing;
        /// <summary>
        /// Actions posted while there was neither a context nor a handle; locked on the list
        /// itself, and drained in order by OnHandleCreated.
        /// </summary>
        private readonly List<Action> _early = new List<Action>();
        private readonly Animator _animator = new Animator();
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400 };
        private readonly Panel _body = new Panel();
        private readonly FlowLayoutPanel _buttonBar = new FlowLayoutPanel();
        /// <summary>
        /// Bottom button slots; slot 0 gets the primary style and the flow's first button. The bar
        /// flows right to left, so slot 0 sits rightmost.
        /// </summary>
        private readonly RoundButton[] _buttons = new RoundButton[4];
        /// <summary>
        /// Parallel to _buttons: SetButtons stores each model's action here, and the click handler
        /// reads its slot at click time, so rebinding needs no new handlers.
        /// </summary>
        private readonly Func<Task>[] _buttonActions = new Func<Task>[4];
        private readonly Panel _cardsPanel = new Panel();
        private readonly Label _cardsTitle = new Label();
        private readonly Label _cardsText = new Label();
        private readonly Panel _cardsHost = new Panel();
        private readonly Panel _hero = new Panel();
        private readonly Panel _heroWords = new Panel();
        private readonly Label _heroTitle = new Label();
        private readonly Label _heroText = new Label();
        private readonly Panel _activityHost = new Panel();
        private readonly Panel _askPanel = new Panel();
        /// <summary>
        /// Questions that arrived while another was open; Finish opens them one by one in arrival
        /// order.
        /// </summary>
        private readonly Queue<AskJob> _waiting = new Queue<AskJob>();
        /// <summary>
        /// Log can be called from any thread, so _log is touched only under this lock.
        /// </summary>
        private readonly object _logLock = new object();
        private readonly List<string> _log = new List<string>();

        public PrinterSetupView()
        {
            // Must run on the UI thread: the id and context captured here decide how every later
            // call is marshalled.
            _uiThread = Thread.CurrentThread.ManagedThreadId;
            _sync = SynchronizationContext.Current;
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            BackColor = UiTheme.Canvas;
            Font = PrinterUi.Body;
            DoubleBuffered = true;
            _buttonBar.Dock = DockStyle.Bottom;
            // S scales design pixels through PrinterUi; AutoScaleMode is None, so this is the only
            // scaling applied.
            _buttonBar.Height = S(68);
            _buttonBar.FlowDirection = FlowDirection.RightToLeft;
            _buttonBar.WrapContents = false;
            _buttonBar.Padding = new Padding(S(24), S(12), S(24), S(10));
            _buttonBar.BackColor = UiTheme.Canvas;
            _buttonBar.Resize += (_, __) => FitButtons();
            for (var b = 0; b < _buttons.Length; b++)
            {
                // Copy the loop variable so each click handler keeps its own slot index.
                var index = b;
                var button = b == 0 ? UiTheme.NewPrimary(string.Empty) : UiTheme.NewGhost(string.Empty);
                button.Font = PrinterUi.Button;
                button.Surface = UiTheme.Canvas;
                button.Ellipsis = true;
                button.Visible = false;
                button.Margin = new Padding(S(10), 0, 0, 0);
                // Routes through RunAction, so a click does nothing while the slot is empty or a
                // question is open.
                button.Click += (_, __) => RunAction(_buttonActions[index]);
                _buttons[b] = button;
                _buttonBar.Controls.Add(button);
            }
            _body.Dock = DockStyle.Fill;
            _body.Padding = new Padding(S(28), S(14), S(28), S(4));
            _cardsPanel.Dock = DockStyle.Fill;
            _cardsPanel.Visible = false;
            _cardsTitle.Dock = DockStyle.Top;
            _cardsTitle.Height = S(40);
            _cardsTitle.Font = PrinterUi.Title;
            _cardsTitle.ForeColor = UiTheme.Ink;
            _cardsTitle.AutoEllipsis = true;
            _cardsText.Dock = DockStyle.Top;
            _cardsText.Height = S(30);
            _cardsText.Font = PrinterUi.Line;
            _cardsText.ForeColor = UiTheme.Muted;
            _cardsText.AutoEllipsis = true;
            _cardsHost.Dock = DockStyle.Fill;
            _cardsHost.AutoScroll = true;
            _cardsHost.Padding = new Padding(0, S(4), S(4), 0);
            // Docking works from the last added control, so the title docks topmost, the text
            // below it, and the host fills the rest.
            _cardsPanel.Controls.Add(_cardsHost);
            _cardsPanel.Controls.Add(_cardsText);
            _cardsPanel.Controls.Add(_cardsTitle);
            _hero.Dock = DockStyle.Fill;
            // Registered with _animator, which is disposed together with this view.
            _art = _animator.Add(new PrinterArt { Dock = DockStyle.Fill });
            _doneArt = _animator.Add(new DoneArt { Dock = DockStyle.Fill, Visible = false });
            _heroWords.Dock = DockStyle.Right;
            _heroTitle.Font = PrinterUi.HeroTitle;
            _heroTitle.ForeColor = UiTheme.Ink;
            _heroTitle.AutoSize = false;
            _heroText.Font = PrinterUi.HeroText;
            _heroText.ForeColor = UiTheme.Muted;
            _heroText.AutoSize = false;
            _heroWords.Controls.Add(_heroTitle);
            _heroWords.Controls.Add(_heroText);
            _heroWords.Layout += (_, __) => PlaceHeroWords();
            _hero.Controls.Add(_art);
            _hero.Controls.Add(_doneArt);
            _hero.Controls.Add(_heroWords);
            // Chữ bên phải; tranh giữ một nửa nhưng không trùng chữ, cũng không lố khi cửa sổ nhỏ.
            _hero.Resize += (_, __) =>
            {
                // Worked at 100% scale: a 1000px hero gives 460, capped to 380; a 400px hero gives
                // 184, raised to 220.
                var width = Math.Max(S(220), Math.Min(S(380), (int)(_hero.ClientSize.Width * 0.46)));
                // Assigning only on change avoids raising Layout, and so PlaceHeroWords, on every
                // resize.
                if (_heroWords.Width != width) _heroWords.Width = width;
            };
            _activityHost.Dock = DockStyle.Bottom;
            _activityHost.Height = S(122);
            _activityHost.Padding = new Padding(0, S(12), 0, 0);
            _activityHost.Visible = false;
            _activity = _animator.Add(new ActivityPanel { Dock = DockStyle.Fill });
            _activityHost.Controls.Add(_activity);
            _askPanel.Dock = DockStyle.Fill;
            _askPanel.Visible = false;
            _askPanel.BackColor = UiTheme.Canvas;
            _askPanel.AutoScroll = true;
            _askPanel.Layout += (_, __) => PlaceAsk();
            _body.Controls.Add(_askPanel);
            _body.Controls.Add(_cardsPanel);
            _body.Controls.Add(_hero);
            // Added last among the body's children, so it docks first at the bottom and the fill
            // faces take the space above it.
            _body.Controls.Add(_activityHost);
            Controls.Add(_body);
            Controls.Add(_buttonBar);
            ResumeLayout(false);
        }

        public event Action QuestionOpened;
        public event Action QuestionClosed;
        public event Action<string> LogLine;

        public IReadOnlyList<string> LogLines
        {
            // Returns a copy made under the lock, so callers can enumerate it while other threads
            // keep logging.
            get { lock (_logLock) return _log.ToArray(); }
        }

        public AgentScreenState State => _state;
        public bool QuestionOpen => _current != null;

        private int S(int pixels) => PrinterUi.S(this, pixels);

        private void OnUi(Action action)
        {
            // After disposal, updates are dropped silently.
            if (IsDisposed) return;
            // On the UI thread the action runs synchronously, so a call from a button handler has
            // taken effect when it returns.
            if (Thread.CurrentThread.ManagedThreadId == _uiThread) action();
            else PostUi(action);
        }

        private void PostUi(Action action)
        {
            if (IsDisposed) return;
            // Disposal is checked again when the post actually runs, since the view may be
            // disposed between posting and running.
            Action guarded = () => { if (!IsDisposed) action(); };
            if (_sync != null) _sync.Post(_ => guarded(), null);
            else if (IsHandleCreated)
            {
                // Control.BeginInvoke đổi mọi ngoại lệ về nói dối InvalidOperationException.
                // Khi ấy ai gọi nó bằng Task.Run cũng chết đúng lỗi “Invoke or BeginInvoke
                // cannot be called on a control until the window handle has been created”.
                try { BeginInvoke(guarded); } catch (InvalidOperationException) { }
            }
            else lock (_early) _early.Add(guarded);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Action[] waiting;
            lock (_early)
            {
                // Snapshot and clear under the lock, then run the actions outside it so none of
                // them runs while the lock is held.
                waiting = _early.ToArray();
                _early.Clear();
            }
            foreach (var action in waiting) action();
        }

        public void Show(AgentScreenState state)
        {
            // Checked on the calling thread, so a null state fails at the caller and not later
            // inside a posted action.
            if (state == null) throw new ArgumentNullException("state");
            OnUi(() => Draw(state));
        }

        public void Activity(bool busy, string title, string detail, double? progress) =>
            OnUi(() =>
            {
                // A null title or detail keeps the previous text, so a caller can update only the
                // progress.
                if (title != null) _activity.Title = title;
                if (detail != null) _activity.Detail = detail;
                if (busy)
                {
                    // Bắt đầu một bước mới mà vẫn còn cây mực/thanh đạn của bước cũ
                    // nghĩa là hai thao tác test khác nhau trong cùng một giây (hủy
                    // máy giả rồi test bản Canon). Reset mới chữ, chấm và thanh đạn:
                    // người dùng không thấy ba cây mực của hai thao tác.
                    if (!_activityHost.Visible) _activity.ResetProgress();
                    _activity.Progress = progress;
                }
                else _activity.ResetProgress();
                // The art keeps working while the screen is Scanning, even after the activity
                // panel goes idle.
                _art.Working = busy || _state?.Screen == AgentScreen.Scanning;
                if (_activityHost.Visible != busy)
                {
                    _activityHost.Visible = busy;
                    // Kept at the back of the z-order so it docks before the fill faces and sits
                    // directly above the button bar.
                    _activityHost.SendToBack();
                    _body.PerformLayout();
                }
                _activity.Invalidate();
            });

        public void Log(string line)
        {
            var text = line ?? string.Empty;
            lock (_logLock)
            {
                _log.Add(text);
                // Example: at 501 lines, RemoveRange(0, 1) drops the oldest and leaves 500.
                if (_log.Count > LogKeep) _log.RemoveRange(0, _log.Count - LogKeep);
            }
            // Fired on the UI thread after the line is stored, so a handler reading LogLines
            // already sees it.
            OnUi(() => LogLine?.Invoke(text));
        }

        /// <summary>Câu hỏi của bước online. Ask bên trên thắng; bị hủy thì thành ra Skipped.</summary>
        public Func<AgentAsk, CancellationToken, Task<AgentAnswer>> Asker { get; set; }

        private async Task<AgentAnswer> ForwardAsync(Func<AgentAsk, CancellationToken, Task<AgentAnswer>> asker, AgentAsk ask, CancellationToken cancellationToken)
        {
            // Cancellation inside the external asker becomes Skipped; any other exception reaches
            // the caller. ConfigureAwait(false) keeps the continuation off the UI thread.
            try { return await asker(ask, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return AgentAnswer.Skipped; }
        }

        public Task<AgentAnswer> AskAsync(AgentAsk ask, CancellationToken cancellationToken)
        {
            if (ask == null) throw new ArgumentNullException("ask");
            var asker = Asker;
            // Forwarding needs at least one option and an uncancelled token; otherwise the checks
            // below decide.
            if (asker != null && !IsDisposed && ask.Options.Count > 0 && !cancellationToken.IsCancellationRequested)
                return ForwardAsync(asker, ask, cancellationToken);
            // An ask with no options has no button to answer it, so it resolves to Skipped at
            // once, as do a cancelled token and a disposed view.
            if (cancellationToken.IsCancellationRequested || IsDisposed || ask.Options.Count == 0)
                return Task.FromResult(AgentAnswer.Skipped);
            // The job is built here but queued on the UI thread; its Task completes only through
            // Finish or Dispose.
            var job = new AskJob(ask, cancellationToken);
            OnUi(() => Enqueue(job));
            return job.Answer.Task;
        }

        public Task<string> PickFolderAsync(string description)
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside the UI
            // callback when TrySetResult is called.
            var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (IsDisposed) { done.TrySetResult(null); return done.Task; }
            PostUi(() =>
            {
                try
                {
                    using (var dialog = new FolderBrowserDialog { Description = description ?? string.Empty, ShowNewFolderButton = false })
                    {
                        var owner = FindForm();
                        DialogResult result;
                        // The scope from PauseQuestions spans only the modal dialog and ends when
                        // ShowDialog returns or throws.
                        using (AgentForm.PauseQuestions())
                            result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
                        // Cancelling the dialog and an empty selection both give null.
                        done.TrySetResult(result == DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath) ? dialog.SelectedPath : null);
                    }
                }
                catch (Exception error)
                {
                    // A failure is logged and reported as null, so the awaiting caller still
                    // continues.
                    Log("Không mở được hộp chọn thư mục: " + error.Message);
                    done.TrySetResult(null);
                }
            });
            // Host đóng giữa lúc mở hộp thoại thì view cũng bị giải phóng nốt queue này,
            // nhưng cả hai có thể chạy trên hai luồng: đừng để Task chờ một việc đã chết.
            if (IsDisposed) done.TrySetResult(null);
            return done.Task;
        }

        public void OpenUrl(string url)
        {
            // UseShellExecute hands the url to the shell's default handler; a failure is logged,
            // not thrown.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception error) { Log("Không mở được trang " + url + ": " + error.Message); }
        }

        private void Draw(AgentScreenState state)
        {
            // Stored before laying out, so Activity can read the current screen.
            _state = state;
            SuspendLayout();
            switch (state.Screen)
            {
                case AgentScreen.Cards:
                    _cardsTitle.Text = state.Title ?? string.Empty;
                    _cardsText.Text = state.Text ?? string.Empty;
                    _cardsText.ForeColor = state.TextIsWarning ? UiTheme.Warn : UiTheme.Muted;
                    // A warning gets a taller line and a tooltip with the full text, because
                    // AutoEllipsis may cut it.
                    _cardsText.Height = S(state.TextIsWarning ? 50 : 30);
                    _tips.SetToolTip(_cardsText, state.TextIsWarning ? state.Text ?? string.Empty : string.Empty);
                    RebuildCards(state.Cards);
                    ShowOnly(_cardsPanel);
                    break;
                case AgentScreen.Done:
                    // A Done screen with a blank title uses a fixed default title and shows the
                    // done art instead of the printer art.
                    ShowHero(string.IsNullOrWhiteSpace(state.Title) ? "Xong" : state.Title, state.Text, state.TextIsWarning, true);
                    break;
                default:
                    ShowHero(state.Title, state.Text, state.TextIsWarning, false);
                    break;
            }
            // Same rule as in Activity, recomputed because the screen may have changed.
            _art.Working = state.Screen == AgentScreen.Scanning || _activityHost.Visible;
            SetButtons(state.Buttons);
            ResumeLayout(true);
        }

        private void ShowHero(string title, string text, bool warning, bool done)
        {
            _heroTitle.Text = title ?? string.Empty;
            _heroText.Text = text ?? string.Empty;
            _heroText.ForeColor = warning ? UiTheme.Warn : UiTheme.Muted;
            _art.Visible = !done;
            _doneArt.Visible = done;
            // Leaving the list disposes the old card views, but only if any exist.
            if (_cardsHost.Controls.Count > 0) RebuildCards(new AgentCard[0]);
            ShowOnly(_hero);
            // Called directly because changing the text alone may not raise Layout on _heroWords.
            PlaceHeroWords();
        }

        /// <summary>Chữ đặt căn giữa theo chiều dọc của <b>vùng thân</b>, không theo chiều cao
        /// nội dung. Nội dung của setup hầu như ngắn hơn cửa sổ, nên căn “giữa nội dung”
        /// (bắt đầu cách đỉnh ~30px) làm phần chữ lệch hẳn lên phía tiêu đề — trông như
        /// còn trống nửa cửa sổ bên dưới. Dù ngắn hay dài, chữ luôn giữa thân, đúng như
        /// cửa sổ chọn thiết bị và màn quét. Khi không đủ chỗ thì tụt xuống chữ bên cạnh
        /// thay vì tràn lên tiêu đề.</summary>
        private void PlaceHeroWords()
        {
            // Worked at 100% scale: a 500px tall area gives top 250 - 110 = 140, while a 200px
            // area gives -10, raised to 16.
            var width = Math.Max(S(80), _heroWords.ClientSize.Width - S(8));
            var top = Math.Max(S(16), _heroWords.ClientSize.Height / 2 - S(110));
            var titleHeight = TextRenderer.MeasureText(_heroTitle.Text, _heroTitle.Font, new Size(width, 0), TextFormatFlags.WordBreak).Height + S(6);
            _heroTitle.Bounds = new Rectangle(S(8), top, width, titleHeight);
            // The text starts S(8) below the title and fills the rest of the height, at least
            // S(24).
            top = _heroTitle.Bottom + S(8);
            _heroText.Bounds = new Rectangle(S(8), top, width, Math.Max(S(24), _heroWords.ClientSize.Height - top - S(8)));
        }

        private void ShowOnly(Control show)
        {
            _face = show;
            ApplyFaces();
        }

        /// <summary>Đúng một khuôn hiện; câu hỏi lấn lên trên nhưng không xoá khuôn phía sau
        /// — vẫn còn cả cây máy/danh sách máy in để dựa vào lúc trả lời.</summary>
        private void ApplyFaces()
        {
            // While a question is open, the ask panel replaces both faces, but _face is kept so it
            // returns once _current goes back to null.
            var asking = _current != null;
            foreach (var face in new Control[] { _hero, _cardsPanel })
                face.Visible = !asking && ReferenceEquals(face, _face);
            _askPanel.Visible = asking;
            var front = asking ? _askPanel : _face;
            // Before the first Draw, with no question, _face is null and there is nothing to bring
            // forward.
            if (front == null) return;
            front.BringToFront();
            _activityHost.SendToBack();   // thanh mực/thanh đạn ngay trên nút, không bao giờ đè chữ
            _body.PerformLayout();
            front.PerformLayout();
            front.Invalidate(true);
        }

        /// <summary>Danh sách máy in giữ sợi dây vào máy đang hỏi (driver cài online:
        /// “Tải và cài sẵn”). Driver cài xong, máy đó biến khỏi danh sách — ai gọi phải
        /// nhắm máy bằng sợi dây từ lúc liệt kê, không phải bằng vị trí trong danh sách
        /// đã sống lại, không thì mở hỏi đúng máy cần nhưng bấm lại rơi trúng máy khác.</summary>
        private void RebuildCards(IReadOnlyList<AgentCard> cards)
        {
            // AutoScrollPosition reports a negative Y when scrolled, so it is negated here and
            // restored after the rebuild.
            var scroll = -_cardsHost.AutoScrollPosition.Y;
            _cardsHost.SuspendLayout();
            var old = _cardsHost.Controls.Cast<Control>().ToArray();
            _cardsHost.Controls.Clear();
            // Old views are removed first and then disposed.
            foreach (var control in old) control.Dispose();
            var fresh = new List<PrinterCardView>();
            foreach (var card in cards) if (card != null)
            {
                // Card actions go through RunAction, so they follow the same guard as the bottom
                // buttons; a null action stays null.
                var view = new PrinterCardView(card,
                    card.Action == null ? (Action)null : () => RunAction(card.Action),
                    card.Open == null ? (Action)null : () => RunAction(card.Open));
                // Cards built while a question is open start non-interactive.
                view.Interactive = CanAct;
                _tips.SetToolTip(view, card.Title + "\n" + card.Subtitle);
                _animator.Add(view);
                if (view.Guide != null) _animator.Add(view.Guide);
                fresh.Add(view);
            }
            // Added in reverse because the last added control docks first, which puts fresh[0] at
            // the top and keeps list order.
            for (var i = fresh.Count - 1; i >= 0; i--)
            {
                fresh[i].Dock = DockStyle.Top;
                fresh[i].Height = fresh[i].PreferredHeight;
                _cardsHost.Controls.Add(fresh[i]);
            }
            _cardsHost.ResumeLayout(true);
            // Scroll is restored only when it was scrolled; otherwise the rebuilt list stays at
            // the top.
            if (scroll > 0) _cardsHost.AutoScrollPosition = new Point(0, scroll);
            _cardsHost.Invalidate(true);
        }

        private void SetButtons(IReadOnlyList<AgentButton> buttons)
        {
            var shown = buttons ?? new AgentButton[0];
            for (var b = 0; b < _buttons.Length; b++)
            {
                var button = _buttons[b];
                // Slots past the model count are hidden and their action cleared, so a hidden slot
                // holds no old action.
                var model = b < shown.Count ? shown[b] : null;
                _buttonActions[b] = model == null ? null : model.Action;
                button.Visible = model != null;
                if (model != null)
                {
                    button.Text = model.Text ?? string.Empty;
                    var width = TextRenderer.MeasureText(button.Text, button.Font).Width + S(40);
                    // Worked at 100% scale: text 100px wide gives 140, raised to 150 for a ghost
                    // button or 180 for slot 0; 300px gives 340, capped to 260.
                    button.Size = new Size(Math.Max(S(b == 0 ? 180 : 150), Math.Min(S(260), width)), S(44));
                }
            }
            // Models past the fourth are not shown; only a log line records that.
            if (shown.Count > _buttons.Length) Log("Màn hình chỉ hiện " + _buttons.Length + " nút đầu, flow gửi " + shown.Count + ".");
            FitButtons();
            UpdateEnabled();
        }

        /// <summary>Dải nút có giới hạn; nếu nội dung tiếng Việt cần rộng hơn, thu tỷ lệ thay vì đẩy nút qua trái.</summary>
        private void FitButtons()
        {
            var shown = _buttons.Where(b => b.Visible).ToList();
            if (shown.Count == 0) return;
            // Space left after the bar's padding and each button's S(10) left margin.
            var available = _buttonBar.ClientSize.Width - _buttonBar.Padding.Horizontal - shown.Count * S(10);
            var desired = shown.Sum(b => Math.Max(S(IsMain(b) ? 180 : 150), Math.Min(S(260), TextRenderer.MeasureText(b.Text, b.Font).Width + S(40))));
            // Worked: desired 700 and available 560 give scale 0.8, so a 180px button becomes 144;
            // no button goes below S(96).
            var scale = desired > available && available > 0 ? (double)available / desired : 1.0;
            foreach (var button in shown)
            {
                var width = Math.Max(S(IsMain(button) ? 180 : 150), Math.Min(S(260), TextRenderer.MeasureText(button.Text, button.Font).Width + S(40)));
                button.Width = Math.Max(S(96), (int)Math.Floor(width * scale));
                // The tooltip carries the full label only when buttons were shrunk and the text
                // may be cut.
                _tips.SetToolTip(button, scale < 1 ? button.Text : string.Empty);
            }
        }

        private bool IsMain(RoundButton button) => ReferenceEquals(button, _buttons[0]);
        private bool CanAct => _current == null;

        private void UpdateEnabled()
        {
            var can = CanAct;
            foreach (var button in _buttons) button.Enabled = can;
            foreach (var card in _cardsHost.Controls.OfType<PrinterCardView>()) card.Interactive = can;
            UseWaitCursor = false;
        }

        private async void RunAction(Func<Task> action)
        {
            // Clicks while a question is open, or after disposal, are ignored.
            if (action == null || !CanAct || IsDisposed) return;
            _running++;
            try { await action(); }
            catch (OperationCanceledException) { Log("Đã dừng việc đang làm."); }
            catch (Exception error)
            {
                Log("Lỗi: " + error.Message);
                // Goes through AskAsync, so when Asker is set it shows this notice instead of the
                // ask panel.
                if (!IsDisposed) await AskAsync(new AgentAsk("Thông báo", "Có lỗi xảy ra: " + error.Message, new[] { "Đã hiểu" }), CancellationToken.None);
            }
            finally { _running--; }
        }

        private void Enqueue(AskJob job)
        {
            if (IsDisposed)
            {
                job.Answer.TrySetResult(AgentAnswer.Skipped);
                return;
            }
            // The first job opens at once, and later ones wait behind it.
            if (_current == null) Open(job);
            else _waiting.Enqueue(job);
            // Cancellation from another thread posts Finish with -1, which resolves the job as
            // Skipped whether it is showing or waiting.
            job.Registration = job.Cancellation.Register(() => OnUi(() => Finish(job, -1)));
        }

        private void Open(AskJob job)
        {
            var ask = job.Ask;
            // Set first, so UpdateEnabled and ApplyFaces treat the question as open.
            _current = job;
            _askPanel.SuspendLayout();
            ClearAskPanel();
            var card = new RoundedPanel
            {
                Fill = Color.White,
                BorderColor = UiTheme.Line,
                BackColor = UiTheme.Canvas,
                CornerRadius = S(14)
            };
            job.Card = card;
            job.TitleLabel = new Label { Text = ask.Title ?? string.Empty, Font = PrinterUi.AskTitle, ForeColor = UiTheme.Ink, BackColor = Color.White, AutoSize = false };
            job.MessageLabel = new Label { Text = ask.Message ?? string.Empty, Font = PrinterUi.AskText, ForeColor = UiTheme.Ink, BackColor = Color.White, AutoSize = false };
            card.Controls.Add(job.TitleLabel);
            card.Controls.Add(job.MessageLabel);
            if (!string.IsNullOrWhiteSpace(ask.Why))
            {
                job.WhyLabel = new Label { Text = ask.Why, Font = PrinterUi.AskWhy, ForeColor = UiTheme.Muted, BackColor = Color.White, AutoSize = false };
                card.Controls.Add(job.WhyLabel);
            }
            job.Input = NewInput(ask);
            if (job.Input != null) card.Controls.Add(job.Input);
            for (var i = 0; i < ask.Options.Count; i++)
            {
                var index = i;
                var button = i == 0 ? UiTheme.NewPrimary(ask.Options[i] ?? string.Empty) : UiTheme.NewGhost(ask.Options[i] ?? string.Empty);
                button.Font = PrinterUi.Button;
                button.Surface = Color.White;
                button.Ellipsis = true;
                button.Click += (_, __) => Finish(job, index);
                job.Buttons.Add(button);
                card.Controls.Add(button);
            }
            FocusRing.Track(card, job.Buttons);
            _askPanel.Controls.Add(card);
            _askPanel.ResumeLayout(false);
            UpdateEnabled();
            // Disables the whole cards panel on top of the per-card Interactive flags.
            _cardsPanel.Enabled = false;
            // Reset so the new card is placed from an unscrolled origin.
            _askPanel.AutoScrollPosition = Point.Empty;
            ApplyFaces();
            PlaceAsk();
            _askPanel.Invalidate(true);
            if (job.Input is TextBox || job.Input is ComboBox) job.Input.Focus();
            else job.Buttons[Math.Max(0, Math.Min(job.Buttons.Count - 1, job.Ask.Safe))].Focus();
            // Raised after the card is laid out and focused.
            QuestionOpened?.Invoke();
        }

        private Control NewInput(AgentAsk ask)
        {
            switch (ask.Input)
            {
                case AgentAskInput.Text:
                    return new TextBox { Font = PrinterUi.AskText, BorderStyle = BorderStyle.FixedSingle };
                case AgentAskInput.Choice:
                    var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = PrinterUi.AskText, IntegralHeight = false, MaxDropDownItems = 12 };
                    foreach (var choice in ask.Choices) combo.Items.Add(choice ?? string.Empty);
                    // An out-of-range Selected leaves no selection, so Finish reports -1 unless
                    // the user picks.
                    if (ask.Selected >= 0 && ask.Selected < combo.Items.Count) combo.SelectedIndex = ask.Selected;
                    return combo;
                case AgentAskInput.Orientation:
                    // For this input, Finish reports job.Ask.Selected rather than reading the
                    // picker.
                    return new OrientationPicker(ask.Choices, ask.Selected, S(96)) { Font = PrinterUi.Body };
                default:
                    return null;
            }
        }

        private void PlaceAsk()
        {
            var job = _current;
            if (job?.Card == null || _placing) return;
            _placing = true;
            try
            {
                var size = _askPanel.ClientSize;
                // Card width stays between S(300) and S(620); inner removes S(28) of padding on
                // each side.
                var width = Math.Min(S(620), Math.Max(S(300), size.Width - S(40)));
                var inner = width - S(28) * 2;
                var top = S(24);
                var title = job.TitleLabel;
                title.Bounds = new Rectangle(S(28), top, inner, Measure(title.Text, title.Font, inner) + S(4));
                top = title.Bottom + S(8);
                var message = job.MessageLabel;
                message.Bounds = new Rectangle(S(28), top, inner, Measure(message.Text, message.Font, inner) + S(6));
                top = message.Bottom + S(10);
                if (job.WhyLabel != null)
                {
                    job.WhyLabel.Bounds = new Rectangle(S(28), top, inner, Measure(job.WhyLabel.Text, job.WhyLabel.Font, inner) + S(4));
                    top = job.WhyLabel.Bottom + S(12);
                }
                if (job.Input != null)
                {
                    var inputHeight = job.Input is OrientationPicker ? S(96) : Math.Max(job.Input.PreferredSize.Height, S(32));
                    job.Input.Bounds = new Rectangle(S(28), top, inner, inputHeight);
                    top = job.Input.Bottom + S(14);
                }
                var buttons = job.Buttons;
                // Height left for buttons under the stacked labels and input, keeping S(26) at the
                // bottom.
                var available = size.Height - top - S(26);
                // Hơn ba nút mà không đủ chỗ thì xếp thành hai cột: vẫn thấy hết mọi lựa chọn
                // (kiểu dialog lỗi) thay vì bắt phải cuộn giữa một nhịp bài.
                var height = Math.Max(S(42), Math.Min(S(52), available / Math.Max(1, buttons.Count)));
                // Worked at 100% scale: 5 buttons with 180 available give height 42, and 42 × 5 =
                // 210 > 180, so 2 columns, 3 rows and height min(52, 60) = 52.
                var columns = height * buttons.Count > available && buttons.Count > 3 ? 2 : 1;
                var rows = (buttons.Count + columns - 1) / columns;
                if (columns == 2) height = Math.Max(S(42), Math.Min(S(52), available / Math.Max(1, rows)));
                var cellWidth = columns == 1 ? inner : (inner - S(10)) / 2;
                for (var i = 0; i < buttons.Count; i++)
                {
                    var row = columns == 1 ? i : i / 2;
                    var column = columns == 1 ? 0 : i % 2;
                    // Each button is S(8) shorter than its row, leaving the gap between rows.
                    buttons[i].Bounds = new Rectangle(S(28) + column * (cellWidth + S(10)), top + row * height, cellWidth, height - S(8));
                }
                top += rows * height;
                var cardHeight = top + S(14);
                var scroll = _askPanel.AutoScrollPosition;
                // Bounds are in scrolled coordinates, so the scroll offset is added; the card is
                // centred, with its top at least S(6).
                job.Card.Bounds = new Rectangle(Math.Max(0, (size.Width - width) / 2) + scroll.X, Math.Max(S(6), (size.Height - cardHeight) / 2) + scroll.Y, width, cardHeight);
            }
            finally { _placing = false; }
        }

        private static int Measure(string text, Font font, int width) =>
            TextRenderer.MeasureText(text ?? string.Empty, font, new Size(width, 0), TextFormatFlags.WordBreak).Height;

        private void Finish(AskJob job, int index)
        {
            // A button, a key, cancellation or Dispose can all reach a job; the flag lets only the
            // first one decide the answer.
            if (job.Finished) return;
            job.Finished = true;
            job.Registration.Dispose();
            AgentAnswer answer;
            if (index < 0) answer = AgentAnswer.Skipped;
            else
            {
                string text = null;
                var selected = -1;
                // Text is trimmed; selected stays -1 when there is no selection.
                if (job.Input is TextBox textBox) text = textBox.Text.Trim();
                else if (job.Input is ComboBox combo) selected = combo.SelectedIndex;
                else if (job.Input is OrientationPicker) selected = job.Ask.Selected;
                answer = new AgentAnswer(index, text, selected);
            }
            if (ReferenceEquals(_current, job))
            {
                _current = null;
                if (!IsDisposed)
                {
                    ClearAskPanel();
                    _cardsPanel.Enabled = true;
                    // The next waiting question opens in place; QuestionClosed fires only when the
                    // queue is empty.
                    if (_waiting.Count > 0) Open(_waiting.Dequeue());
                    else { ApplyFaces(); UpdateEnabled(); QuestionClosed?.Invoke(); }
                }
            }
            else if (_waiting.Contains(job))
            {
                // Queue has no remove, so it is rebuilt without this job, keeping order.
                var keep = new Queue<AskJob>(_waiting.Where(j => !ReferenceEquals(j, job)));
                _waiting.Clear();
                foreach (var item in keep) _waiting.Enqueue(item);
            }
            // The result is set last, after the UI is updated, and continuations run
            // asynchronously, not inside this method.
            job.Answer.TrySetResult(answer);
        }

        private void ClearAskPanel()
        {
            var old = _askPanel.Controls.Cast<Control>().ToArray();
            _askPanel.Controls.Clear();
            foreach (var control in old) control.Dispose();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var job = _current;
            if (job != null && !job.Finished)
            {
                // Escape skips the question, unless an open drop-down would take it to close
                // itself.
                if (keyData == Keys.Escape && !(job.Input is ComboBox combo && combo.DroppedDown))
                {
                    Finish(job, -1);
                    return true;
                }
                // Enter in a focused text box chooses the first option.
                if (keyData == Keys.Enter && job.Input is TextBox text && text.Focused)
                {
                    Finish(job, 0);
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // All jobs are collected and the queue cleared first, then each awaiting caller
                // gets Skipped and its cancellation callback is detached.
                var pending = new List<AskJob>();
                if (_current != null) pending.Add(_current);
                pending.AddRange(_waiting);
                _current = null;
                _waiting.Clear();
                foreach (var job in pending)
                {
                    job.Finished = true;
                    job.Registration.Dispose();
                    job.Answer.TrySetResult(AgentAnswer.Skipped);
                }
                _animator.Dispose();
                _tips.Dispose();
            }
            // Runs after the jobs are resolved, so no awaiter waits on a view that is being torn
            // down.
            base.Dispose(disposing);
        }
        private sealed class AskJob
        {
            public AskJob(AgentAsk ask, CancellationToken cancellation)
            {
                Ask = ask;
                Cancellation = cancellation;
            }

            public AgentAsk Ask { get; }
            public CancellationToken Cancellation { get; }
            /// <summary>
            /// Continuations run asynchronously, so setting the result never runs caller code
            /// inline.
            /// </summary>
            public TaskCompletionSource<AgentAnswer> Answer { get; } = new TaskCompletionSource<AgentAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
            public List<RoundButton> Buttons { get; } = new List<RoundButton>();
            /// <summary>
            /// Default until Enqueue registers; disposing a default registration does nothing.
            /// </summary>
            public CancellationTokenRegistration Registration { get; set; }
            /// <summary>
            /// Set by Finish or Dispose, and checked by Finish and ProcessCmdKey.
            /// </summary>
            public bool Finished { get; set; }
            public RoundedPanel Card { get; set; }
            public Label TitleLabel { get; set; }
            public Label MessageLabel { get; set; }
            public Label WhyLabel { get; set; }
            public Control Input { get; set; }
        }
    }
}
