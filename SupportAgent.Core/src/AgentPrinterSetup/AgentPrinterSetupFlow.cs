using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core.AgentPrinterSetup
{
    /// <summary>
    /// Máy in trên máy tính cần hỗ trợ — khách chuyển cửa hàng, máy hỏng, đổi máy mới, cài lại
    /// Windows, hay mua thêm. Khách không cần biết, app tự tìm máy in (USB, cổng COM, mạng LAN),
    /// cài driver tìm được, thêm vào Windows rồi in tờ mẫu.
    /// </summary>
    public sealed class AgentPrinterSetupFlow
    {
        /// <summary>
        /// Added to an outcome's detail when a driver install reports `rebootRequired`. `DoAsync`
        /// also treats a non-empty note as the signal to skip paper setup and the sample print for
        /// that printer.
        /// </summary>
        internal const string RestartNote = " Windows yêu cầu khởi động lại máy.";

        /// <summary>What a dual pair's card adds to its name.</summary>
        private const string PairNote = "  (In tem + In hóa đơn)";

        /// <summary>
        /// Added to every label-sample question, so the customer sees the gap-calibration tip each
        /// time a label sample is printed.
        /// </summary>
        private const string FeedHint = "Khi đổi cuộn giấy, giữ nút FEED trên máy in 2–3 giây để máy tự căn khoảng cách giữa các tem.";

        /// <summary>
        /// Shown by both `EnterIpAsync` and `FindFactoryPrinterAsync` when `ReadWiredAdapterAsync`
        /// returns null, because a temporary address can only be added to a wired or Wi-Fi adapter.
        /// </summary>
        private const string NotWiredText = "Máy tính chưa nối mạng (dây mạng hoặc Wi-Fi) cùng modem với máy in.\n\nHoặc in trang tự kiểm tra của máy in (tắt máy, giữ nút FEED rồi bật) để xem IP, rồi bấm \"Thêm máy in…\" → nhập IP.";

        /// <summary>Những lệnh được chạy trên máy: quét cổng USB, hỏi mạng LAN, đọc driver trên đĩa, cài và gỡ máy in.</summary>
        private readonly IAgentPrinterMachine _machine;

        /// <summary>Giao diện, nhật ký và hộp thoại.</summary>
        private readonly IAgentSetupHost _host;

        /// <summary>
        /// Folder for per-machine memory: the orientation file, one vendor-terms marker per vendor,
        /// and the temporary-alias marker read at the start of each run.
        /// </summary>
        private readonly string _stateFolder;
        /// <summary>
        /// Orientation chosen per queue in `RotateAsync`, persisted to a JSON file and passed to
        /// every later `SetPaperSizeAsync`, so setting paper again keeps the rotation.
        /// </summary>
        private readonly OrientationChoices _orientations;

        /// <summary>
        /// Current proposals. `ScanAsync`, `MergeLanIfIdleAsync` and `AddFoundAsync` replace it
        /// wholesale, `InstallListAsync` drops successful entries, and `ChangeModelAsync` replaces
        /// one entry in place at the same index.
        /// </summary>
        private List<SetupProposal> _plan = new List<SetupProposal>();
        /// <summary>
        /// Token of the running session. It stays `None` until `RunAsync` assigns it, so checks
        /// made before a run never see cancellation.
        /// </summary>
        private CancellationToken _session = CancellationToken.None;
        /// <summary>
        /// Completed with `true` by `CloseAsync` or `false` by cancellation; `RunAsync` waits on
        /// it. Continuations run asynchronously, so the button callback that completes it does not
        /// run the rest of `RunAsync` inline.
        /// </summary>
        private TaskCompletionSource<bool> _finished =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Outcomes of the current install round, keyed case-insensitively by proposal name and
        /// also by a renamed printer. It is cleared at the start of every `AfterScanAsync`, so card
        /// chips reset after each scan.
        /// </summary>
        private readonly Dictionary<string, AgentSetupOutcome> _results =
            new Dictionary<string, AgentSetupOutcome>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every outcome of the session; it is never cleared and is copied into the summary
        /// `RunAsync` returns. Proposals declined at the vendor terms never reach it.
        /// </summary>
        private readonly List<AgentSetupOutcome> _outcomes = new List<AgentSetupOutcome>();

        /// <summary>
        /// Printers already present in Windows, rebuilt from `DetectPrintersAsync` after scans,
        /// installs and removals; drawn as the second group of cards.
        /// </summary>
        private List<InstalledPrinter> _installed = new List<InstalledPrinter>();

        /// <summary>
        /// Health facts from the last read. It is null when the read failed, and then `HealthNote`
        /// returns null and no card shows "Cần sửa".
        /// </summary>
        private HealthFacts _health;

        /// <summary>
        /// The raw discovery result from the last scan. `StandaloneSetup.AddLanPrinters` adds LAN
        /// candidates to it, and `AddFoundAsync` relies on a newly added candidate being the last
        /// element of `"candidates"`.
        /// </summary>
        private JObject _survey;
        /// <summary>
        /// Planner inputs from the last scan. `UsedPorts` and `Cloud` are updated in place between
        /// replans, so later plans see ports installed since and extra cloud matches.
        /// </summary>
        private PlanInputs _inputs;
        /// <summary>
        /// The raw `"printers"` token of the last printer listing, kept so used IP hosts can be
        /// worked out later without listing printers again.
        /// </summary>
        private JToken _usedPrinters;
        /// <summary>
        /// Last LAN probe result; a quick scan reuses it instead of probing the network again.
        /// </summary>
        private LanScanResult _lastLan;
        /// <summary>
        /// A LAN result that arrived after planning and is waiting to be merged. It is cleared when
        /// `MergeLanIfIdleAsync` takes it, and stays set while the flow is busy so `ShowIdle` can
        /// retry.
        /// </summary>
        private LanScanResult _lanArrived;
        /// <summary>
        /// True between a late LAN probe being started and its result being merged or failing; only
        /// used to pick the idle caption.
        /// </summary>
        private bool _lanSearching;
        /// <summary>
        /// Driver folder chosen by the customer; once set, it is passed to every later local-driver
        /// scan in the session.
        /// </summary>
        private string _folder;
        /// <summary>
        /// Message of the last failed cloud lookup, or null when the lookup succeeded or nothing
        /// needed looking up.
        /// </summary>
        private string _cloudProblem;
        /// <summary>
        /// Set by `_flaps` after each scan; switches the idle caption to the cable warning and
        /// marks that text as a warning.
        /// </summary>
        private bool _cableShaky;
        /// <summary>
        /// Onboard COM-port proposals stay hidden until the customer picks the serial-printer entry
        /// in `MoreAsync`.
        /// </summary>
        private bool _showOnboard;
        /// <summary>
        /// Queue that `AutoDefaultAsync` made the default in this round, reset by `AfterScanAsync`;
        /// it drives the idle caption and the "· mặc định" chip.
        /// </summary>
        private string _madeDefault;
        /// <summary>
        /// Proposal being installed right now, compared by reference in `BuildCards` to show the
        /// "Đang cài…" chip.
        /// </summary>
        private SetupProposal _installingNow;
        /// <summary>
        /// True for the whole of `InstallListAsync`'s loop. It hides card actions, blocks card
        /// options, and keeps `IsWorking` true even while `_busy` is cleared for paper dialogs.
        /// </summary>
        private bool _installRunning;
        /// <summary>
        /// Set by `StopAsync` or cancellation, and reset to the session's cancellation state at the
        /// start of each install list. It is checked between printers and before starting automatic
        /// installs.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Mirrors the host's busy indicator; cleared temporarily while waiting on the customer so
        /// the indicator does not cover the dialog.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True while a host dialog is open; it is part of `IsWorking`, so taps and device events
        /// are ignored until the answer comes back.
        /// </summary>
        private bool _askOpen;
        /// <summary>
        /// Paper-loading guide currently attached to a card: queue name, loading kind, reason and
        /// instructions. It is non-null only while `PaperHelpAsync` is waiting.
        /// </summary>
        private (string Printer, PaperLoadKind Kind, string Reason, string Text)? _guide;
        /// <summary>
        /// Completed by the card's "Đã lắp giấy" button, by `StopAsync` or by cancellation, to
        /// release the wait in `PaperHelpAsync`.
        /// </summary>
        private TaskCompletionSource<bool> _guideDone;
        /// <summary>
        /// Drawer of the last screen shown, so `Redraw` can repaint it after the paper guide is
        /// added or removed. `MoreAsync` and `MergeLanIfIdleAsync` compare it to tell whether the
        /// idle screen is up.
        /// </summary>
        private Action _redraw;
        /// <summary>
        /// The activity title and detail survive `SetBusy` calls that pass null, so `SetBusy(true)`
        /// alone restores the last text.
        /// </summary>
        private string _activityTitle;
        private string _activityDetail;
        private double? _progress;
        /// <summary>
        /// After an install round this is set 15 seconds ahead, so device-change events caused by
        /// the install itself do not start a rescan.
        /// </summary>
        private DateTime _quietUntil = DateTime.MinValue;

        /// <summary>Lần in mẫu gần nhất cho từng máy in để app tự in lại sau khi khách vừa lắp giấy.</summary>
        private readonly Dictionary<string, (string Kind, int Across)> _samples =
            new Dictionary<string, (string Kind, int Across)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Máy in/cáp nhận rồi mất liên tục: thường do chỗ tiếp xúc của cáp USB. App vẫn cài nốt
        /// nhưng nói thật cho khách.
        /// </summary>
        private readonly UsbFlapWatch _flaps = new UsbFlapWatch();

        /// <summary>Driver đã ghi cho máy in đang thiết lập — dùng để chọn cách lắp giấy.</summary>
        private string _paperDriver = string.Empty;

        /// <summary>
        /// Needs both collaborators. `stateFolder` is optional and defaults to the machine-wide
        /// folder.
        /// </summary>
        public AgentPrinterSetupFlow(IAgentPrinterMachine machine, IAgentSetupHost host, string stateFolder = null)
        {
            _machine = machine;
            _host = host;
            // A null folder falls back to `DefaultStateFolder`, so orientation, vendor terms and
            // alias markers persist across runs on the same computer.
            _stateFolder = stateFolder ?? DefaultStateFolder;
            _orientations = new OrientationChoices(
                System.IO.Path.Combine(_stateFolder, "huong-in.json"));
            // Before anything is drawn, a redraw request shows the scanning screen.
            _redraw = ShowScanning;
        }

        /// <summary>
        /// Placed under `CommonApplicationData`, so the markers are shared by every Windows account
        /// on the computer.
        /// </summary>
        public static string DefaultStateFolder
            => System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PelvaNix", "HoTroTuXa", "may-in");

        /// <summary>
        /// Single gate for `Act`, `DeviceChangedAsync` and `MergeLanIfIdleAsync`: true while a step
        /// is marked busy, an install list runs or a dialog is open.
        /// </summary>
        public bool IsWorking => _busy || _installRunning || _askOpen;

        public IReadOnlyList<SetupProposal> Plan => _plan;

        public IReadOnlyList<InstalledPrinter> Installed => _installed;

        // ---- Vòng đời ----

        public async Task<AgentSetupSummary> RunAsync(
            AgentSetupMode mode, string printer, CancellationToken session)
        {
            // Every helper reads `_session` to stop between steps, so it must be set before any
            // scan or dialog starts.
            _session = session;
            // A fresh completion source per run, so the Done button of an earlier run cannot end
            // this one.
            _finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancellation raises the stop flag, releases a pending paper-guide wait and ends the
            // wait on `_finished` with `false`. The registration is disposed when the `using`
            // block ends.
            using (session.Register(() => { _stopRequested = true; _guideDone?.TrySetResult(true); _finished.TrySetResult(false); }))
            {
                // Runs before any mode, so a temporary IP alias left by an interrupted earlier run
                // is removed from the adapter first.
                await RemoveLeftoverAliasAsync().ConfigureAwait(false);
                try
                {
                    // `Printer` opens the options of one queue and `Fix` repairs one queue or
                    // every printer with a health note. Any other mode runs a full scan.
                    switch (mode)
                    {
                        case AgentSetupMode.Printer:
                            await RunPrinterModeAsync(printer, fix: false).ConfigureAwait(false);
                            break;
                        case AgentSetupMode.Fix:
                            await RunPrinterModeAsync(printer, fix: true).ConfigureAwait(false);
                            break;
                        default:
                            await ScanAsync().ConfigureAwait(false);
                            break;
                    }
                }
                catch (Exception error) when (!(error is OperationCanceledException))
                {
                    Log("Lỗi: " + error.Message);
                    SetBusy(false);
                    await InformAsync("Có lỗi xảy ra: " + error.Message).ConfigureAwait(false);
                    ShowIdle();
                }

                // The session now lives on the card callbacks until the customer taps Done. When
                // it is already cancelled, the registration has completed `_finished` and there is
                // nothing to wait for.
                if (!session.IsCancellationRequested)
                {
                    await _finished.Task.ConfigureAwait(false);
                }
            }

            // Ended means cancelled; a normal Done leaves it false, and the done screen and
            // summary word the result accordingly.
            var ended = session.IsCancellationRequested;
            ShowDone(ended);
            // The outcome list is copied into a new list.
            return new AgentSetupSummary(_outcomes.ToList(), _madeDefault, ended);
        }

        /// <summary>
        /// Called by the host on USB plug or unplug events.
        /// </summary>
        public async Task DeviceChangedAsync()
        {
            // Ignored while any step is working, during the 15 seconds after an install, or after
            // the session has finished or been cancelled, so only idle plug events trigger a quick
            // rescan.
            if (IsWorking || DateTime.UtcNow < _quietUntil
                || _session.IsCancellationRequested || _finished.Task.IsCompleted) return;
            Log("Có thiết bị vừa cắm/rút — quét lại.");
            // A quick scan reuses the last LAN result instead of probing the network again.
            await Wrap(() => ScanAsync(quick: true)).ConfigureAwait(false);
        }

        /// <summary>
        /// Skips planning: it reads installed printers and health only, then acts on one named
        /// queue or, in fix mode, on every printer that has a health note.
        /// </summary>
        private async Task RunPrinterModeAsync(string printer, bool fix)
        {
            ShowScanning();
            SetBusy(true, "Đang đọc máy in trên máy tính này…");
            try
            {
                // `_usedPrinters` and `_installed` are filled here because this path never calls
                // `ScanAsync`.
                var existing = await _machine.DetectPrintersAsync().ConfigureAwait(false);
                _usedPrinters = existing["printers"];
                _installed = InstalledPrinters.From(existing["printers"]);
                _health = await ReadHealthAsync().ConfigureAwait(false);
            }
            finally { SetBusy(false); }

            // A printer matches when any of its queues equals the requested name, ignoring case,
            // so either queue of a dual pair finds the pair. A null or unknown name gives no
            // target.
            var target = printer == null
                ? null
                : _installed.FirstOrDefault(p => p.Queues.Contains(printer, StringComparer.OrdinalIgnoreCase));

            ShowIdle();
            if (fix)
            {
                // Without a target, fix mode picks the printers whose `HealthNote` is not null;
                // with a null `_health` that set is empty.
                var targets = target != null
                    ? new List<InstalledPrinter> { target }
                    : _installed.Where(p => HealthNote(p) != null).ToList();
                foreach (var p in targets)
                {
                    // Stop is honoured between printers, never in the middle of a repair.
                    if (_stopRequested) break;
                    await FixAndRedrawAsync(p).ConfigureAwait(false);
                }
                // Reached only in fix mode when no printer needed repair.
                if (targets.Count == 0)
                    await InformAsync("Em đã kiểm tra các máy in trên máy tính này, chưa thấy lỗi nào cần sửa.").ConfigureAwait(false);
            }
            else if (target != null)
            {
                // Printer mode with a matching queue opens its option menu. With no match, only
                // the idle cards are shown.
                await PrinterOptionsAsync(target).ConfigureAwait(false);
            }
            ShowIdle();
        }

        /// <summary>
        /// Done button: completes `_finished` with `true`, so `RunAsync` resumes and draws the done
        /// screen.
        /// </summary>
        private Task CloseAsync()
        {
            _finished.TrySetResult(true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stop button during installs: it does not cancel the printer being installed.
        /// `InstallListAsync` checks the flag before each next printer, and a pending paper-guide
        /// wait is released.
        /// </summary>
        private Task StopAsync()
        {
            _stopRequested = true;
            _guideDone?.TrySetResult(true);
            Status("Sẽ dừng sau máy đang cài.");
            return Task.CompletedTask;
        }

        /// <summary>Hỏi khách qua giao diện của host.</summary>
        private async Task<int> AskAsync(string title, string message, IList<string> options,
            string why = null, int safe = 0)
            => (await AskFullAsync(new AgentAsk(title, message, options.ToList())
            {
                Why = why,
                Safe = safe,
            }).ConfigureAwait(false)).Index;

        /// <summary>
        /// Hỏi khách với loại hộp thoại giàu hơn. Không có gì chờ — phiên đã dừng, hoặc không có
        /// lựa chọn nào — thì trả về <see cref="AgentAnswer.Skipped"/> ngay để bước đang chạy
        /// tự bỏ qua, không treo phiên.
        /// </summary>
        private async Task<AgentAnswer> AskFullAsync(AgentAsk ask)
        {
            // With a cancelled session or no options, it returns `Skipped` without showing
            // anything. Callers treat a negative index as skipped, so a step never waits on a
            // dialog that cannot be answered.
            if (_session.IsCancellationRequested || ask.Options.Count == 0) return AgentAnswer.Skipped;
            // Keeps `IsWorking` true while the dialog is up, so card taps and device events cannot
            // start a second step behind it.
            _askOpen = true;
            try { return await _host.AskAsync(ask, _session).ConfigureAwait(false); }
            catch (OperationCanceledException) { return AgentAnswer.Skipped; }
            finally { _askOpen = false; }
        }

        /// <summary>
        /// One-button notice; the answer index is discarded.
        /// </summary>
        private Task InformAsync(string message, string title = null)
            => AskAsync(title ?? "Thông báo", message, new[] { "Đã hiểu" });

        /// <summary>
        /// Hỏi khách một giá trị tự nhập (cỡ tem, IP máy in…). Trả về null khi khách quay lại
        /// hoặc phiên đã dừng, để nơi gọi tự chọn tiếp mà không dính lỗi.
        /// </summary>
        private async Task<string> AskTextAsync(string title, string hint, string label, string ok)
        {
            // The text dialog offers the confirm button at index 0 and "Quay lại" (back) at index
            // 1.
            var answer = await AskFullAsync(new AgentAsk(title, label, new[] { ok, "Quay lại" })
            {
                Why = hint,
                Input = AgentAskInput.Text,
            }).ConfigureAwait(false);
            // Trimmed input counts only when the confirm button was used, so "  40x30 " gives
            // "40x30", while blank input or the back button gives null.
            var text = (answer.Text ?? string.Empty).Trim();
            return answer.Index == 0 && text.Length > 0 ? text : null;
        }

        /// <summary>
        /// Error boundary for card and button work: cancellation is swallowed, and any other
        /// exception is logged, clears the busy state and is shown once.
        /// </summary>
        private async Task Wrap(Func<Task> action)
        {
            try { await action().ConfigureAwait(false); }
            catch (OperationCanceledException) { /* phiên hoặc bước đã dừng */ }
            catch (Exception error)
            {
                Log("Lỗi: " + error.Message);
                SetBusy(false);
                await InformAsync("Có lỗi xảy ra: " + error.Message).ConfigureAwait(false);
            }
        }

        /// <summary>Chặn bấm đúp vào nút trên giao diện khi đang có việc khác.</summary>
        private Func<Task> Act(Func<Task> action)
            => () => IsWorking ? Task.CompletedTask : Wrap(action);

        // ---- Trạng thái giao diện ----

        /// <summary>
        /// Đánh dấu app đang có việc — giao diện hiện dòng trạng thái và khoá các nút. Nêu
        /// <c>title</c> để khách biết app đang làm việc nào.
        /// </summary>
        private void SetBusy(bool busy, string title = null, string detail = null)
        {
            // Null title or detail keep the previous text. Clearing busy also drops the progress
            // value, so the next busy step starts without a stale bar.
            _busy = busy;
            if (title != null) _activityTitle = title;
            if (detail != null) _activityDetail = detail;
            if (!busy) _progress = null;
            _host.Activity(busy, _activityTitle, _activityDetail, _progress);
        }

        /// <summary>
        /// Đổi chữ trạng thái giữa một bước đang chạy. Không đổi cờ bận.
        /// </summary>
        private void Status(string detail)
        {
            // Reports busy to the host without changing `_busy`, so `IsWorking` is unaffected.
            _activityDetail = detail;
            _host.Activity(true, _activityTitle, detail, _progress);
        }

        /// <summary>
        /// Keeps the current busy flag and text and changes only the bar; null hides it.
        /// </summary>
        private void Progress(double? value)
        {
            _progress = value;
            _host.Activity(_busy, _activityTitle, _activityDetail, value);
        }

        private void Log(string line) => _host.Log(line);

        // ---- Các màn hình ----

        private void ShowScanning()
        {
            // Registers itself so `Redraw` repeats this screen.
            _redraw = ShowScanning;
            _host.Show(new AgentScreenState(
                AgentScreen.Scanning,
                "Đang tìm máy in…",
                "Hãy bật máy in và cắm cáp (hoặc nối cùng mạng) nếu chưa. App chỉ gửi tên và mã phần cứng của máy in để tìm driver.",
                new AgentCard[0],
                new AgentButton[0]));
        }

        /// <summary>
        /// Shown by `AfterScanAsync` when there is neither a visible proposal nor an installed
        /// printer. Its buttons offer a full rescan, the factory-IP search, the add menu and Done.
        /// </summary>
        private void ShowNothingFound()
        {
            _redraw = ShowNothingFound;
            _host.Show(new AgentScreenState(
                AgentScreen.NothingFound,
                "Chưa thấy máy in nào",
                "Bật máy in, cắm cáp USB vào máy tính (hoặc cắm dây mạng vào máy in). Cắm xong app tự nhận, không cần bấm gì.",
                new AgentCard[0],
                new[]
                {
                    new AgentButton("Quét lại", Act(() => ScanAsync())),
                    new AgentButton("Máy in cắm dây mạng?", Act(FindFactoryPrinterAsync)),
                    new AgentButton("Thêm máy in…", Act(MoreAsync)),
                    new AgentButton("Xong", CloseAsync),
                }));
        }

        /// <summary>
        /// Final screen drawn by `RunAsync` after Done or cancellation. It names every distinct
        /// printer installed successfully during the whole session.
        /// </summary>
        private void ShowDone(bool sessionEnded)
        {
            // Built from `_outcomes`, not `_results`, so printers installed in earlier rounds of
            // the session are still listed.
            var names = _outcomes.Where(o => o.Ok && o.IsPrinter).Select(o => o.Printer).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var note = sessionEnded
                ? "Mất kết nối với nhân viên hỗ trợ — app đã dừng sau bước đang làm." +
                  (names.Count > 0 ? " Đã cài xong: " + string.Join(", ", names) + "." : string.Empty)
                : names.Count > 0 ? "Đã cài xong: " + string.Join(", ", names) + "." : "Đã xong.";
            // Clears the host's activity line before the final screen.
            _host.Activity(false, null, null, null);
            _host.Show(new AgentScreenState(AgentScreen.Done, sessionEnded ? "Đã dừng cài máy in" : "Xong", note, BuildCards(), new AgentButton[0]));
        }

        /// <summary>
        /// Main card screen. It returns without drawing once `_finished` is complete, so late
        /// callbacks cannot cover the done screen.
        /// </summary>
        private void ShowIdle()
        {
            if (_finished.Task.IsCompleted) return;

            _redraw = ShowIdle;
            // Proposals still open: visible (not onboard) and without an outcome in this round.
            var open = _plan.Where(p => !p.Onboard && !_results.ContainsKey(p.PrinterName)).ToList();
            var failed = _results.Values.Count(o => !o.Ok);
            var done = _results.Values.Count(o => o.Ok);

            // Example: two results both OK and no open proposal Ready gives "Máy in đã sẵn sàng";
            // one OK and one failed gives "Đã cài 1/2 máy in"; no results with 1 open and 2
            // installed gives "Tìm thấy 3 máy in".
            var title = done > 0 && failed == 0 && open.All(p => p.State != SetupState.Ready)
                ? "Máy in đã sẵn sàng"
                : _results.Count > 0
                    ? "Đã cài " + done + "/" + _results.Count + " máy in"
                    : (open.Count + _installed.Count) == 1
                        ? "Tìm thấy 1 máy in"
                        : "Tìm thấy " + (open.Count + _installed.Count) + " máy in";

            // Caption priority: shaky cable first, then the automatic default, then a cloud-store
            // failure when an open proposal needs a driver, then an ongoing LAN search, else the
            // generic hint.
            var caption = _cableShaky
                ? "Máy in lúc nhận lúc mất — thường do cáp USB lỏng hoặc hỏng. Cắm chặt hai đầu cáp, cắm vào cổng USB phía sau máy tính (không qua bộ chia), hoặc thay cáp khác."
                : _madeDefault != null
                    ? _madeDefault + " đã được đặt làm máy in mặc định."
                    : open.Any(p => p.State == SetupState.NeedsDriver) && _cloudProblem != null
                        ? "Chưa kết nối được kho driver — kiểm tra mạng Internet rồi bấm Quét lại."
                        : _lanSearching
                            ? "Đang tìm thêm máy in trong mạng…"
                            : "Bấm vào một máy để in thử, sửa lỗi, cài lại driver hoặc gỡ máy.";

            _host.Show(new AgentScreenState(
                AgentScreen.Cards,
                title,
                caption,
                BuildCards(),
                new[]
                {
                    new AgentButton("Xong", CloseAsync),
                    new AgentButton("Thêm máy in…", Act(MoreAsync)),
                })
            { TextIsWarning = _cableShaky });

            // A LAN result that arrived while the flow was busy is merged as soon as the idle
            // screen comes back. The call is not awaited, and the merge returns early if the flow
            // is still working.
            if (_lanArrived != null) Wrap(MergeLanIfIdleAsync);
        }

        /// <summary>
        /// Screen during an install list. The closure captures the count and first name, so a
        /// redraw from the paper guide keeps the same title.
        /// </summary>
        private void ShowInstalling(int count, string first)
        {
            _redraw = () => ShowInstalling(count, first);
            _host.Show(new AgentScreenState(
                AgentScreen.Cards,
                count == 1 ? "Đang cài " + first : "Đang cài " + count + " máy in",
                "Anh/chị không cần bấm gì, app tự cài và in tờ mẫu.",
                BuildCards(),
                new[] { new AgentButton("Dừng lại", StopAsync) }));
        }

        // ---- Thẻ trên màn hình ----

        /// <summary>Loại thẻ theo cách máy in sẽ được in — khác nhau thì nơi chọn giấy cũng khác.</summary>
        private static AgentCardKind KindOf(string name, string driver)
        {
            // `Unknown` is drawn as a label printer, the same default `SetupPaperAsync` uses for a
            // non-dual unknown printer.
            switch (PrintSetup.UseOf(name, driver))
            {
                case PrinterUse.Unknown:
                case PrinterUse.Label: return AgentCardKind.Label;
                case PrinterUse.Receipt: return AgentCardKind.Receipt;
                default: return AgentCardKind.Office;
            }
        }

        /// <summary>
        /// Card subtitle by connection. Any value other than "lan", "com" or "file", null included,
        /// is shown as a USB cable.
        /// </summary>
        private static string Where(SetupProposal p)
        {
            switch (p.Connection)
            {
                case "lan": return "Máy in mạng · " + (p.Address ?? "?");
                case "com": return "Cổng " + (p.PortName ?? "COM").TrimEnd(':');
                case "file": return "Bộ cài của hãng trên ổ đĩa";
                default: return "Cắm cáp USB";
            }
        }

        /// <summary>Có thể cài tự động ngay khi khách bấm Đồng ý, không cần hỏi thêm gì.</summary>
        public static bool IsAuto(SetupProposal p)
        {
            // Auto means no question beyond consent. Serial drivers are auto only when
            // preselected. A LAN office printer is never auto. A printer is auto when preselected
            // or when the cloud matched a generic receipt package.
            if (p.State != SetupState.Ready || p.Onboard) return false;
            if (p.Kind == SetupKind.SerialDriver) return p.Preselected;
            if (p.Kind != SetupKind.Printer) return false;
            if (p.Connection == "lan" && PrintSetup.UseOf(p.PrinterName, p.Driver?.Driver) == PrinterUse.Office) return false;
            return p.Preselected || p.Cloud?.GenericReceipt != null;
        }

        /// <summary>
        /// Two passes: planned proposals first, then printers already in Windows. Each card carries
        /// its primary action, if any, and an `open` callback for the option menu.
        /// </summary>
        public List<AgentCard> BuildCards()
        {
            var list = new List<AgentCard>();

            // Onboard COM-port proposals are left out unless the customer asked for them through
            // `MoreAsync`.
            foreach (var p in _plan.Where(p => !p.Onboard || _showOnboard))
            {
                // Cable drivers and vendor installers get their own card kinds; printers take the
                // kind of their expected use.
                var kind = p.Kind == SetupKind.SerialDriver ? AgentCardKind.Cable
                    : p.Kind == SetupKind.VendorInstaller ? AgentCardKind.Installer
                    : KindOf(p.PrinterName, p.Driver?.Driver);
                string chip, caption = Where(p), action = null;
                AgentCardTone tone;
                Func<Task> run = null;

                // Branch order matters: a proposal already attempted this round shows its outcome
                // before any action chip, so a failed install is not offered again from its card.
                if (_results.TryGetValue(p.PrinterName, out var result))
                {
                    chip = result.Ok ? (result.NeedsRestart ? "Cần khởi động lại máy" : "Đã cài") : "Chưa cài được";
                    tone = result.Ok ? (result.NeedsRestart ? AgentCardTone.Warn : AgentCardTone.Ok) : AgentCardTone.Error;
                    caption = result.Detail;
                }
                else if (p.Kind == SetupKind.VendorInstaller)
                {
                    // Vendor installers always need the customer's say, so the card only offers to
                    // open the installer, and only while no install list runs.
                    chip = "Bộ cài của hãng"; tone = AgentCardTone.Muted;
                    caption = p.Hint ?? caption;
                    if (!_installRunning) { action = "Mở bộ cài"; run = Act(() => RunVendorInstallerAsync(p)); }
                }
                else if (p.Onboard)
                {
                    // Onboard COM port: installed only on the customer's request.
                    chip = "Cổng COM"; tone = AgentCardTone.Muted;
                    caption = "Chỉ cài nếu máy in hoá đơn cắm vào cổng này bằng cáp serial.";
                    if (!_installRunning) { action = "Cài ở cổng này"; run = Act(() => InstallListAsync(new List<SetupProposal> { p })); }
                }
                else if (ReferenceEquals(p, _installingNow))
                {
                    // Only the proposal `InstallListAsync` is working on right now shows this
                    // chip.
                    chip = "Đang cài…"; tone = AgentCardTone.Busy;
                }
                else if (IsAuto(p))
                {
                    // While a list installs, other auto proposals show as waiting and offer no
                    // action.
                    chip = _installRunning ? "Chờ cài" : "Sẵn sàng cài"; tone = AgentCardTone.Accent;
                    if (!_installRunning) { action = "Cài ngay"; run = Act(() => InstallListAsync(new List<SetupProposal> { p })); }
                }
                else if (p.State == SetupState.Ready)
                {
                    // Ready but not auto means either a LAN office printer or an approximate
                    // driver; the chip says which.
                    var office = p.Connection == "lan" && PrintSetup.UseOf(p.PrinterName, p.Driver?.Driver) == PrinterUse.Office;
                    chip = office ? "Máy văn phòng trong mạng" : "Chưa chắc driver"; tone = AgentCardTone.Muted;
                    // The approximate driver's name is added, except for a preselected LAN office
                    // printer whose driver is not in doubt.
                    caption = caption + (office && p.Preselected ? string.Empty : " · driver gần đúng: " + (p.Driver?.Driver ?? "?"));
                    if (!_installRunning) { action = office ? "Cài ngay" : "Vẫn cài"; run = Act(() => InstallListAsync(new List<SetupProposal> { p })); }
                }
                else if (p.State == SetupState.NeedsPort)
                {
                    // The port has no usable identity yet, so the only remedy is replugging, which
                    // triggers `DeviceChangedAsync` to rescan.
                    chip = "Cần cắm lại"; tone = AgentCardTone.Warn;
                    // Máy in chưa báo tên: nhắc khách bật máy in và đợi đèn sáng trước khi cắm lại.
                    caption = StandaloneSetup.IsUnidentified(p.PrinterName)
                        ? "Windows thấy cổng USB nhưng máy in chưa báo nó là máy gì. Bật máy in, đợi đèn sáng, rồi rút cáp USB ra cắm lại — app tự nhận."
                        : "Rút cáp USB của máy in ra rồi cắm lại — app tự nhận.";
                }
                else
                {
                    // The remaining state is missing driver. The caption blames the connection
                    // when the cloud lookup failed; the action lets the customer point at a driver
                    // folder.
                    chip = "Chưa có driver"; tone = AgentCardTone.Warn;
                    caption = _cloudProblem != null
                        ? "Chưa kết nối được kho driver — kiểm tra mạng Internet rồi bấm Quét lại."
                        : "App đã ghi lại tên máy để bổ sung driver.";
                    if (!_installRunning) { action = "Có đĩa driver?"; run = Act(PickFolderAsync); }
                }

                // Unidentified device names are replaced by a readable title on the card.
                var model = StandaloneSetup.IsUnidentified(p.PrinterName) ? "Máy in chưa báo tên" : p.PrinterName;
                list.Add(NewCard(kind, model, caption, chip, tone, action, run,
                    Act(() => ProposalOptionsAsync(p))));
            }

            foreach (var p in _installed)
            {
                // Dual pairs get `PairNote` added to the title; `NewCard` removes it again to
                // match the paper guide.
                var title = p.Name + (p.IsDualPair ? PairNote : string.Empty);
                // Kind follows name and driver, so an installed printer's card matches the paper
                // flow it would get.
                var kind = KindOf(p.Name, p.Driver);
                var caption = InstalledPrinters.PortText(p.Port);
                string chip, action = null;
                AgentCardTone tone;
                Func<Task> run = null;
                var healthNote = HealthNote(p);

                // Checked before results and health, so a printer installed under an unidentified
                // name always shows the wrong-driver warning.
                if (StandaloneSetup.IsUnidentified(p.Name))
                {
                    // Máy này được cài khi máy in chưa báo tên, nên driver có thể sai.
                    chip = "Cài nhầm driver"; tone = AgentCardTone.Error;
                    caption = "Máy này được cài khi máy in chưa báo tên, nên driver \"" + p.Driver
                              + "\" có thể sai (in ra toàn chữ lạ). Gỡ đi, bật máy in rồi cắm lại cáp.";
                    if (!_installRunning)
                    {
                        action = "Gỡ máy này";
                        run = Act(async () =>
                        {
                            // After removal, a quick scan lets the now-identified printer be
                            // proposed with the right driver.
                            await RemovePrinterAsync(p).ConfigureAwait(false);
                            await ScanAsync(quick: true).ConfigureAwait(false);
                        });
                    }
                }
                else if (_results.TryGetValue(p.MainQueue, out var result) && result.Ok)
                {
                    // The default marker applies when any queue of this printer is the one
                    // `AutoDefaultAsync` chose.
                    chip = result.NeedsRestart ? "Cần khởi động lại máy" : p.Queues.Any(q => q == _madeDefault) ? "Sẵn sàng · mặc định" : "Sẵn sàng";
                    tone = result.NeedsRestart ? AgentCardTone.Warn : AgentCardTone.Ok;
                    caption = result.Detail;
                }
                else if (healthNote != null)
                {
                    // Health issues beat the OK chip only when there is no successful install
                    // result for the main queue.
                    chip = "Cần sửa"; tone = AgentCardTone.Warn;
                    caption = healthNote;
                    if (!_installRunning) { action = "Sửa ngay"; run = Act(() => FixAndRedrawAsync(p)); }
                }
                else { chip = "Đang chạy tốt"; tone = AgentCardTone.Ok; }

                list.Add(NewCard(kind, title, caption, chip, tone, action, run, Act(() => PrinterOptionsAsync(p))));
            }

            return list;
        }

        /// <summary>
        /// Tạo thẻ. Khi đang hướng dẫn lắp giấy cho máy in của thẻ, thẻ mang luôn hướng dẫn và nút
        /// “Đã lắp giấy” để khách bấm ngay tại đó.
        /// </summary>
        private AgentCard NewCard(AgentCardKind kind, string title, string subtitle, string chip,
            AgentCardTone tone, string actionText, Func<Task> action, Func<Task> open)
        {
            // Card opening is disabled during installs, so no option menu can start a second
            // install or change a printer under the running one.
            var card = new AgentCard(kind, title, subtitle, chip, tone)
            {
                ActionText = actionText,
                Action = action,
                // Đang cài thì không mở lựa chọn của thẻ.
                Open = _installRunning ? null : open,
            };
            // The guide is copied once so the test and the fields below read the same value.
            var g = _guide;
            // The guided queue is the card's printer or one of the two queues made from it
            // ("<name> - In tem", "<name> - In hóa đơn"), so the card whose printer name (a pair's
            // title less its note) begins the queue's name gets the guide. The guide replaces the
            // card's normal action with "Đã lắp giấy".
            if (g != null && g.Value.Printer.StartsWith(title.Replace(PairNote, string.Empty), StringComparison.OrdinalIgnoreCase))
            {
                card.Guide = g.Value.Kind;
                card.GuideTitle = g.Value.Reason;
                card.GuideText = g.Value.Text;
                // While the guide is shown, this card's usual action is replaced; the customer
                // confirms loading on the card itself.
                card.ActionText = "Đã lắp giấy";
                card.Action = () =>
                {
                    // Completing the wait lets `PaperHelpAsync` end its polling loop and the
                    // sample is printed again.
                    _guideDone?.TrySetResult(true);
                    return Task.CompletedTask;
                };
            }
            return card;
        }

        // ---- Quét và cài ----

        private void Redraw() => _redraw();

        /// <summary>
        /// Full discovery. `quick` reuses the last LAN probe.
        /// </summary>
        private async Task ScanAsync(bool quick = false)
        {
            // Nothing starts after the session is cancelled.
            if (_session.IsCancellationRequested) return;

            ShowScanning();
            // The bar of an earlier step is dropped before the scan's busy state is shown.
            _progress = null;
            SetBusy(true, "Đang tìm máy in và driver…",
                "Đang dò cổng USB, cổng COM, mạng LAN và kho driver Support Hub" +
                (_folder == null ? string.Empty : " / thư mục " + _folder) + ". Việc này mất khoảng 15–30 giây.");
            Log("Bắt đầu quét máy in" + (_folder == null ? "." : ", thêm thư mục " + _folder + "."));

            // Copied before `Task.Run`, so a folder picked during the scan does not change this
            // scan's input.
            var folder = _folder;
            // All sources are started at once. Only the LAN probe may be left running past the
            // `WhenAll` below.
            var surveyTask = _machine.DiscoverPrintersAsync();
            var serialTask = _machine.ListSerialDevicesAsync();
            var existingTask = _machine.DetectPrintersAsync();
            var localTask = Task.Run(() => _machine.ScanLocalDrivers(folder));
            var idsTask = _machine.ReadPrinterHardwareIdsAsync();
            var healthTask = ReadHealthAsync();
            // Quick scans with a previous LAN result skip probing the network.
            var lanTask = quick && _lastLan != null ? Task.FromResult(_lastLan) : FindLanAsync();
            // Waits for every source except LAN. A failure in any of them faults the scan and
            // reaches the caller's error handler.
            await Task.WhenAll(surveyTask, serialTask, existingTask, localTask, idsTask, healthTask).ConfigureAwait(false);
            var hardwareIds = idsTask.Result;
            _health = healthTask.Result;
            // Uses `_health` just read, so hosts known only from port health records also count as
            // used.
            var usedHosts = UsedHosts(existingTask.Result["printers"]);

            // Có máy in USB mà dò LAN chưa xong thì không chờ — máy mạng được thêm sau.
            var usbLate = (surveyTask.Result["candidates"] as JArray ?? new JArray())
                .OfType<JObject>().Any(c => c["source"]?.ToString() == "usb");
            // Example: a USB candidate exists and the LAN probe is still running, so the plan is
            // built without LAN printers and `JoinLanLaterAsync` merges them later. With no USB
            // candidate, the scan waits for the LAN probe before planning.
            var lanLate = usbLate && !lanTask.IsCompleted;
            if (!lanLate)
            {
                var bareLan = await lanTask.ConfigureAwait(false);
                _lastLan = bareLan;
                // LAN printers whose host is already used by an installed port are not added to
                // the survey.
                var addedLan = StandaloneSetup.AddLanPrinters(surveyTask.Result, bareLan.Found, usedHosts);
                LogLan(bareLan, usedHosts, addedLan);
            }

            var local = localTask.Result;
            // `_installed` is rebuilt before planning, so `PlanAsync` can drop USB proposals on
            // ports an installed printer moved to.
            _installed = InstalledPrinters.From(existingTask.Result["printers"]);
            Log("Máy in đã cài: " + (_installed.Count == 0 ? "không có" :
                string.Join(", ", _installed.Select(p => p.Name + " (" + p.Port + ", " + p.StatusText + ")"))) + ".");

            // Only string `PortName` values count; rows without one are skipped.
            var usedPorts = (existingTask.Result["printers"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Select(p => p["PortName"]?.Type == JTokenType.String ? (string)p["PortName"] : null)
                .Where(p => p != null)
                .ToList();

            // Cloud queries cover the survey's candidates plus the hardware IDs read from Windows.
            var queries = StandaloneSetup.CloudQueries(surveyTask.Result, hardwareIds);
            IReadOnlyDictionary<string, CloudMatch> cloud = new Dictionary<string, CloudMatch>();
            // Cleared each scan, so an earlier outage does not stick once the lookup works.
            _cloudProblem = null;
            // No candidates means no lookup, and the plan gets an empty cloud map.
            if (queries.Count > 0)
            {
                try
                {
                    cloud = await _machine.LookupAsync(queries).ConfigureAwait(false);
                    Log("Kho driver: hỏi " + queries.Count + " máy, có " + cloud.Count + " gói.");
                }
                catch (CommandException error)
                {
                    // Only command failures are kept as a problem message. The plan still proceeds
                    // with the empty map, and cards then blame the Internet connection.
                    _cloudProblem = error.Message;
                    Log("Kho driver: " + error.Message);
                }
            }

            // Stored on the instance, so later replans and LAN merges can change `UsedPorts` and
            // `Cloud` without scanning again.
            _inputs = new PlanInputs
            {
                Models = local.Models,
                Installers = local.Installers,
                Serial = serialTask.Result,
                UsedPorts = usedPorts,
                Cloud = cloud,
                HardwareIds = hardwareIds,
            };
            _survey = surveyTask.Result;
            // Cổng USB nhận rồi mất liên tục giữa các lần quét là dấu hiệu cáp lỏng.
            _cableShaky = _flaps.Record(DateTime.UtcNow, (_survey["candidates"] as JArray ?? new JArray())
                .OfType<JObject>().Where(c => c["source"]?.ToString() == "usb")
                .Select(c => c["name"]?.ToString() ?? string.Empty));
            // Kept for later `UsedHosts` calls made outside a scan.
            _usedPrinters = existingTask.Result["printers"];

            Status("Đang chọn driver phù hợp cho từng máy in…");
            // The planner runs off the UI thread.
            var proposals = await PlanAsync().ConfigureAwait(false);
            _plan = proposals;

            Log("Driver trên đĩa: " + local.InfFiles + " tệp .inf, " + local.Models.Count +
                " model, " + local.Installers.Count + " bộ cài.");
            Log("Tìm thấy " + _plan.Count + " việc có thể làm" +
                (_plan.Count == 0 ? "." : ": " + string.Join("; ", _plan.Select(Describe)) + "."));

            // Busy is cleared before `AfterScanAsync`, because that step may start installs that
            // set their own busy state.
            SetBusy(false);
            if (lanLate)
            {
                _lanSearching = true;
                // Not awaited, so the scan finishes now; the flag shows the "searching network"
                // caption until the merge.
                _ = JoinLanLaterAsync(lanTask);
            }
            // Decides between the nothing-found screen, automatic installs and the idle cards.
            await AfterScanAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Log line per proposal, e.g. "Name (usb, DriverName, cloud, Ready)"; missing driver or
        /// source parts are dropped.
        /// </summary>
        private static string Describe(SetupProposal p)
            => p.PrinterName + " (" + p.Connection +
               (p.Driver != null ? ", " + p.Driver.Driver : string.Empty) +
               (p.DriverSource != null ? ", " + p.DriverSource : string.Empty) +
               ", " + p.State + ")";

        /// <summary>
        /// One log line per LAN probe: tried count, each answering address with its name or an
        /// ESC/POS note, a mark on already used hosts, and how many were added.
        /// </summary>
        private void LogLan(LanScanResult lan, ICollection<string> usedHosts, int added)
            => Log("Dò máy in mạng: thử " + lan.Tried + " địa chỉ, cổng 9100 · " +
                   (lan.Found.Count == 0
                       ? "không máy nào trả lời"
                       : string.Join(", ", lan.Found.Select(p => p.Address +
                             (p.Name != null ? " " + p.Name : p.EscPos ? " (máy in hóa đơn)" : string.Empty) +
                             (usedHosts.Contains(p.Address) ? " — đã cài rồi" : string.Empty)))) +
                   (added > 0 ? " · " + added + " máy mới." : "."));

        /// <summary>
        /// Builds the plan in the background from the current survey and inputs.
        /// </summary>
        private async Task<List<SetupProposal>> PlanAsync()
        {
            // Chạy ngoài luồng giao diện.
            var survey = _survey;
            // Both references are read on the calling thread, so the background task plans from
            // the objects current at call time.
            var inputs = _inputs;
            var proposals = await Task.Run(() => StandaloneSetup.Plan(survey, inputs)).ConfigureAwait(false);
            // Bỏ máy in USB nằm ở cổng mà máy in đã cài vừa chuyển sang.
            if (_health != null)
            {
                // Proposals that are not USB, or have no port, are always kept.
                var moved = PrinterDoctor.MovedUsbTargets(_installed, _health);
                proposals = proposals.Where(p => p.Connection != "usb" || p.PortName == null
                    || !moved.Contains(p.PortName)).ToList();
            }
            return proposals;
        }

        /// <summary>Tính lại kế hoạch, bỏ những máy đã cài xong.</summary>
        private async Task<List<SetupProposal>> ReplanAsync()
        {
            // Ports of installed printers are added to `UsedPorts`, without duplicates and
            // ignoring case, so the planner does not propose a port that is already taken.
            if (_inputs != null)
                _inputs.UsedPorts = _installed.Select(p => p.Port)
                    .Concat(_inputs.UsedPorts)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Proposals with a successful outcome this round are removed; failed ones stay so they
            // can be retried.
            return (await PlanAsync().ConfigureAwait(false))
                .Where(p => !_results.TryGetValue(p.PrinterName, out var o) || !o.Ok).ToList();
        }

        /// <summary>
        /// LAN probing with failures turned into an empty result.
        /// </summary>
        private async Task<LanScanResult> FindLanAsync()
        {
            // On failure the result is empty with zero tried, so the rest of the scan goes on
            // without LAN printers.
            try { return await _machine.FindLanPrintersAsync().ConfigureAwait(false); }
            catch (Exception error)
            {
                Log("Dò máy in mạng lỗi: " + error.Message);
                // Dò LAN lỗi thì phần còn lại vẫn quét bình thường.
                return new LanScanResult(new List<LanFound>(), new List<string>(), 0, new List<string>());
            }
        }

        /// <summary>
        /// Collects IP hosts used by installed printers, from port health records and from IP-style
        /// port names. The list may hold the same host twice.
        /// </summary>
        private List<string> UsedHosts(JToken printers)
        {
            var hosts = new List<string>();
            foreach (var printer in (printers as JArray ?? new JArray()).OfType<JObject>())
            {
                var port = printer["PortName"]?.Type == JTokenType.String ? (string)printer["PortName"] : string.Empty;
                // A health record with a host wins for ports whose name carries no address.
                if (_health != null && _health.Ports.TryGetValue(port, out var health) && health.Host != null)
                    hosts.Add(health.Host);
                var match = Regex.Match(port, @"^(?:IP_)?(\d{1,3}(?:\.\d{1,3}){3})(?:_\d+)?$");
                if (match.Success) hosts.Add(match.Groups[1].Value);
            }
            return hosts;
        }

        /// <summary>
        /// Starts a new install round: earlier results and the automatic default are forgotten
        /// before deciding what to show.
        /// </summary>
        private async Task AfterScanAsync()
        {
            _results.Clear();
            _madeDefault = null;

            // Onboard COM proposals alone do not count as finding a printer.
            if (_plan.Count(p => !p.Onboard) == 0 && _installed.Count == 0)
            {
                ShowNothingFound();
                return;
            }

            // Every auto proposal is installed in one list without asking.
            var auto = _plan.Where(IsAuto).ToList();
            // After a Stop, automatic installs stay off until a list started by the customer
            // resets the flag.
            if (auto.Count > 0 && !_stopRequested)
            {
                await InstallListAsync(auto).ConfigureAwait(false);
                return;
            }

            ShowIdle();
        }

        /// <summary>
        /// Dò LAN có thể lâu, nên chạy sau và thêm máy in mạng khi có kết quả.
        /// </summary>
        private async Task JoinLanLaterAsync(Task<LanScanResult> lanTask)
        {
            // Awaits the LAN probe started by the scan.
            LanScanResult lan;
            try { lan = await lanTask.ConfigureAwait(false); }
            catch (Exception error)
            {
                Log("Dò máy in mạng lỗi: " + error.Message);
                // On failure the "searching" caption is dropped and no merge happens.
                _lanSearching = false;
                return;
            }
            // The result is also kept as the last LAN scan, so the next quick scan reuses it.
            _lastLan = lan;
            _lanArrived = lan;
            // Merges only if idle; otherwise `_lanArrived` stays set and `ShowIdle` tries again
            // later.
            await Wrap(MergeLanIfIdleAsync).ConfigureAwait(false);
        }

        /// <summary>
        /// Adds late LAN printers to the survey, looks up drivers for them, replans and installs
        /// any auto LAN printer.
        /// </summary>
        private async Task MergeLanIfIdleAsync()
        {
            // Leaves the pending result in place while busy or before a scan has filled survey and
            // inputs, and drops out after the session ends.
            if (_lanArrived == null || IsWorking || _survey == null || _inputs == null
                || _finished.Task.IsCompleted) return;
            // Taken and cleared first, so the same result cannot be merged twice.
            var lan = _lanArrived; _lanArrived = null;
            _lanSearching = false;

            // Built again here because installs may have added IP ports since the scan.
            var usedHosts = new HashSet<string>(UsedHosts(_usedPrinters), StringComparer.OrdinalIgnoreCase);
            foreach (var p in _installed)
                if (p.Port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase)) usedHosts.Add(p.Port.Substring(3));
            // Returns how many new LAN candidates were appended to the survey.
            var added = StandaloneSetup.AddLanPrinters(_survey, lan.Found, usedHosts);
            LogLan(lan, usedHosts, added);
            if (added > 0)
            {
                // Only candidates with no cloud answer yet are queried.
                var known = new HashSet<string>(_inputs.Cloud.Keys, StringComparer.Ordinal);
                var queries = StandaloneSetup.CloudQueries(_survey).Where(q => !known.Contains(q.Key)).ToList();
                if (queries.Count > 0)
                {
                    try
                    {
                        var more = await _machine.LookupAsync(queries).ConfigureAwait(false);
                        // New matches overwrite old ones with the same key; the dictionary is
                        // copied, not changed in place.
                        var merged = _inputs.Cloud.ToDictionary(p => p.Key, p => p.Value);
                        foreach (var pair in more) merged[pair.Key] = pair.Value;
                        _inputs.Cloud = merged;
                    }
                    catch (CommandException error) { Log("Kho driver (máy mạng): " + error.Message); }
                }

                // Replan keeps proposals that failed and drops ones already installed.
                _plan = await ReplanAsync().ConfigureAwait(false);
                // Only newly found LAN printers that qualify as auto and have no outcome yet are
                // installed without asking.
                var found = _plan.Where(p => p.Connection == "lan" && IsAuto(p) && !_results.ContainsKey(p.PrinterName)).ToList();
                if (found.Count > 0 && !_stopRequested) { await InstallListAsync(found).ConfigureAwait(false); return; }
            }

            // Redraws when the idle screen is current or there is something to list; the
            // nothing-found screen is kept only while the plan is still empty.
            if (_redraw == (Action)ShowIdle || _plan.Any(p => !p.Onboard))
                ShowIdle();
        }

        /// <summary>
        /// Installs the chosen proposals one at a time and records an outcome for each. It then
        /// sets an automatic default, refreshes installed printers and health, and rescans after
        /// driver-only installs.
        /// </summary>
        private async Task InstallListAsync(List<SetupProposal> chosen)
        {
            // Empty lists, a list already running and a cancelled session return at once.
            if (chosen.Count == 0 || _installRunning || _session.IsCancellationRequested) return;

            // Driver tải từ trang của hãng phải đồng ý điều khoản của hãng trước; đồng ý rồi thì nhớ trên máy tính.
            var declined = new HashSet<SetupProposal>();
            // All vendor-terms questions come before the first install, so no question interrupts
            // the unattended run.
            foreach (var proposal in chosen)
                if (proposal.DriverSource == "cloud" && proposal.Cloud?.Download != null
                    && !await AcceptVendorTermsAsync(proposal.Cloud, proposal.PrinterName).ConfigureAwait(false))
                    declined.Add(proposal);

            // Set only after the terms questions, because those dialogs are already guarded by
            // `_askOpen`.
            _installRunning = true;
            // A Stop from an earlier list is forgotten, unless the session itself is cancelled.
            _stopRequested = _session.IsCancellationRequested;
            ShowInstalling(chosen.Count, chosen[0].PrinterName);

            var done = 0;
            try
            {
                foreach (var proposal in chosen)
                {
                    // Stop is checked before each proposal, never in the middle of one.
                    if (_stopRequested) break;
                    // A declined proposal gets a failed result for its card but is not added to
                    // `_outcomes`.
                    if (declined.Contains(proposal)) { _results[proposal.PrinterName] = new AgentSetupOutcome(proposal.PrinterName, false, "Chưa cài: anh/chị chưa đồng ý điều khoản của hãng " + proposal.Cloud!.Vendor + ".", false); continue; }

                    _installingNow = proposal;
                    // Progress shows the share already done: with 3 proposals the bar reads 0,
                    // 1/3, then 2/3.
                    _progress = (double)done++ / chosen.Count;
                    SetBusy(true, "Đang cài: " + proposal.PrinterName + "…", "Vui lòng chờ, có thể mất tới 1–2 phút.");
                    // Redrawn so the card of `_installingNow` shows "Đang cài…".
                    ShowInstalling(chosen.Count, chosen[0].PrinterName);
                    AgentSetupOutcome outcome;
                    // A command failure becomes a failed outcome and the list continues; any other
                    // exception leaves the loop through the `finally` below.
                    try { outcome = await DoAsync(proposal).ConfigureAwait(false); }
                    catch (CommandException error)
                    {
                        outcome = new AgentSetupOutcome(proposal.PrinterName, false, error.Message, false);
                        Log("Lỗi: " + proposal.PrinterName + " · " + error.ErrorCode + " · " + error.Message);
                    }
                    finally { SetBusy(false); }

                    // Recorded before the next proposal, so its card shows the result while the
                    // rest install.
                    _results[proposal.PrinterName] = outcome;
                    // Máy in được đổi tên khi cài (ví dụ tách 2 máy in) thì ghi kết quả cả theo tên mới.
                    if (!string.Equals(outcome.Printer, proposal.PrinterName, StringComparison.OrdinalIgnoreCase))
                        _results[outcome.Printer] = outcome;
                    _outcomes.Add(outcome);
                    Log((outcome.Ok ? "✓ " : "✗ ") + outcome.Printer + ": " + outcome.Detail);
                }
            }
            finally
            {
                // Runs even when the loop threw, so the running flag and current proposal are
                // always cleared and driver-signature notes are logged.
                _installingNow = null;
                _installRunning = false;
                foreach (var note in _machine.TakePublisherNotes())
                    Log("Chữ ký driver: " + note);
            }

            // Tự đặt máy in mặc định chỉ khi máy tính chưa có máy in thật nào — khách dùng máy khác làm mặc định thì không đụng tới.
            var installedNow = _results.Values.Where(o => o.Ok && o.IsPrinter)
                .Select(o => o.Printer).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Considers every printer installed successfully in this round, not only this list.
            await AutoDefaultAsync(installedNow).ConfigureAwait(false);

            // Successful proposals leave the plan; failed ones stay for a retry.
            _plan = _plan.Where(p => !_results.TryGetValue(p.PrinterName, out var o) || !o.Ok).ToList();
            // Opens the 15-second window in which `DeviceChangedAsync` ignores events.
            _quietUntil = DateTime.UtcNow.AddSeconds(15);
            // Health and installed printers are read again so the cards reflect the new queues.
            _health = await ReadHealthAsync().ConfigureAwait(false);
            await RefreshInstalledAsync().ConfigureAwait(false);

            // After cancellation the screen is left to `RunAsync`'s done screen.
            if (_session.IsCancellationRequested) return;
            ShowIdle();
            // Rescans only when not stopped and when a cable driver or vendor installer succeeded;
            // these outcomes are not printers and can make new printers appear.
            if (!_stopRequested)
            {
                // Driver cáp hoặc bộ cài của hãng vừa cài có thể làm hiện ra máy in mới.
                if (_results.Values.Any(o => o.Ok && !o.IsPrinter))
                {
                    Log("Đã cài driver cáp / bộ cài của hãng — tự quét lại để thêm máy in.");
                    await ScanAsync(quick: true).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Tự đặt máy in mặc định khi cài xong máy in đầu tiên trên máy tính khách.
        /// Chỉ đặt khi máy tính chưa có máy in thật nào — đã có máy in đang làm mặc định thì không đụng tới.
        /// </summary>
        private async Task AutoDefaultAsync(List<string> installedNow)
        {
            // Nothing installed, nothing to make default.
            if (installedNow.Count == 0) return;
            try
            {
                var current = await _machine.ReadDefaultPrinterAsync().ConfigureAwait(false);
                // `ShouldTakeDefault` decides from the current default; when it says no, the
                // customer's choice is kept and only logged.
                if (!PrintSetup.ShouldTakeDefault(current))
                {
                    Log("Máy in mặc định giữ nguyên: " + current + ".");
                    return;
                }
                // Candidates are passed without driver names.
                var pick = PrintSetup.DefaultCandidate(installedNow.Select(n => (n, (string)null)));
                // No suitable candidate leaves the default unchanged.
                if (pick == null) return;
                await _machine.SetDefaultPrinterAsync(pick).ConfigureAwait(false);
                _madeDefault = pick;
                Log("Tự đặt máy in mặc định: " + pick + " (trước đó: " + (current ?? "không có") + ").");
            }
            catch (Exception error)
            {
                // Đặt mặc định hỏng cũng không làm hỏng phần máy in đã cài — chỉ ghi lại để nhân viên hỗ trợ biết.
                Log("Không tự đặt được máy in mặc định: " + error.Message);
            }
        }

        /// <summary>
        /// Performs one proposal. Vendor installers and cable drivers return early; printers get
        /// their driver from an .inf, the cloud or Windows, are added on their port, then get paper
        /// setup and a sample.
        /// </summary>
        private async Task<AgentSetupOutcome> DoAsync(SetupProposal proposal)
        {
            // The installer runs until it closes. Any exit code counts as success, and the
            // follow-up rescan shows whether a printer appeared.
            if (proposal.Kind == SetupKind.VendorInstaller)
            {
                Status("Đang chờ bộ cài của hãng đóng lại. Hãy làm theo hướng dẫn trên cửa sổ của bộ cài.");
                var code = await _machine.RunVendorInstallerAsync(proposal.InstallerPath).ConfigureAwait(false);
                Log("Đã chạy bộ cài của hãng · mã thoát " + code);
                return new AgentSetupOutcome(proposal.PrinterName, true, "Đã chạy bộ cài (mã " + code + "). App tự tìm lại máy in vừa có driver.", false);
            }

            var rebootNote = string.Empty;
            // A local .inf is loaded first, whatever the proposal kind.
            if (proposal.InfPath != null)
            {
                var installed = await _machine.InstallDriverInfAsync(proposal.InfPath).ConfigureAwait(false);
                Log("Đã nạp driver từ tệp .inf · mã " + installed["exitCode"]?.ToString());
                if (installed["rebootRequired"]?.Type == JTokenType.Boolean && (bool)installed["rebootRequired"])
                    rebootNote = RestartNote;
            }

            // Cable drivers create no printer; `IsPrinter` false makes `InstallListAsync` rescan
            // for the new COM port.
            if (proposal.Kind == SetupKind.SerialDriver)
            {
                return new AgentSetupOutcome(proposal.PrinterName, true, "Đã cài driver cáp." + rebootNote + " App tự tìm máy in hoá đơn trên cổng COM mới.", false);
            }

            // The proposal's driver name is the fallback; a cloud install may report the real
            // name.
            var driverName = proposal.Driver!.Driver;
            if (proposal.DriverSource == "cloud" && proposal.Cloud != null)
            {
                JObject installed = null;
                Status(proposal.Cloud.Download != null
                    ? "Đang tải driver từ trang của hãng " + proposal.Cloud.Vendor + " (" + Megabytes(proposal.Cloud.SizeBytes) + ") và cài…"
                    : "Đang tải driver từ kho Support Hub (" + Megabytes(proposal.Cloud.SizeBytes) + ") và cài…");
                // When the cloud install fails with code 259, `installed` stays null and the
                // printer is added with the proposal's driver name.
                try { installed = await _machine.FetchAndInstallAsync(proposal.Cloud).ConfigureAwait(false); }
                catch (CommandException error) when (error.ErrorCode == "DRIVER_INSTALL_FAILED"
                    && error.Message.Contains("(mã 259)"))
                {
                    // 259 = driver đã nằm sẵn trong Windows.
                    Log("Gói " + proposal.Cloud.PackageId + ": driver đã nạp vào Windows (mã 259) — thêm máy in theo tên driver.");
                }
                if (installed != null)
                {
                    Log("Đã tải và cài gói " + proposal.Cloud.PackageId + " (" + proposal.Cloud.DisplayName + ").");
                    // An explicit `installed: false` is turned into an install failure with the
                    // tool's note, or a generic message if none.
                    if (installed["installed"]?.Type == JTokenType.Boolean && !(bool)installed["installed"])
                        throw new CommandException(installed["note"]?.ToString() ?? "Không cài được driver từ kho.", "DRIVER_INSTALL_FAILED");
                    if (installed["rebootRequired"]?.Type == JTokenType.Boolean && (bool)installed["rebootRequired"])
                        rebootNote = RestartNote;
                    // A driver name reported by the install replaces the proposal's name, which
                    // may differ from the name Windows registered.
                    if (installed["driverName"]?.Type == JTokenType.String)
                        driverName = (string)installed["driverName"];
                }
            }

            // The COM port is enabled before the printer is added on it.
            if (proposal.Connection == "com") // Cáp USB-COM: bật cổng trước khi thêm máy in.
                await _machine.EnsureComPortAsync(proposal.PortName!).ConfigureAwait(false);

            Status("Đang thêm máy in…");
            // The port address is passed for network ports; the result tells whether the queue
            // already existed.
            var result = await _machine.AddPrinterAsync(proposal.PrinterName, proposal.PortName!, driverName, proposal.PortAddress).ConfigureAwait(false);
            var alreadyPresent = result["alreadyPresent"]?.Type == JTokenType.Boolean && (bool)result["alreadyPresent"];

            Log("Đã cài: " + proposal.PrinterName + " · " + driverName + " · " + proposal.PortName);
            // Example: a new printer with a vendor-hosted driver gives "Đã cài xong (driver tải từ
            // trang của hãng X)." plus the restart note if one is due.
            var detail = (alreadyPresent ? "Đã có sẵn trên máy." : "Đã cài xong") +
                         (proposal.DriverSource != "cloud" ? "." : proposal.Cloud?.Download != null
                             ? " (driver tải từ trang của hãng " + proposal.Cloud.Vendor + ")."
                             : " (driver từ kho Support Hub).") + rebootNote;

            // Khi cần khởi động lại, máy in chưa in được tờ mẫu — chưa đặt khổ giấy.
            var printer = proposal.PrinterName;
            // Paper setup needs a printer that can print now, so it is skipped when a restart is
            // pending or the session has ended.
            if (rebootNote.Length == 0 && !_session.IsCancellationRequested)
            {
                // Busy is dropped while the customer answers paper questions and restored
                // afterwards only if it was set.
                var wasBusy = _busy;
                SetBusy(false);
                try
                {
                    var paper = await SetupPaperAsync(proposal.PrinterName, driverName).ConfigureAwait(false);
                    // Paper setup may rename the queue (dual pair), so the outcome names the queue
                    // that now exists.
                    printer = paper.Printer;
                    detail += " " + paper.Detail;
                }
                catch (CommandException error)
                {
                    // Paper or sample failures do not fail the install; they are added to the
                    // detail.
                    detail += " Chưa đặt khổ / in mẫu được: " + error.Message;
                    Log("Khổ giấy lỗi: " + proposal.PrinterName + " · " + error.Message);
                }
                finally { if (wasBusy) SetBusy(true); }
            }
            // Outcomes from this path are printers, so they count for the automatic default and
            // the done screen.
            return new AgentSetupOutcome(printer, true, detail, true);
        }

        /// <summary>
        /// Binary megabytes: 5,242,880 bytes gives "5.0 MB", while 15,728,640 gives "15 MB". Sizes
        /// under 10 MB keep one decimal, and the separator follows the current culture.
        /// </summary>
        private static string Megabytes(long bytes)
        {
            var mb = bytes / 1048576.0;
            return mb.ToString(bytes < 10485760 ? "0.0" : "0") + " MB";
        }

        /// <summary>Mỗi hãng một tệp ghi nhớ riêng trong thư mục trạng thái.</summary>
        private string VendorTermsFile(string vendor)
        {
            // Only ASCII letters and digits survive after lower-casing, e.g. "Acme Co." gives
            // "acmeco". A name with none of them falls back to "hang".
            var safe = new string(vendor.ToLowerInvariant().Where(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9').ToArray());
            return System.IO.Path.Combine(_stateFolder, "dieu-khoan-" + (safe.Length == 0 ? "hang" : safe));
        }

        /// <summary>
        /// Đã đồng ý trên máy tính này thì không hỏi lại (chỉ một lần trên mỗi máy).
        /// </summary>
        private async Task<bool> AcceptVendorTermsAsync(CloudMatch match, string printerName)
        {
            // Asks once per vendor per computer; the marker file's existence is the memory.
            var vendor = match.Vendor;
            var remembered = VendorTermsFile(vendor);
            // A failing existence check is ignored and the question is asked.
            try { if (System.IO.File.Exists(remembered)) return true; } catch (Exception) { }

            // The terms option appears only when a URL is known, which shifts the decline option
            // to index 1 or 2; `safe` always points at the last option, decline.
            var options = new List<string> { "Đồng ý và cài" };
            var terms = match.Download?.TermsUrl;
            if (terms != null) options.Add("Xem thoả thuận của " + vendor);
            options.Add("Không cài máy này");

            // Loops so the customer can open the terms and then answer on the same dialog.
            while (!_session.IsCancellationRequested)
            {
                var answer = await AskAsync(
                    "Điều khoản của hãng " + vendor,
                    "Driver cho " + printerName + " do hãng " + vendor + " cung cấp. Hãng không cho bên khác phát lại, nên app sẽ tải driver thẳng từ trang của " + vendor + " rồi cài.\n\nKhi bấm \"Đồng ý và cài\", anh/chị chấp nhận thoả thuận giấy phép phần mềm của " + vendor + ". App chỉ hỏi câu này một lần trên máy tính này.",
                    options, safe: options.Count - 1).ConfigureAwait(false);
                // Index 0 is always "accept and install".
                if (answer == 0)
                {
                    Log("Khách đồng ý điều khoản của hãng " + vendor + " (" + printerName + ").");
                    // Ghi nhớ chỉ là tiện ích: không ghi được thì lần sau hỏi lại, không làm hỏng việc cài.
                    try { System.IO.Directory.CreateDirectory(_stateFolder); System.IO.File.WriteAllText(remembered, System.DateTime.UtcNow.ToString("o") + " " + (terms ?? string.Empty)); }
                    catch (Exception) { }
                    return true;
                }
                // Mở thoả thuận rồi hỏi lại — khách đọc xong có thể bấm đồng ý ngay trên hộp thoại.
                if (terms != null && answer == 1) _host.OpenUrl(terms);
                else return false;
            }
            // Reached only when the session ends while the question loop is running.
            return false;
        }

        /// <summary>
        /// Picks the paper flow by printer use: test page for office, receipt sample, label layout,
        /// or a question for dual printers. It returns the queue that ends up used together with a
        /// text for the outcome.
        /// </summary>
        private async Task<PaperOutcome> SetupPaperAsync(string printer, string driverName)
        {
            // Remembered so the paper gates in the label and receipt flows pick the right loading
            // guide.
            _paperDriver = driverName;
            var use = PrintSetup.UseOf(printer, driverName);
            // Office printers get a Windows test page; no paper questions.
            if (use == PrinterUse.Office)
            {
                Status("Đang in trang thử…");
                await _machine.PrintTestPageAsync(printer).ConfigureAwait(false);
                Log("In thử: " + printer + " · máy in đã nhận lệnh.");
                return new PaperOutcome(printer, "Đã in trang thử — xem máy in đã ra giấy chưa.");
            }

            // Đọc khổ ở đây để nhận ra máy in 2-trong-1 mà đề nghị in cả tem lẫn hóa đơn.
            var extent = new PrinterExtent();
            try
            {
                var listed = await _machine.ListPaperSizesAsync(printer).ConfigureAwait(false);
                // Failure leaves the default empty extent, and later lists fall back to every
                // layout.
                extent = PrinterExtent.From(listed["extent"]);
            }
            catch (CommandException error)
            {
                Log("Không đọc được khổ giấy của " + printer + ": " + error.Message);
            }

            // Example: an unknown printer whose name, driver and extent do not look dual is
            // treated as a label printer. An unknown dual-looking one falls through to the
            // question below.
            if (use == PrinterUse.Unknown && !PrintSetup.IsDual(printer + " " + driverName, extent)) use = PrinterUse.Label;
            // Plain receipt printers skip the roll question, since no dual extent is passed.
            if (use == PrinterUse.Receipt)
                return new PaperOutcome(printer, await ReceiptSampleAsync(printer, dualExtent: null).ConfigureAwait(false));
            if (use == PrinterUse.Label)
                return new PaperOutcome(printer, await LabelPaperAsync(printer, extent).ConfigureAwait(false));

            // Answer index 0 means labels, 1 receipts, 2 both; any other result means skipped.
            var what = await AskAsync("Máy in " + printer,
                "Máy này in được cả tem mã vạch và hóa đơn. Anh/chị dùng máy để làm gì?",
                new[] { "In tem mã vạch", "In hóa đơn", "Cả hai (tạo 2 máy in)" }).ConfigureAwait(false);

            if (what == 0)
                return new PaperOutcome(printer, await LabelPaperAsync(printer, extent).ConfigureAwait(false));
            // Example: when "<name> - In hóa đơn" already exists as a pair's receipt queue, the
            // receipt sample and roll setting go to that queue instead of the main one.
            if (what == 1)
            {
                // Máy đã tách thành 2 máy in thì in hóa đơn mẫu trên máy in hóa đơn.
                var (_, pairReceipt) = PrintSetup.DualQueueNames(printer);
                var target = _installed.Any(p => string.Equals(p.ReceiptQueue, pairReceipt, StringComparison.OrdinalIgnoreCase))
                    ? pairReceipt : printer;
                return new PaperOutcome(target, await ReceiptSampleAsync(target, extent).ConfigureAwait(false));
            }
            if (what != 2) return new PaperOutcome(printer, "Chưa đặt khổ giấy (anh/chị bỏ qua).");

            // `DualQueueNames` gives the label queue name and the receipt queue name.
            var (labelName, receiptName) = PrintSetup.DualQueueNames(printer);
            SetBusy(true, detail: "Đang tạo 2 máy in: \"" + labelName + "\" và \"" + receiptName + "\"…");
            try
            {
                // Rename is skipped when the printer already carries the label name.
                if (!string.Equals(printer, labelName, StringComparison.Ordinal))
                    await _machine.RenamePrinterAsync(printer, labelName).ConfigureAwait(false);
                // The receipt queue is a copy of the renamed label queue.
                await _machine.DuplicatePrinterAsync(labelName, receiptName).ConfigureAwait(false);
            }
            finally { SetBusy(false); }
            Log("Tạo 2 máy in: " + labelName + " · " + receiptName);

            // Both queues get their own paper setup; the label queue is reported as the outcome's
            // printer.
            var label = await LabelPaperAsync(labelName, extent).ConfigureAwait(false);
            var receipt = await ReceiptSampleAsync(receiptName, extent).ConfigureAwait(false);
            return new PaperOutcome(labelName,
                "Đã tạo 2 máy in — trên phần mềm bán hàng chọn \"" + receiptName + "\" để in hóa đơn và \"" + labelName + "\" để in mã vạch. Tem: " + label + " Hóa đơn: " + receipt);
        }

        // ---- Khổ giấy (tem mã vạch / hóa đơn) ----

        /// <summary>
        /// Hỏi khổ tem rồi đặt cho máy in và in tem mẫu trên <paramref name="printer"/>.
        /// Khách báo chưa vừa thì hỏi khổ khác, tối đa 3 lần.
        /// </summary>
        private async Task<string> LabelPaperAsync(string printer, PrinterExtent extent)
        {
            // Splits the known layouts into those that fit the printer's maximum width and those
            // that are too wide.
            var (fits, tooWide) = PrintSetup.LayoutsFor(extent);
            // An empty fit list (unknown width) falls back to every label layout.
            if (fits.Count == 0) fits = PrintSetup.LabelLayouts.ToList(); // không đọc được khổ tối đa thì đưa hết.

            // Too-wide layouts are named only when the maximum width is known.
            var note = tooWide.Count > 0 && extent.MaxWidthMm != null
                ? "\n\n(Máy này khổ tối đa " + extent.MaxWidthMm.Value.ToString("0") + " mm nên không in được " + string.Join(", ", tooWide.Select(l => "giấy " + l.Across + " tem")) + ".)"
                : string.Empty;

            // Each attempt is a new layout choice; only the "choose another size" answer starts
            // another attempt.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var pick = await AskAsync("Khổ tem — " + printer,
                    "Cuộn giấy tem của anh/chị có mấy con tem trên một hàng?" + note,
                    fits.Select(l => l.Button).ToList()).ConfigureAwait(false);
                // A skipped question leaves the paper size unset.
                if (pick < 0) return "Chưa đặt khổ tem (anh/chị bỏ qua).";

                var layout = fits[pick];
                // A one-across layout needs the exact label size, asked next.
                if (layout.Across == 1)
                {
                    // Khách biết rõ mình dùng cỡ gì — cho chọn hoặc nhập thẳng cỡ một tem.
                    var single = await AskSingleLabelAsync(printer, extent).ConfigureAwait(false);
                    if (single == null) return "Chưa đặt khổ tem (anh/chị bỏ qua).";
                    layout = single;
                }

                SetBusy(true, detail: "Đang đặt " + layout.Describe + " cho \"" + printer + "\" và in tem mẫu…");
                // Label paper is set with gap media, no margin, and the queue's remembered
                // orientation.
                try { await _machine.SetPaperSizeAsync(printer, layout.Token, "gaps", null, _orientations.Get(printer)).ConfigureAwait(false); }
                finally { SetBusy(false); }

                // Counts paper-help rounds for this layout.
                var tries = 0;
                int ok;
                while (true)
                {
                    // Guides loading first when the printer already reports no paper or an open
                    // cover.
                    await PaperGateAsync(printer, _paperDriver).ConfigureAwait(false);
                    await _machine.PrintSampleAsync(printer, "label", layout.Across).ConfigureAwait(false);
                    // Remembered so `PrintCheckAsync` can reprint the same label sample later.
                    _samples[printer] = ("label", layout.Across);
                    Log("Khổ tem: " + printer + " · " + layout.Describe + " · đã in " + layout.Across + " tem mẫu");
                    ok = await AskAsync("Tem mẫu — " + printer,
                        "Máy vừa in " + (layout.Across == 1 ? "1 tem mẫu" : "1 hàng " + layout.Across + " tem mẫu") + " (tên hàng, giá, mã vạch). Tem in ra có nằm gọn trong từng con tem không?\n\n" + FeedHint,
                        new[] { "Vừa rồi", "Không ra giấy", "Chưa vừa — chọn khổ khác" }).ConfigureAwait(false);
                    // Only "no paper" (index 1) repeats the loop: tries 0 and 1 each get a help
                    // round, and at tries 2 the loop ends, so at most three samples are printed
                    // per layout.
                    if (ok != 1 || tries >= 2 || _session.IsCancellationRequested) break;
                    await PaperHelpAsync(printer, _paperDriver, "Tờ mẫu chưa ra giấy", printerSaidSo: false).ConfigureAwait(false);
                    tries++;
                }
                // Still no paper after the help rounds.
                if (ok == 1) return "Đã cài driver, nhưng tờ mẫu chưa ra giấy — kiểm tra lại giấy rồi bấm In thử.";
                // Any answer other than "choose another" ends here; skipped counts as set but
                // unconfirmed.
                if (ok != 2) return "Đặt " + layout.Describe + ", đã in tem mẫu." + (ok == 0 ? " Anh/chị xác nhận tem vừa." : string.Empty);
            }
            // Three layouts were rejected.
            return "Đã thử 3 khổ tem nhưng chưa vừa — nhân viên hỗ trợ đang thấy nhật ký và sẽ giúp tiếp.";
        }

        /// <summary>
        /// Cỡ 1 tem của khách. Thẻ chọn cỡ xếp theo cỡ phổ biến rồi mới có "Cỡ khác…" nhập thẳng rộng × cao.
        /// Hỏi lại khi nhập sai (không phải hai số, vượt khổ tối đa của máy), tối đa 3 lần.
        /// </summary>
        private async Task<LabelLayout> AskSingleLabelAsync(string printer, PrinterExtent extent)
        {
            // Standard single-label sizes that fit the printer; when none fit, every standard size
            // is offered.
            var sizes = PrintSetup.SingleLabelsFor(extent);
            if (sizes.Count == 0) sizes = PrintSetup.SingleLabelSizes.Select(s => PrintSetup.SingleLabel(s.Width, s.Height)).ToList();
            var options = sizes.Select(s => s.Button).Concat(new[] { "Cỡ khác…" }).ToList();
            var pick = await AskAsync("Cỡ tem — " + printer,
                "Mỗi con tem cỡ bao nhiêu (rộng × cao)? Xem trên hộp/cuộn giấy, hoặc đo một con tem bằng thước.",
                options).ConfigureAwait(false);
            // Skipped gives null, and the caller leaves the paper size unset.
            if (pick < 0) return null;
            // A standard size was picked; the index past the sizes is "Cỡ khác…".
            if (pick < sizes.Count) return sizes[pick];

            for (var attempt = 0; attempt < 3; attempt++)
            {
                var text = await AskTextAsync(
                    "Cỡ tem khác — " + printer,
                    "Nhập rộng × cao của một con tem, tính bằng mm, ví dụ 40x30 hoặc 58x40. Rộng từ " + PrintSetup.MinLabelWidthMm + " đến " + PrintSetup.MaxLabelWidthMm + " mm" +
                        (extent.MaxWidthMm == null ? string.Empty : " (máy này tối đa " + extent.MaxWidthMm.Value.ToString("0") + " mm)") + ".",
                    "Cỡ tem (rộng x cao, mm):", "Dùng cỡ này").ConfigureAwait(false);
                // Back or empty input gives null, so the label flow reports the size as skipped.
                if (text == null) return null;

                var size = PrintSetup.ParseLabelSize(text);
                // Half a millimetre of tolerance: with an 80 mm maximum, 80.4 is accepted and 81
                // is rejected. An unknown maximum accepts any parsed size.
                if (size is { } s && (extent.MaxWidthMm == null || s.Width <= extent.MaxWidthMm.Value + 0.5))
                {
                    Log("Cỡ tem khách nhập: " + text + " → " + s.Width + " × " + s.Height + " mm");
                    return PrintSetup.SingleLabel(s.Width, s.Height);
                }
                // The rejection names the width only when parsing worked, i.e. when the size was
                // too wide.
                await InformAsync("\"" + text + "\" chưa đúng. Nhập hai số rộng và cao (mm), ví dụ 40x30" +
                    (size == null ? string.Empty : "; máy này không in được tem rộng " + size.Value.Width + " mm") + ".").ConfigureAwait(false);
            }
            return null;
        }

        /// <summary>
        /// In hóa đơn mẫu trên <paramref name="printer"/>. Máy vừa in tem vừa in hóa đơn
        /// (<paramref name="dualExtent"/> != null) thì hỏi và đặt khổ cuộn giấy trước, tối đa 3 lần.
        /// </summary>
        private async Task<string> ReceiptSampleAsync(string printer, PrinterExtent dualExtent)
        {
            // Repeats only for dual printers whose customer asks for another roll.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var describe = "giấy hóa đơn";

                // Dual printers first need their roll size set; plain receipt printers keep the
                // driver's paper.
                if (dualExtent != null)
                {
                    // Rolls that fit the printer; when none fit, every receipt roll is offered.
                    var rolls = PrintSetup.RollsFor(dualExtent);
                    if (rolls.Count == 0) rolls = PrintSetup.ReceiptRolls.ToList();
                    var pick = await AskAsync("Khổ hóa đơn — " + printer,
                        "Cuộn giấy hóa đơn của anh/chị là loại nào?",
                        rolls.Select(r => r.Button).ToList()).ConfigureAwait(false);
                    if (pick < 0) return "Chưa đặt khổ hóa đơn (anh/chị bỏ qua).";

                    SetBusy(true, detail: "Đang đặt " + rolls[pick].Describe + " cho \"" + printer + "\"…");
                    // The receipt roll is set with the dual receipt media, receipt margins and the
                    // queue's remembered orientation.
                    try { await _machine.SetPaperSizeAsync(printer, rolls[pick].Token, PrintSetup.DualReceiptMedia, PrintSetup.ReceiptMarginInches, _orientations.Get(printer)).ConfigureAwait(false); }
                    finally { SetBusy(false); }
                    describe = rolls[pick].Describe;
                }

                var tries = 0;
                int ok;
                while (true)
                {
                    await PaperGateAsync(printer, _paperDriver).ConfigureAwait(false);
                    await _machine.PrintSampleAsync(printer, "receipt", 1).ConfigureAwait(false);
                    _samples[printer] = ("receipt", 1);
                    Log("Hóa đơn mẫu: " + printer + " · " + describe);
                    // The third option means "choose another roll" on dual printers and "printed
                    // but wrong" on plain ones.
                    ok = await AskAsync("Hóa đơn mẫu — " + printer,
                        "Máy vừa in một hóa đơn mẫu (tên cửa hàng, 3 món, tổng tiền). Chữ có rõ, đủ chiều ngang giấy, không bị cắt không?",
                        new[] { "Ổn rồi", "Không ra giấy", dualExtent != null ? "Chưa ổn — chọn khổ khác" : "Ra giấy nhưng mất chữ hoặc lệch" }).ConfigureAwait(false);
                    // Only "no paper" (index 1) repeats the loop, with at most two help rounds per
                    // attempt.
                    if (ok != 1 || tries >= 2 || _session.IsCancellationRequested) break;
                    await PaperHelpAsync(printer, _paperDriver, "Tờ mẫu chưa ra giấy", printerSaidSo: false).ConfigureAwait(false);
                    tries++;
                }
                if (ok == 1) return "Đã cài driver, nhưng tờ mẫu chưa ra giấy — kiểm tra lại giấy rồi bấm In thử.";
                // Answers other than index 2 end here; a confirmed answer adds the customer's
                // confirmation.
                if (ok != 2) return "Đã in hóa đơn mẫu" + (dualExtent != null ? " (" + describe + ")" : string.Empty) + "." + (ok == 0 ? " Anh/chị xác nhận ổn." : string.Empty);
                // Plain receipt printers cannot change roll, so a bad print points the customer to
                // the model choice.
                if (dualExtent == null)
                    return "Hóa đơn mẫu chưa ổn — nếu tem dưới đáy máy ghi model khác, bấm vào máy in → \"Chọn đúng model theo tem dán trên máy\"; nhân viên hỗ trợ cũng đang thấy kết quả này.";
            }
            // Three rolls were rejected on a dual printer.
            return "Đã thử 3 khổ hóa đơn nhưng chưa ổn — nhân viên hỗ trợ đang thấy nhật ký và sẽ giúp tiếp.";
        }

        /// <summary>
        /// Máy in có còn giấy không — hỏi thẳng máy in mạng, không được thì đọc tình trạng hàng in của driver.
        /// </summary>
        private async Task<PaperState?> ReadPaperAsync(string printer)
        {
            // Máy in mạng: hỏi thẳng máy in trước.
            var address = _plan.FirstOrDefault(p => p.Connection == "lan"
                && string.Equals(p.PrinterName, printer, StringComparison.OrdinalIgnoreCase))?.Address
                ?? IpOfQueue(printer);
            // A LAN printer's own report wins; a null report falls back to the queue status below.
            if (address != null) { var reported = await _machine.ReadPaperStateAsync(address).ConfigureAwait(false); if (reported != null) return reported; }

            // Máy trên cáp, hoặc máy mạng chưa trả lời — hỏi driver qua tình trạng hàng in.
            var status = await ReadQueueStatusAsync(printer).ConfigureAwait(false);
            // No status means unknown; the caller then neither guides nor waits.
            if (status == null) return null;
            const int doorOpen = 4194304; // PRINTER_STATUS_DOOR_OPEN 0x00400000
            // An open cover is reported before the no-paper check.
            if ((status.Value & doorOpen) != 0) return PaperState.CoverOpen;
            return PaperLoadGuide.SaysNoPaper(status.Value) ? PaperState.Out : (PaperState?)null;
        }

        /// <summary>
        /// IP of the installed printer owning this queue, read from an "IP_" port name; other ports
        /// give null.
        /// </summary>
        private string IpOfQueue(string printer)
        {
            var port = _installed.FirstOrDefault(p => p.Queues.Contains(printer, StringComparer.OrdinalIgnoreCase))?.Port ?? string.Empty;
            return port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) ? NetworkAddress.Normalize(port.Substring(3)) : null;
        }

        /// <summary>Tình trạng hàng in theo driver — lỗi đọc thì trả về null.</summary>
        private async Task<int?> ReadQueueStatusAsync(string printer)
        {
            // Reads health without a rescan, for this queue's status bits. Any error, or an
            // unknown queue, gives null.
            try { return (await _machine.ReadPrinterHealthAsync(false).ConfigureAwait(false)).Queues.FirstOrDefault(q => string.Equals(q.Name, printer, StringComparison.OrdinalIgnoreCase))?.Status; }
            catch (Exception) { return null; }
        }

        /// <summary>Trước khi in tờ mẫu: hết giấy hoặc mở nắp thì hướng dẫn lắp giấy trước.</summary>
        private async Task PaperGateAsync(string printer, string driverName)
        {
            // Only a definite no-paper or open-cover state stops printing for the guide; an
            // unknown state prints right away.
            var state = await ReadPaperAsync(printer).ConfigureAwait(false);
            if (state == PaperState.Out || state == PaperState.CoverOpen)
                await PaperHelpAsync(printer, driverName, state == PaperState.CoverOpen ? "Máy in đang mở nắp" : "Máy in báo hết giấy", printerSaidSo: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Gắn cách lắp giấy vào thẻ máy in, rồi chờ khách bấm “Đã lắp giấy” hoặc tới khi máy in báo đã có giấy.
        /// Trong lúc chờ app nhường giao diện cho khách xem.
        /// </summary>
        private async Task PaperHelpAsync(string printer, string driverName, string reason, bool printerSaidSo)
        {
            // The loading guide kind comes from the printer and driver.
            var kind = PaperLoadGuide.KindOf(printer, driverName);
            // An unrecognised type gets the receipt drop-in instructions.
            if (kind == PaperLoadKind.None) kind = PaperLoadKind.ReceiptDropIn; // Không rõ loại máy thì dùng cách lắp giấy hóa đơn.
            // Three instruction texts: label with ribbon, receipt drop-in, and label without
            // ribbon. The closing line tells whether the app waits for the printer or for the
            // button.
            var text = (kind == PaperLoadKind.LabelRibbon
                    ? "Mở nắp, lắp cuộn mực trước, rồi đặt cuộn tem (mặt tem ngửa lên), kẹp hai thanh chặn, luồn giấy dưới đầu in, đóng nắp và bấm FEED."
                    : kind == PaperLoadKind.ReceiptDropIn
                    ? "Mở nắp, thả cuộn giấy vào (đầu giấy ra từ phía dưới cuộn, hướng ra trước), kéo giấy ra 2–3 cm rồi đóng nắp tới khi nghe tiếng tách."
                    : "Mở nắp, đặt cuộn tem lên trục (mặt tem ngửa lên), kẹp hai thanh chặn sát cuộn, luồn giấy dưới đầu in, đóng nắp rồi bấm FEED.")
                + "\n\n" + (printerSaidSo ? "Lắp xong, app tự nhận và in lại tờ mẫu." : "Lắp xong, bấm \"Đã lắp giấy\" để in lại tờ mẫu.");

            // Published before the redraw, so the printer's card shows the guide and the "Đã lắp
            // giấy" button.
            _guide = (printer, kind, reason, text);
            // A fresh completion per guide; the button, Stop and cancellation complete it.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _guideDone = done;
            Log("Hướng dẫn lắp giấy: " + printer + " · " + reason);

            // Busy is dropped so the customer can use the card, and restored only if it was set.
            var wasBusy = _busy;
            SetBusy(false);
            Redraw();
            // Starts true when the printer itself reported the problem, so a later OK status alone
            // counts as paper just loaded.
            var sawNoPaper = printerSaidSo;
            // Polls the paper state every 3 seconds until the button is pressed, paper is detected
            // or the session ends.
            while (!done.Task.IsCompleted && !_session.IsCancellationRequested)
            {
                // The button, Stop or cancellation won the race against the delay.
                if (ReferenceEquals(await Task.WhenAny(done.Task, Task.Delay(3000)).ConfigureAwait(false), done.Task)) break;
                var state = await ReadPaperAsync(printer).ConfigureAwait(false);
                // An empty or open reading during the wait arms detection for a later OK reading.
                if (state == PaperState.Out || state == PaperState.CoverOpen) sawNoPaper = true;
                // Gets whether no paper was seen and whether paper now reads OK or near end; a
                // true result ends the wait without the button.
                if (PaperLoadGuide.PaperJustLoaded(sawNoPaper, state == PaperState.Ok || state == PaperState.NearEnd))
                { Log("Máy báo đã có giấy: " + printer + "."); break; }
            }

            // The guide is removed and the cards are redrawn with their normal actions.
            _guide = null;
            _guideDone = null;
            Redraw();
            if (wasBusy) SetBusy(true);
        }

        // ---- Thao tác trên một máy cụ thể ----

        private async Task ProposalOptionsAsync(SetupProposal p)
        {
            // A proposal already installed this round opens nothing.
            if (_results.TryGetValue(p.PrinterName, out var done) && done.Ok) return;

            // Menu built from the proposal's state; every menu ends with "Quay lại" (back).
            var actions = new List<(string Text, Func<Task> Run)>();
            if (p.Kind == SetupKind.VendorInstaller)
                actions.Add(("Mở bộ cài", () => RunVendorInstallerAsync(p)));
            else if (p.State == SetupState.Ready)
                actions.Add(("Cài máy này", () => InstallListAsync(new List<SetupProposal> { p })));
            // Offered only when the cloud matched more than one package to choose from.
            if ((p.Cloud?.Choices.Count ?? 0) > 0)
                actions.Add(("Chọn đúng model theo tem dán trên máy", async () =>
                {
                    // The index is taken before `ChangeModelAsync` replaces the entry, so the
                    // replacement can be found at the same position.
                    var index = _plan.IndexOf(p);
                    await ChangeModelAsync(p).ConfigureAwait(false);
                    var current = index >= 0 && index < _plan.Count ? _plan[index] : null;
                    // Only a real replacement that is Ready is installed; an unchanged choice
                    // installs nothing.
                    if (current != null && !ReferenceEquals(current, p) && current.State == SetupState.Ready)
                        await InstallListAsync(new List<SetupProposal> { current }).ConfigureAwait(false);
                }));
            // A driver folder helps only proposals that need or approximate a driver.
            if (p.State == SetupState.NeedsDriver || p.State == SetupState.Ready)
                actions.Add(("Có đĩa hoặc USB driver của hãng — chọn thư mục", PickFolderAsync));
            if (p.State == SetupState.NeedsPort)
                actions.Add(("Quét lại", () => ScanAsync(quick: true)));
            actions.Add(("Quay lại", () => Task.CompletedTask));

            // Explains the card's state, or names the driver that would be used.
            var detail = p.State == SetupState.NeedsDriver ? "App đã ghi lại tên máy để bổ sung driver."
                : p.State == SetupState.NeedsPort ? "Rút cáp USB của máy in ra rồi cắm lại — app tự nhận."
                : p.Driver != null ? "Driver sẽ dùng: " + p.Driver.Driver : null;
            var pick = await AskAsync(p.PrinterName, "Anh/chị muốn làm gì với máy này?",
                actions.Select(a => a.Text).ToList(), detail).ConfigureAwait(false);
            // Skipped leaves everything as it was.
            if (pick < 0) return;
            await actions[pick].Run().ConfigureAwait(false);
            // Redraws the idle screen unless an install list is still running.
            if (!_installRunning) ShowIdle();
        }

        /// <summary>
        /// Chọn đúng model theo tem đáy máy trong các gói kho driver đã khớp.
        /// </summary>
        private async Task ChangeModelAsync(SetupProposal proposal)
        {
            // The proposal must still be in the plan and have cloud matches.
            var index = _plan.IndexOf(proposal);
            if (index < 0 || proposal.Cloud == null) return;

            var choices = proposal.Cloud.Choices;
            // Preselects the package the proposal already uses, or the first choice if it is not
            // listed.
            var current = choices.ToList().FindIndex(c => c.PackageId == proposal.Cloud.PackageId);
            var answer = await AskFullAsync(new AgentAsk(
                "Đổi model — " + proposal.PrinterName,
                "Chọn đúng model in trên tem dán ở đáy hoặc sau máy in. Không rõ thì giữ driver máy in bill chung.",
                new[] { "Dùng model này", "Quay lại" })
            {
                // Shown as a choice list of vendor, model and download size.
                Input = AgentAskInput.Choice,
                Choices = choices.Select(c => c.Vendor + " " + c.Model + " (" + Megabytes(c.SizeBytes) + ")").ToList(),
                Selected = current >= 0 ? current : 0,
            }).ConfigureAwait(false);
            // Only the confirm button with a valid selection changes anything.
            if (answer.Index != 0 || answer.Selected < 0 || answer.Selected >= choices.Count) return;

            var chosen = choices[answer.Selected];
            // Keeping the current package changes nothing when it is a generic receipt match.
            if (chosen.PackageId == proposal.Cloud.PackageId && proposal.Cloud.GenericReceipt != null) return;
            // Builds a new proposal around the chosen package and replaces the old one at the same
            // index.
            var moved = StandaloneSetup.WithCloud(proposal, chosen);
            _plan[index] = moved;
            Log("Đổi model: " + proposal.PrinterName + " → " + moved.PrinterName + " (gói " + chosen.PackageId + ")");
        }

        private async Task RunVendorInstallerAsync(SetupProposal p)
        {
            // "Quay lại" (back, index 1) is the safe option; the installer path is shown as the
            // reason line.
            var pick = await AskAsync("Bộ cài của hãng",
                "App tìm thấy chương trình cài \"" + p.PrinterName + "\" trên ổ đĩa. Chỉ mở nếu anh/chị biết chương trình này đi kèm máy in. Bộ cài của hãng sẽ hiện cửa sổ riêng — làm theo bộ cài đó cho tới khi xong.",
                new[] { "Mở bộ cài", "Quay lại" }, p.InstallerPath, safe: 1).ConfigureAwait(false);
            // Anything but "open" leaves the installer unopened.
            if (pick != 0) return;
            // Runs as a one-item install list, so the rescan after a driver-only outcome follows.
            await InstallListAsync(new List<SetupProposal> { p }).ConfigureAwait(false);
        }

        // ---- Thư mục driver / máy in mới / thêm máy in ----

        private async Task PickFolderAsync()
        {
            var picked = await _host.PickFolderAsync("Chọn thư mục có driver máy in (ví dụ thư mục đã giải nén từ trang web của hãng).")
                .ConfigureAwait(false);
            // A cancelled picker leaves the folder as it was.
            if (picked == null) return;

            // The folder is kept for every later scan in the session.
            _folder = picked;
            await ScanAsync().ConfigureAwait(false);
        }

        private async Task MoreAsync()
        {
            // Fixed search methods; the serial COM entry is added only when hidden onboard
            // proposals exist.
            var actions = new List<(string Text, Func<Task> Run)>
            {
                ("Tìm lại máy in (USB và mạng)", () => ScanAsync()),
                ("Máy in mới cắm dây mạng — tìm tự động", FindFactoryPrinterAsync),
                ("Đã biết địa chỉ IP của máy in — nhập IP", EnterIpAsync),
                ("Có đĩa hoặc USB driver của hãng — chọn thư mục", PickFolderAsync),
            };
            // Choosing it shows the onboard COM cards on the idle screen.
            if (_plan.Any(p => p.Onboard) && !_showOnboard)
                actions.Add(("Máy in hoá đơn cắm cổng COM (cáp serial)", () => { _showOnboard = true; ShowIdle(); return Task.CompletedTask; }));
            actions.Add(("Quay lại", () => Task.CompletedTask));

            var pick = await AskAsync("Thêm máy in",
                "Máy in của anh/chị chưa có trong danh sách? Chọn cách tìm phù hợp.",
                actions.Select(a => a.Text).ToList()).ConfigureAwait(false);
            // A skipped dialog runs nothing.
            if (pick >= 0) await actions[pick].Run().ConfigureAwait(false);
            // Redraws only when the idle screen is current; other screens, such as nothing-found,
            // are kept.
            if (!_installRunning && _redraw == (Action)ShowIdle) ShowIdle();
        }

        // ---- Quản lý máy in đã có ----

        private async Task PrinterOptionsAsync(InstalledPrinter printer)
        {
            // `order` maps each menu position to an action code: print test 1, fix 2, paper 0,
            // reinstall 3, default 4, remove 5, and -1 for back.
            var choices = new List<string> { "In thử", "Máy in không in được — sửa lỗi",
                "Thiết lập khổ giấy và in thử", "Cài lại driver", "Đặt làm máy in mặc định", "Gỡ máy in", "Quay lại" };
            var order = new List<int> { 1, 2, 0, 3, 4, 5, -1 };

            var use = PrintSetup.UseOf(printer.Name, printer.Driver);
            // Label, unknown and dual-pair printers also get "Xoay chiều in" (rotate) at position
            // 3 with code 6, which shifts the later entries down by one.
            if (printer.IsDualPair || use == PrinterUse.Label || use == PrinterUse.Unknown)
            {
                choices.Insert(3, "Xoay chiều in");
                order.Insert(3, 6);
            }

            var note = HealthNote(printer);
            var pick = await AskAsync("Máy in " + printer.Name, "Anh/chị muốn làm gì với máy in này?" +
                (note != null ? "\n\nTình trạng: " + note + "." :
                 printer.Status != 0 ? "\n\nTình trạng: " + printer.StatusText + "." : string.Empty),
                choices, "Driver đang dùng: " + printer.Driver + " · " + InstalledPrinters.PortText(printer.Port))
                .ConfigureAwait(false);
            // Skipped or back runs nothing.
            if (pick < 0 || order[pick] < 0) return;

            var actionCode = order[pick];
            // Title and progress are set directly; actions below call `SetBusy` when they need the
            // indicator.
            _activityTitle = printer.Name;
            _progress = null;
            string report = null;

            try
            {
                switch (actionCode)
                {
                    // Code 0 runs paper setup on the main queue; this may rename the printer into
                    // a dual pair.
                    case 0: report = (await SetupPaperAsync(printer.MainQueue, printer.Driver).ConfigureAwait(false)).Detail; break;
                    // Code 1 prints a test on the main queue, then also on the receipt queue of a
                    // dual pair, and joins both reports.
                    case 1:
                        SetBusy(true);
                        report = await PrintCheckAsync(printer.MainQueue, printer.Driver).ConfigureAwait(false);
                        if (printer.ReceiptQueue != null)
                        {
                            var mainReport = report;
                            var receiptReport = await PrintCheckAsync(printer.ReceiptQueue, printer.Driver).ConfigureAwait(false);
                            report = mainReport + " " + receiptReport;
                        }
                        break;
                    // Code 2 runs the same diagnosis and repair as the card's "Sửa ngay" action.
                    case 2: SetBusy(true); report = await FixPrinterAsync(printer).ConfigureAwait(false); break;
                    case 3: report = await ReinstallDriverAsync(printer).ConfigureAwait(false); break;
                    // Code 4 sets the default; dual pairs first ask which of their two queues.
                    case 4:
                    {
                        var queue = printer.MainQueue;
                        if (printer.IsDualPair)
                        {
                            var which = await AskAsync("Máy in mặc định", "Đặt máy nào làm mặc định?",
                                new[] { printer.LabelQueue, printer.ReceiptQueue }).ConfigureAwait(false);
                            // This return skips the report and refresh but still clears busy
                            // through the `finally`.
                            if (which < 0) return;
                            queue = which == 0 ? printer.LabelQueue : printer.ReceiptQueue;
                        }
                        SetBusy(true);
                        await _machine.SetDefaultPrinterAsync(queue).ConfigureAwait(false);
                        report = "\"" + queue + "\" đã là máy in mặc định.";
                        break;
                    }
                    // Code 5 forgets the stored orientation of each removed queue. It returns
                    // early because `RemovePrinterAsync` already informs, refreshes and redraws.
                    case 5:
                        foreach (var q in await RemovePrinterAsync(printer).ConfigureAwait(false))
                            _orientations.Forget(q);
                        return;
                    case 6: report = await RotateAsync(printer).ConfigureAwait(false); break;
                }
            }
            catch (CommandException error)
            {
                // Command failures become the report text instead of an error dialog.
                report = "Chưa làm được: " + error.Message;
            }
            finally { SetBusy(false); }

            // Reports are logged and shown, then the installed list is refreshed and the cards
            // redrawn.
            if (report != null) { Log(printer.Name + ": " + report); await InformAsync(report, "Máy in " + printer.Name).ConfigureAwait(false); }
            await RefreshInstalledAsync().ConfigureAwait(false);
            ShowIdle();
        }

        private async Task<string> RotateAsync(InstalledPrinter printer)
        {
            // Dual pairs ask which queue to rotate; answer 2 is back.
            var queue = printer.MainQueue;
            if (printer.IsDualPair)
            {
                var pick = await AskAsync("Xoay chiều in", "Máy này có hai hàng in. Xoay hàng in nào?",
                    new[] { printer.LabelQueue, printer.ReceiptQueue, "Quay lại" }).ConfigureAwait(false);
                if (pick < 0 || pick > 1) return null;
                queue = pick == 0 ? printer.LabelQueue : printer.ReceiptQueue;
            }

            SetBusy(true, detail: "Đang đọc hướng in của " + queue + "…");
            JObject probe;
            try { probe = await _machine.ReadOrientationAsync(queue).ConfigureAwait(false); }
            finally { SetBusy(false); }
            // Orientations the driver supports and the current one, if reported as a string.
            var options = (probe["options"] as JArray ?? new JArray()).Select(o => o.ToString()).ToList();
            var current = probe["current"]?.Type == JTokenType.String ? probe["current"].ToString() : null;
            // With fewer than two options there is nothing to rotate to.
            if (options.Count < 2)
                return "Driver của " + queue + " không có chỗ xoay chiều in. Nếu tem in ra bị ngược, xoay trong phần mềm in tem hoặc lắp cuộn giấy theo chiều ngược lại.";

            // Localised captions with the current one marked, plus "Quay lại" (back) at the end.
            var captions = options.Select(o => OrientationCaption(o) + (string.Equals(o, current, StringComparison.OrdinalIgnoreCase) ? " (đang dùng)" : string.Empty)).ToList();
            captions.Add("Quay lại");
            var picked = await AskFullAsync(new AgentAsk(
                "Xoay chiều in — " + queue,
                "Chọn hướng in. App in thử một tem có mũi tên chỉ lên đầu tem để anh/chị xem ngay.",
                captions)
            {
                Input = AgentAskInput.Orientation,
                Choices = options,
                Selected = current == null
                    ? -1
                    : options.FindIndex(o => string.Equals(o, current, StringComparison.OrdinalIgnoreCase)),
            }).ConfigureAwait(false);
            // Back (the last caption) or skipped leaves the orientation unchanged.
            if (picked.Index < 0 || picked.Index >= options.Count) return null;
            var want = options[picked.Index];

            // At most `options.Count + 1` rounds, so "rotate further" can cycle through every
            // orientation before stopping.
            for (var round = 0; round <= options.Count; round++)
            {
                SetBusy(true, detail: "Đang đặt hướng \"" + OrientationCaption(want) + "\" cho " + queue + "…");
                bool applied;
                try
                {
                    var changed = await _machine.SetOrientationAsync(queue, want).ConfigureAwait(false);
                    applied = changed["applied"]?.Type == JTokenType.Boolean && (bool)changed["applied"];
                    // Only an orientation the driver applied is remembered, then an arrow sample
                    // is printed to check it.
                    if (applied) { _orientations.Set(queue, want); await _machine.PrintSampleAsync(queue, "orient", 1).ConfigureAwait(false); }
                }
                finally { SetBusy(false); }
                Log("Xoay chiều in: " + queue + " · " + want + (applied ? " · đã in tem mũi tên" : " · driver không nhận"));
                // A refused orientation ends the loop; the previous orientation remains.
                if (!applied)
                    return "Driver của " + queue + " không nhận hướng \"" + OrientationCaption(want) + "\". Hướng in cũ được giữ nguyên.";

                var ok = await AskFullAsync(new AgentAsk(
                        "Xoay chiều in — " + queue,
                        "Máy vừa in một tem có mũi tên, hướng \"" + OrientationCaption(want) + "\". Mũi tên chỉ đúng đầu tem chưa?",
                        new[] { "Đúng rồi", "Xoay tiếp", "Quay lại" })
                {
                    Input = AgentAskInput.Orientation,
                    Choices = options,
                    Selected = options.IndexOf(want),
                }).ConfigureAwait(false);
                // The last round ends on the orientation it applied, so the summary names one
                // that is set.
                if (ok.Index != 1 || round == options.Count) break;
                // Moves to the next supported orientation; a null result keeps the current one.
                want = PrintOrientation.Next(want, options) ?? want;
            }
            return "Đã đặt hướng in \"" + OrientationCaption(want) + "\" cho " + queue + ". Lần sau thiết lập khổ giấy, app giữ hướng này.\n\nIn từ phần mềm bán hàng trên trình duyệt: ô \"Bố cục\" (Dọc/Ngang) trong hộp in của trình duyệt vẫn có thể đổi chiều ngang/dọc, nên kiểm tra cả ô đó.";
        }

        // ---- Giao diện hỏi khách cho máy standalone ----

        public static AgentAsk ConsentAsk()
            => new AgentAsk(
                "Cho phép cài máy in trên máy này?",
                "App sẽ:\n• tìm máy in cắm USB, cổng COM và trong mạng của cửa hàng;\n• cài driver cho máy in và cho cáp USB-COM; tạm tin chữ ký của hãng driver trong lúc cài, cài xong bỏ;\n• thêm máy in, hoặc tạo 2 máy in cho máy vừa in tem vừa in hóa đơn;\n• chuyển máy in đã có sang đúng cổng USB hay IP mới;\n• sửa lỗi in (dịch vụ in, lệnh in kẹt, máy offline, khởi động lại thiết bị USB đang lỗi);\n• đặt khổ giấy, in thử, và đặt làm máy in mặc định nếu máy tính chưa có máy in thật nào.",
                new[] { "Đồng ý, cài giúp tôi", "Không" })
            {
                // Safe index 1 is "Không" (no).
                Why = "Việc khác (gỡ máy, đổi IP máy in, chạy bộ cài của hãng) sẽ hỏi riêng. Bạn bấm \"Dừng lại\" lúc nào cũng được.",
                Safe = 1,
            };

        /// <summary>
        /// Tên tiếng Việt của hướng in mà driver báo; hướng lạ thì giữ nguyên chữ của driver.
        /// </summary>
        public static string OrientationCaption(string orientation)
        {
            // Unknown driver values pass through unchanged.
            switch (orientation)
            {
                case "Portrait": return "Dọc";
                case "ReversePortrait": return "Dọc, lật ngược";
                case "Landscape": return "Ngang";
                case "ReverseLandscape": return "Ngang, lật ngược";
                default: return orientation;
            }
        }

        // ---- In mẫu, sửa máy in ----

        private async Task<string> PrintCheckAsync(string queue, string driver)
        {
            // Reprints the remembered sample, or picks one from the current page size, or prints a
            // Windows test page.
            Status("Đang in thử trên \"" + queue + "\"…");
            // Đã in mẫu trên máy này thì in lại đúng mẫu đó; chưa thì chọn mẫu theo khổ máy in đang dùng.
            if (!_samples.TryGetValue(queue, out var sample))
            {
                // A queue without a remembered sample gets one chosen from its current page size
                // in millimetres.
                var pageMm = await _machine.ReadCurrentPageMmAsync(queue).ConfigureAwait(false);
                var fallback = PrintSetup.SampleFor(queue, driver, pageMm?.widthMm, pageMm?.heightMm);
                // No suitable sample means a Windows test page.
                if (fallback == null)
                {
                    await _machine.PrintTestPageAsync(queue).ConfigureAwait(false);
                    return "Đã in trang thử trên \"" + queue + "\".";
                }
                sample = fallback.Value;
            }

            // Example: a remembered ("label", 3) prints one row of 3 labels and reports it that
            // way.
            await _machine.PrintSampleAsync(queue, sample.Kind, sample.Across).ConfigureAwait(false);
            return "Đã in " + (sample.Kind == "label"
                ? (sample.Across > 1 ? "1 hàng " + sample.Across + " tem mẫu" : "1 tem mẫu")
                : "hóa đơn mẫu") + " trên \"" + queue + "\".";
        }

        private string HealthNote(InstalledPrinter printer)
        {
            // Without health facts no card shows a repair note.
            if (_health == null) return null;
            // Diagnosis errors are logged and the card is drawn without a note.
            try { return PrinterDoctor.QuickStatus(printer, _health); }
            catch (Exception error)
            {
                // Chẩn đoán lỗi thì thẻ vẫn hiện, chỉ ghi lại.
                Log("Chẩn đoán " + printer.Name + " lỗi: " + error.Message);
                return null;
            }
        }

        private async Task<HealthFacts> ReadHealthAsync(bool rescan = false)
        {
            // Failures are logged and give null; callers treat null as no health facts.
            try { return await _machine.ReadPrinterHealthAsync(rescan).ConfigureAwait(false); }
            catch (Exception error)
            {
                Log("Không đọc được tình trạng máy in: " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Sửa máy in từ thẻ, rồi đọc lại tình trạng để vẽ lại các thẻ.
        /// </summary>
        private async Task FixAndRedrawAsync(InstalledPrinter printer)
        {
            // The printer's name becomes the activity title.
            SetBusy(true, printer.Name);
            string report;
            try { report = await FixPrinterAsync(printer).ConfigureAwait(false); }
            finally { SetBusy(false); }
            // Health is read again after the repair so the cards show the new state.
            _health = await ReadHealthAsync().ConfigureAwait(false);
            Redraw();
            // A null report means the customer chose "later"; no notice is shown.
            if (report != null)
            {
                Log(printer.Name + ": " + report.Replace("\n", " "));
                await InformAsync(report, title: printer.Name).ConfigureAwait(false);
            }
            ShowIdle();
        }

        /// <summary>
        /// Chẩn đoán thật trước khi sửa: cổng bị lệch, máy in mạng không trả lời, hàng in offline
        /// hay kẹt lệnh… Máy in mạng không trả lời thì dò LAN tìm chỗ mới của nó. Hỏi khách rồi mới sửa.
        /// </summary>
        private async Task<string> FixPrinterAsync(InstalledPrinter printer)
        {
            // Diagnoses first, asks the customer, applies each chosen fix, then prints a check.
            Status("Đang kiểm tra máy in, cổng USB/COM, mạng và dịch vụ in…");
            // A fresh rescan, not the cached `_health`.
            var facts = await ReadHealthAsync(rescan: true).ConfigureAwait(false);
            // Without facts only the generic steps are possible.
            if (facts == null) return await GeneralFixAsync(printer).ConfigureAwait(false);

            // Non-null only for printers on a network port.
            var target = PrinterDoctor.NetworkTarget(printer, facts);
            if (target is { } managed)
            {
                Status("Đang thử kết nối máy in mạng " + managed.Host + "…");
                var answering = await _machine.CanConnectAsync(managed.Host, managed.Port).ConfigureAwait(false);
                // The reachability answer is stored in the facts before diagnosis, so the
                // diagnosis can tell "not answering" apart.
                facts.Reachable[PrinterDoctor.Key(managed.Host, managed.Port)] = answering;
                if (!answering)
                {
                    Status("Máy in không trả lời ở " + managed.Host + " — đang tìm máy in trong mạng LAN…");
                    // A LAN scan runs only when the printer does not answer, giving the diagnosis
                    // candidate addresses to move it to.
                    var lan = await _machine.ScanNetworkAsync().ConfigureAwait(false);
                    facts.Lan = (lan["printers"] as JArray ?? new JArray())
                        .OfType<JObject>()
                        .Where(row => row["address"]?.Type == JTokenType.String)
                        .Select(row => new LanPrinter((string)row["address"],
                                                      row["name"]?.Type == JTokenType.String ? (string)row["name"] : null))
                        .ToList();
                }
            }

            // The enriched facts become the shared health, so cards use them too.
            _health = facts;
            var findings = PrinterDoctor.Diagnose(printer, facts);
            foreach (var item in findings)
                Log("Chẩn đoán " + printer.Name + ": [" + item.Code + "] " + item.Problem);

            // Nothing found still runs the generic steps rather than doing nothing.
            if (findings.Count == 0) return await GeneralFixAsync(printer).ConfigureAwait(false);

            // Findings without a fix are only reported as notes for the customer.
            var fixes = findings.Where(f => f.Fix != FixKind.None).ToList();
            var notes = findings.Where(f => f.Fix == FixKind.None).Select(f => "• " + f.Problem).ToList();
            // Notes only: report them and change nothing.
            if (fixes.Count == 0)
                return "Em đã kiểm tra \"" + printer.Name + "\":\n" + string.Join("\n", notes);

            // Busy is cleared before the confirmation so the dialog is not covered.
            SetBusy(false);
            var plan = "Em tìm thấy:\n" + string.Join("\n", findings.Select(f => "• " + f.Problem)) +
                       "\n\nSẽ sửa:\n" + string.Join("\n", fixes.Select(f => "• " + f.FixText)) +
                       (fixes.Any(f => f.Guess)
                           ? "\n\n(Có bước em suy ra từ những gì đang thấy — nếu in thử không đúng máy, bấm sửa lỗi lại hoặc nhờ nhân viên hỗ trợ.)"
                           : string.Empty);
            // Anything but "fix now" returns null, and the caller shows nothing.
            var go = await AskAsync("Sửa lỗi " + printer.Name, plan, new[] { "Sửa ngay", "Để sau" }).ConfigureAwait(false);
            if (go != 0) return null;

            SetBusy(true);
            var done = new List<string>();
            var failed = new List<string>();
            string reinstall = null;
            // Fixes run in diagnosis order; each failure is recorded and the next fix still runs.
            foreach (var fix in fixes)
            {
                if (_session.IsCancellationRequested) break;
                Status(fix.FixText ?? "Đang sửa…");
                try
                {
                    switch (fix.Fix)
                    {
                        case FixKind.StartSpooler:
                            await _machine.StartSpoolerAsync().ConfigureAwait(false);
                            break;
                        case FixKind.RestartDevice:
                            await _machine.RestartDeviceAsync(fix.Target).ConfigureAwait(false);
                            break;
                        // COM targets are enabled first, then every queue of the printer is moved
                        // to the target port.
                        case FixKind.MovePort:
                            if (fix.Target.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                                await _machine.EnsureComPortAsync(fix.Target).ConfigureAwait(false);
                            foreach (var queue in printer.Queues)
                                await _machine.ChangePrinterPortAsync(queue, fix.Target).ConfigureAwait(false);
                            break;
                        case FixKind.MoveToAddress:
                            foreach (var queue in printer.Queues)
                                await _machine.MovePrinterToAddressAsync(queue, fix.Target).ConfigureAwait(false);
                            break;
                        case FixKind.SetOnline:
                            foreach (var queue in printer.Queues) await _machine.SetPrinterOnlineAsync(queue).ConfigureAwait(false);
                            break;
                        case FixKind.ClearJobs:
                            foreach (var queue in printer.Queues) await _machine.ClearPrintQueueAsync(queue).ConfigureAwait(false);
                            break;
                        // Busy is dropped for the reinstall's own dialogs and set again after.
                        case FixKind.ReinstallDriver:
                            SetBusy(false);
                            reinstall = await ReinstallDriverAsync(printer).ConfigureAwait(false);
                            SetBusy(true);
                            // Declined (null): nothing was done, so it is not ticked as done.
                            if (reinstall == null) continue;
                            break;
                    }
                    // Reached only when the fix ran without a command error.
                    done.Add("✓ " + fix.FixText);
                }
                catch (CommandException error)
                {
                    failed.Add("✗ " + fix.FixText + " — " + error.Message);
                    Log("Sửa [" + fix.Code + "] lỗi: " + error.Message);
                }
            }

            string check;
            try
            {
                // Waits a second before the check print.
                await Task.Delay(1000).ConfigureAwait(false);
                check = await PrintCheckAsync(printer.MainQueue, printer.Driver).ConfigureAwait(false);
            }
            catch (CommandException error) { check = "In thử chưa được: " + error.Message; }

            // Example report: ticked and failed fix lines, the reinstall summary, notes to check,
            // then the test result and a closing hint.
            return string.Join("\n", done.Concat(failed)) +
                   (reinstall != null ? "\n" + reinstall : string.Empty) +
                   (notes.Count > 0 ? "\n\nCần anh/chị kiểm tra thêm:\n" + string.Join("\n", notes) : string.Empty) +
                   "\n\n" + check +
                   " Nếu máy vẫn chưa in: kiểm tra nguồn, cáp/mạng, giấy và nắp máy, rồi bấm sửa lỗi lại.";
        }

        /// <summary>Không chẩn đoán được lỗi cụ thể thì vẫn làm các bước thông thường, hơn là bỏ mặc máy in đang in lỗi.</summary>
        private async Task<string> GeneralFixAsync(InstalledPrinter printer)
        {
            // Used when no specific fault is found: every queue is set online and its stuck jobs
            // are cleared, then the spooler is restarted.
            var done = new List<string>();
            foreach (var queue in printer.Queues)
            {
                Status("Đang bật lại \"" + queue + "\" và xoá lệnh in bị kẹt…");
                try { await _machine.SetPrinterOnlineAsync(queue).ConfigureAwait(false); done.Add("bật lại " + queue); }
                catch (CommandException error) { Log("Bật lại lỗi: " + error.Message); }
                // The same phrase is added for every queue; `Distinct` below collapses it into
                // one.
                try { await _machine.ClearPrintQueueAsync(queue).ConfigureAwait(false); done.Add("xoá lệnh kẹt"); }
                catch (CommandException error) { Log("Xoá lệnh kẹt lỗi: " + error.Message); }
            }
            Status("Đang khởi động lại dịch vụ in của Windows…");
            try { await _machine.RestartSpoolerAsync().ConfigureAwait(false); done.Add("khởi động lại dịch vụ in"); }
            catch (CommandException error) { Log("Spooler lỗi: " + error.Message); }

            // The check print's command errors are not caught here.
            var check = await PrintCheckAsync(printer.MainQueue, printer.Driver).ConfigureAwait(false);
            return "Không thấy lỗi cụ thể nào (máy in vẫn được máy tính nhận, đúng cổng). Đã làm các bước thông thường: "
                   + string.Join(", ", done.Distinct()) + ". " + check
                   + " Nếu vẫn chưa in: kiểm tra máy in đã bật, cáp/mạng, giấy và nắp máy.";
        }

        /// <summary>
        /// Cài lại driver cho máy in đã có. Chỉ đổi tên driver gắn vào hàng in, giữ tên máy in và cổng,
        /// nên phần mềm bán hàng dùng tên máy in như cũ.
        /// </summary>
        private async Task<string> ReinstallDriverAsync(InstalledPrinter printer)
        {
            // Looks up the current driver name in the cloud store, confirms, fetches and installs
            // it, then reattaches every queue of the printer.
            SetBusy(true, detail: "Đang tìm driver cho \"" + printer.Name + "\" trong kho Support Hub…");
            Dictionary<string, CloudMatch> match;
            string kind;
            try
            {
                // Ports starting with "USB" are queried as USB, all others as network.
                kind = printer.Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ? "usb" : "network";
                // One query with the key "again", the current driver name and no hardware IDs.
                match = await _machine.LookupAsync(new List<CloudQuery>
                {
                    new CloudQuery("again", printer.Driver, new string[0], kind),
                }).ConfigureAwait(false);
            }
            finally { SetBusy(false); }

            // No match keeps the current driver and says so.
            if (!match.TryGetValue("again", out var found))
                return "Kho Support Hub chưa có driver cho \"" + printer.Driver + "\". Máy in vẫn giữ driver đang có.";

            // Safe index 1 is "Không" (no).
            var confirm = await AskAsync("Xác nhận", "Cài lại driver cho \"" + printer.Name + "\"?\n\nDriver: " +
                found.DisplayName + " (tải " + Megabytes(found.SizeBytes) + " từ kho Support Hub)" +
                "\nGiữ nguyên tên máy in và cổng " + InstalledPrinters.PortText(printer.Port) +
                ", nên phần mềm bán hàng không cần chọn lại.",
                new[] { "Đồng ý", "Không" }, safe: 1).ConfigureAwait(false);
            // Declines return null, so callers such as the fix flow do not tick the step.
            if (confirm != 0) return null;
            // Vendor-hosted packages also need the terms accepted.
            if (found.Download != null && !await AcceptVendorTermsAsync(found, printer.Name).ConfigureAwait(false)) return null;

            SetBusy(true, detail: "Đang tải driver và cài…");
            // Falls back to the package's display name when the install reports none.
            var driverName = found.DisplayName;
            try
            {
                try
                {
                    var installed = await _machine.FetchAndInstallAsync(found).ConfigureAwait(false);
                    if (installed["driverName"]?.Type == JTokenType.String)
                        driverName = (string)installed["driverName"];
                }
                catch (CommandException error) when (error.ErrorCode == "DRIVER_INSTALL_FAILED"
                    && error.Message.Contains("(mã 259)"))
                {
                    // 259 = driver đã nằm sẵn trong Windows; vẫn gắn được máy in.
                    Log("Gói " + found.PackageId + ": driver đã nạp vào Windows (mã 259).");
                }

                // Each queue gets the new driver; name and port are unchanged.
                foreach (var queue in printer.Queues)
                {
                    Status("Đang gắn driver mới cho \"" + queue + "\"…");
                    await _machine.ChangePrinterDriverAsync(queue, driverName).ConfigureAwait(false);
                }

                // Checks with the main queue using the new driver name.
                var check = await PrintCheckAsync(printer.MainQueue, driverName).ConfigureAwait(false);
                return "Đã cài lại driver " + driverName + " cho " +
                       string.Join(" và ", printer.Queues.Select(q => "\"" + q + "\"")) + ". " + check;
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Gỡ máy in khỏi Windows, không gỡ driver (cài lại lúc nào cũng nhanh). Trả về các hàng in đã gỡ.
        /// </summary>
        private async Task<List<string>> RemovePrinterAsync(InstalledPrinter printer)
        {
            // Returns the queues actually removed; an empty list means nothing was removed.
            var removed = new List<string>();
            var queues = printer.Queues.ToList();
            // Dual pairs ask whether to remove both queues or one.
            if (printer.IsDualPair)
            {
                var pick = await AskAsync("Gỡ máy in " + printer.Name,
                    "Máy này đang có 2 máy in. Anh/chị muốn gỡ máy nào?",
                    new[] { "Gỡ cả hai", "Chỉ gỡ \"" + printer.LabelQueue + "\"", "Chỉ gỡ \"" + printer.ReceiptQueue + "\"" }).ConfigureAwait(false);
                if (pick < 0) return removed;
                if (pick == 1) queues = new List<string> { printer.LabelQueue };
                if (pick == 2) queues = new List<string> { printer.ReceiptQueue };
            }

            // The safe option is index 0, "keep", so only answer 1 removes.
            var confirm = await AskAsync("Xác nhận", "Gỡ " + string.Join(" và ", queues.Select(q => "\"" + q + "\"")) +
                " khỏi máy tính này?\n\nPhần mềm bán hàng đang in ra máy này sẽ phải chọn máy in khác. Driver vẫn được giữ lại, nên cài lại lúc nào cũng nhanh.",
                new[] { "Không gỡ, giữ lại", "Gỡ máy in" }, safe: 0).ConfigureAwait(false);
            if (confirm != 1) return removed;

            SetBusy(true);
            string failure = null;
            try
            {
                // Each queue is removed separately; a failure is logged and the rest still go.
                // Only the last failure message is kept.
                foreach (var queue in queues)
                {
                    Status("Đang gỡ \"" + queue + "\"…");
                    try
                    {
                        await _machine.RemovePrinterAsync(queue).ConfigureAwait(false);
                        // Removes the remembered sample together with the queue.
                        _samples.Remove(queue); // Máy in khác cùng tên không được thừa kế tờ mẫu của máy này.
                        removed.Add(queue);
                    }
                    catch (CommandException error)
                    {
                        failure = "Chưa gỡ được \"" + queue + "\": " + error.Message;
                        Log(failure);
                    }
                }
                // The refresh filters out removed queues that the printer listing may still show
                // for a moment.
                if (removed.Count > 0)
                {
                    Status("Đang cập nhật danh sách máy in…");
                    await RefreshInstalledAsync(removed).ConfigureAwait(false);
                }
            }
            finally { SetBusy(false); }

            Log("Đã gỡ: " + string.Join(", ", removed));
            await InformAsync(
                (removed.Count > 0 ? "Đã gỡ " + string.Join(" và ", removed.Select(q => "\"" + q + "\"")) + "." : string.Empty) +
                (failure != null ? (removed.Count > 0 ? "\n\n" : string.Empty) + failure : string.Empty)).ConfigureAwait(false);

            // Redraws before returning, so callers may return without drawing.
            ShowIdle();
            return removed;
        }

        private async Task RefreshInstalledAsync(IReadOnlyCollection<string> gone = null)
        {
            // Queues that should no longer appear in the listing.
            var goneSet = new HashSet<string>(gone ?? new string[0], StringComparer.OrdinalIgnoreCase);
            try
            {
                // Ngay sau khi gỡ, danh sách có thể còn hàng vừa gỡ; chờ và đọc lại vài lần.
                for (var attempt = 0; ; attempt++)
                {
                    // Up to 8 listings 500 ms apart (about 3.5 seconds), until none of the removed
                    // queues appears.
                    var listed = await _machine.DetectPrintersAsync().ConfigureAwait(false);
                    _usedPrinters = listed["printers"];
                    var list = InstalledPrinters.From(listed["printers"]);
                    if (!list.Any(p => p.Queues.Any(goneSet.Contains)) || attempt >= 7)
                    {
                        // After the last attempt, rows whose Name is a removed queue are dropped
                        // anyway.
                        _installed = goneSet.Count == 0 ? list : InstalledPrinters.From(new JArray(
                            (listed["printers"] as JArray ?? new JArray()).OfType<JObject>()
                                .Where(row => !(row["Name"]?.Type == JTokenType.String && goneSet.Contains(row["Name"].ToString())))));
                        return;
                    }
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
            catch (CommandException error)
            {
                Log("Không đọc lại được danh sách máy in: " + error.Message);
                // If listing fails, printers whose queues were all removed are dropped from the
                // cached list.
                if (goneSet.Count > 0) _installed = _installed.Where(p => !p.Queues.All(goneSet.Contains)).ToList();
            }
        }

        private string LocalHint()
        {
            var ip = _machine.LocalAddresses(1).FirstOrDefault();
            return ip == null ? "192.168.1.x" : ip.Substring(0, ip.LastIndexOf('.') + 1) + "x";
        }

        private List<string> OwnAddresses(WiredAdapter wired)
        {
            // Up to three local addresses plus the wired adapter's, used to decide which subnets
            // the computer is already on.
            var own = _machine.LocalAddresses(3);
            if (wired != null) own.Add(wired.Address);
            return own;
        }

        /// <summary>Khách đã biết IP của máy in: nhập IP, app thử kết nối rồi cài.</summary>
        private async Task EnterIpAsync()
        {
            // Needs a scan's survey and inputs; a scan runs first, and if it still leaves them
            // empty nothing is done.
            if (_survey == null || _inputs == null)
            {
                await ScanAsync().ConfigureAwait(false);
                if (_survey == null || _inputs == null) return;
            }

            var typed = await AskTextAsync(
                "Nhập IP máy in",
                "Xem IP trên trang tự kiểm tra của máy in: tắt máy in, giữ nút FEED rồi bật lại, thả nút khi máy bắt đầu in. Giấy in ra có dòng \"IP Address\".",
                "Địa chỉ IP của máy in:", "Kết nối thử").ConfigureAwait(false);
            if (typed == null) return;
            // Null means the input is not an IP address.
            var address = NetworkAddress.Normalize(typed);
            if (address == null)
            { await InformAsync("\"" + typed + "\" không phải địa chỉ IP (ví dụ đúng: 192.168.1.87).").ConfigureAwait(false); return; }

            // Hosts already used by installed printer ports.
            var used = UsedHosts(_usedPrinters);
            // IP riêng nhưng khác mạng của máy tính: phải thêm tạm địa chỉ mới tới được.
            var outside = PosNetSet.IsPrivate(address) && !PosNetSet.OnOwnSubnet(address, OwnAddresses(null));
            // A used address on the computer's own subnet stops here. A used address outside it
            // goes on, because that printer may need moving.
            if (used.Contains(address) && !outside)
            { await InformAsync("Máy tính đã có máy in dùng địa chỉ " + address + ".").ConfigureAwait(false); return; }

            // Probes the raw printing port 9100 and asks the printer's name.
            SetBusy(true, "Đang thử kết nối máy in " + address + "…", "Đang kết nối cổng in 9100 và hỏi tên máy in.");
            LanFound found;
            try { found = await _machine.ProbeHostAsync(address).ConfigureAwait(false); }
            finally { SetBusy(false); }
            Log("Nhập IP " + address + ": " + (found != null
                ? found.Name ?? (found.EscPos ? "máy in hóa đơn" : "có trả lời")
                : "không trả lời ở cổng 9100."));

            // No answer from a private address on a foreign subnet leads to the temporary-alias
            // search for that one host.
            if (found == null && outside)
            {
                var wired = await _machine.ReadWiredAdapterAsync().ConfigureAwait(false);
                // No wired adapter means no temporary address can be added.
                if (wired == null) { await InformAsync(NotWiredText).ConfigureAwait(false); return; }
                var go = await AskAsync(
                    "Nhập IP máy in",
                    "Máy in " + address + " khác lớp mạng với máy tính (" + LocalHint() + "), nên máy tính chưa kết nối được.\n\nApp sẽ thêm tạm một địa chỉ mạng để tìm máy in, rồi đổi IP máy in về mạng của cửa hàng. Internet không bị ngắt; địa chỉ tạm được gỡ ngay khi xong.",
                    new[] { "Tìm ngay", "Để sau" }, safe: 1).ConfigureAwait(false);
                if (go != 0) return;
                // Thêm tạm địa chỉ ở đúng mạng của IP vừa nhập.
                await SearchOffSubnetAsync(wired, new List<(string, string)> { (PosNetSet.SubnetOf(address), address) }, "typed").ConfigureAwait(false);
                return;
            }
            // No answer on a reachable subnet: tell the customer what to check.
            if (found == null)
            { await InformAsync("Chưa kết nối được máy in ở " + address + ".\n\n• Kiểm tra máy in đã bật và cắm dây mạng (đèn mạng ở cổng LAN sáng).\n• Địa chỉ phải đúng như trên trang tự kiểm tra của máy in.\n• Máy tính đang ở mạng " + LocalHint() + ". Máy in ở mạng khác thì bấm \"Máy in mới cắm dây mạng — tìm tự động\".").ConfigureAwait(false); return; }
            // Reachable but already installed.
            if (used.Contains(address)) { await InformAsync("Máy tính đã có máy in dùng địa chỉ " + address + ".").ConfigureAwait(false); return; }

            // Adds the answering printer as a new candidate and installs it.
            await AddFoundAsync(found, used).ConfigureAwait(false);
        }

        /// <summary>
        /// Đưa máy in tìm thấy trong mạng vào danh sách máy mới rồi cài — dùng khi nhập IP và sau khi đổi IP máy in.
        /// </summary>
        private async Task AddFoundAsync(LanFound found, List<string> used)
        {
            // Needs a scan's survey and inputs; without them it does nothing.
            if (_survey == null || _inputs == null) return;

            // Zero added means the host is used or already a candidate.
            if (StandaloneSetup.AddLanPrinters(_survey, new[] { found }, used) == 0)
            { await InformAsync("Máy in ở " + found.Address + " đã có trong danh sách máy mới.").ConfigureAwait(false); return; }

            // The candidate just appended is the last one; its name is the key for the cloud query
            // and the plan.
            var candidate = ((JArray)_survey["candidates"]).Last as JObject;
            var key = candidate?["name"]?.ToString();
            // Only this candidate's cloud query is sent.
            var query = StandaloneSetup.CloudQueries(_survey).FirstOrDefault(q => q.Key == key);
            if (query != null)
            {
                try
                {
                    var more = await _machine.LookupAsync(new List<CloudQuery> { query }).ConfigureAwait(false);
                    var merged = _inputs.Cloud.ToDictionary(p => p.Key, p => p.Value);
                    foreach (var pair in more) merged[pair.Key] = pair.Value;
                    _inputs.Cloud = merged;
                }
                catch (CommandException error) { Log("Kho driver: " + error.Message); }
            }

            // Replan so the new candidate becomes a proposal.
            _plan = await ReplanAsync().ConfigureAwait(false);
            var proposal = _plan.FirstOrDefault(p => p.PrinterName == key);
            // Only a Ready proposal is installed; otherwise the cards show why.
            if (proposal != null && proposal.State == SetupState.Ready)
                await InstallListAsync(new List<SetupProposal> { proposal }).ConfigureAwait(false);
            else ShowIdle();
        }

        // ---- Tìm máy in IP mặc định của hãng (mạng LAN khác mạng máy tính) ----

        private string AliasMarker => System.IO.Path.Combine(_stateFolder, "ip-tam.txt");

        /// <summary>
        /// Reads the "&lt;adapter index&gt; &lt;address&gt;" marker written before an alias is
        /// added and removes that alias, so an interrupted run does not leave the extra address
        /// behind.
        /// </summary>
        private async Task RemoveLeftoverAliasAsync()
        {
            try
            {
                if (!System.IO.File.Exists(AliasMarker)) return;
                var parts = System.IO.File.ReadAllText(AliasMarker).Trim().Split(' ');
                // A malformed marker is deleted without removing anything.
                if (parts.Length == 2 && int.TryParse(parts[0], out var index))
                    await _machine.RemoveTemporaryAddressAsync(index, parts[1]).ConfigureAwait(false);
                // The marker is deleted once handled; errors are only logged.
                System.IO.File.Delete(AliasMarker);
                Log("Đã gỡ địa chỉ mạng tạm còn sót từ lần trước.");
            }
            catch (Exception error) { Log("Gỡ địa chỉ mạng tạm còn sót lỗi: " + error.Message); }
        }

        /// <summary>
        /// A null alias means none is in place.
        /// </summary>
        private async Task RemoveAliasAsync(int index, string alias)
        {
            if (alias == null) return;
            await _machine.RemoveTemporaryAddressAsync(index, alias).ConfigureAwait(false);
            // The marker goes once the alias is removed; failing to delete it is ignored.
            try { System.IO.File.Delete(AliasMarker); } catch (Exception) { }
            Log("Đã gỡ địa chỉ mạng tạm.");
        }

        /// <summary>Máy in mạng mới cắm thường còn IP mặc định của hãng, khác mạng cửa hàng nên máy tính không thấy.</summary>
        private async Task FindFactoryPrinterAsync()
        {
            // Needs a scan's survey and inputs; a scan runs first, and if it still leaves them
            // empty nothing is done.
            if (_survey == null || _inputs == null)
            {
                await ScanAsync().ConfigureAwait(false);
                if (_survey == null || _inputs == null) return;
            }
            var wired = await _machine.ReadWiredAdapterAsync().ConfigureAwait(false);
            if (wired == null) { await InformAsync(NotWiredText).ConfigureAwait(false); return; }

            // Own addresses including the wired adapter's.
            var own = OwnAddresses(wired);

            // Máy in đã cài còn ở IP cố định cũ (mạng đổi, modem đổi) thì thử mạng của IP đó trước.
            var oldHosts = PosNetSet.OldFixedHosts(UsedHosts(_usedPrinters), own);
            // Subnets of old fixed hosts come first, each with its host; then other candidate
            // subnets with no host, skipping any already listed.
            var targets = oldHosts.Select(h => (PosNetSet.SubnetOf(h), h)).ToList();
            targets.AddRange(PosNetSet.SubnetsToTry(own)
                .Where(s => targets.All(t => t.Item1 != s)).Select(s => (s, (string)null)));

            // Wording depends on whether an installed printer's old fixed address is known.
            var where = oldHosts.Count > 0
                ? "Máy tính này từng in tới máy in ở " + string.Join(", ", oldHosts) +
                  ", nhưng giờ mạng cửa hàng là " + LocalHint() + " nên không tới được. Thường do máy in được đặt IP cố định, rồi cửa hàng đổi modem.\n\nApp sẽ thêm tạm một địa chỉ mạng để tìm máy in ở đó (thử cả các IP mặc định của hãng). Internet không bị ngắt; địa chỉ tạm được gỡ ngay khi xong."
                : "Máy in mạng mới thường còn địa chỉ IP mặc định của hãng (ví dụ 192.168.123.100), khác mạng của cửa hàng (" + LocalHint() + "), nên máy tính chưa thấy.\n\nApp sẽ thêm tạm một địa chỉ mạng cho máy tính để tìm máy in đó. Internet không bị ngắt; địa chỉ tạm được gỡ ngay khi xong.";
            // Safe index 1 is "later".
            var go = await AskAsync("Tìm máy in mạng mới cắm", where, new[] { "Tìm ngay", "Để sau" }, safe: 1).ConfigureAwait(false);
            if (go != 0) return;

            // The search mode is only logged.
            await SearchOffSubnetAsync(wired, targets, how: oldHosts.Count > 0 ? "old-queue" : "factory").ConfigureAwait(false);
        }

        /// <summary>
        /// Thêm tạm địa chỉ ở từng mạng cần thử, tìm máy in ở đó rồi đổi IP máy in về mạng cửa hàng.
        /// Dùng chung cho <see cref="FindFactoryPrinterAsync"/> và <see cref="EnterIpAsync"/>.
        /// <paramref name="how"/> chỉ để ghi nhật ký.
        /// </summary>
        private async Task SearchOffSubnetAsync(WiredAdapter wired, List<(string Subnet, string Host)> targets, string how)
        {
            // For each target subnet: add a temporary alias, probe, and remove the alias if
            // nothing answers. A found ESC/POS printer is moved into the shop subnet and its
            // queues are repointed; any other printer is sent to its admin page.
            SetBusy(true, "Đang tìm máy in còn IP mặc định…");
            string alias = null, aliasProblem = null;
            var found = new List<LanFound>();
            try
            {
                // Stops after the first subnet with a printer, on cancellation, or on the first
                // alias failure.
                foreach (var (subnet, host) in targets)
                {
                    if (_session.IsCancellationRequested) break;
                    // With a known host the alias is picked near it; otherwise a fixed alias for
                    // the subnet.
                    var borrow = host != null ? PosNetSet.AliasNear(host) : PosNetSet.AliasFor(subnet);
                    Status("Đang thử mạng " + subnet + "x …");
                    try
                    {
                        // The marker is written before the alias is added, so a crash leaves a
                        // record for `RemoveLeftoverAliasAsync`.
                        System.IO.Directory.CreateDirectory(_stateFolder); System.IO.File.WriteAllText(AliasMarker, wired.Index + " " + borrow);
                        await _machine.AddTemporaryAddressAsync(wired.Index, borrow).ConfigureAwait(false);
                        alias = borrow;
                    }
                    catch (CommandException error) { aliasProblem = error.Message; Log("Thêm địa chỉ tạm lỗi: " + error.Message); break; }

                    // Gives Windows time to bring up the new address before probing.
                    await Task.Delay(1500).ConfigureAwait(false);
                    if (host != null)
                    {
                        // A known host is probed directly first.
                        var direct = await _machine.ProbeHostAsync(host).ConfigureAwait(false);
                        if (direct != null) found.Add(direct);
                    }
                    if (found.Count == 0)
                    {
                        // Example: subnet "192.168.123." gives .1 to .254, minus the alias and the
                        // known host.
                        var sweep = Enumerable.Range(1, 254)
                            .Select(h => subnet + h)
                            .Where(h => h != borrow && h != host)
                            .ToList();
                        var open = await _machine.OpenOnAsync(sweep).ConfigureAwait(false);
                        // At most the first 8 hosts with the port open are probed.
                        foreach (var candidate in open.Take(8))
                        {
                            var probed = await _machine.ProbeHostAsync(candidate).ConfigureAwait(false);
                            if (probed != null) found.Add(probed);
                        }
                    }
                    Log("Mạng " + subnet + "x: " + (found.Count == 0 ? "không có máy in."
                        : string.Join(", ", found.Select(f => f.Address + (f.Name != null ? " " + f.Name
                                                : f.EscPos ? " (máy in hóa đơn)" : string.Empty)))));
                    // The alias stays in place while a printer was found, because the IP change
                    // below still needs it.
                    if (found.Count > 0) break;
                    // Nothing here: remove this subnet's alias before trying the next.
                    await RemoveAliasAsync(wired.Index, alias).ConfigureAwait(false); alias = null;
                }

                // Nothing found: the message tells apart an alias failure and no printer at the
                // tried targets.
                if (found.Count == 0)
                {
                    SetBusy(false);
                    await InformAsync(aliasProblem != null
                        ? "Windows chưa cho thêm địa chỉ mạng tạm (" + aliasProblem + ").\n\nNhân viên hỗ trợ đang thấy kết quả này và sẽ giúp đổi IP máy in."
                        : "Không thấy máy in nào ở " + string.Join(", ", targets.Select(t => t.Item2 ?? t.Item1 + "x")) +
                          ".\n\nKiểm tra máy in đã bật và cắm dây mạng vào cùng modem/switch với máy tính. Hoặc in trang tự kiểm tra (tắt máy, giữ nút FEED rồi bật) để xem IP, rồi nhập IP.").ConfigureAwait(false);
                    return;
                }

                // ESC/POS printers are preferred, because only those can have their IP changed by
                // the app.
                var printer = found.FirstOrDefault(f => f.EscPos) ?? found[0];
                // Any other printer must be moved by the customer on its own admin page.
                if (!printer.EscPos)
                {
                    SetBusy(false);
                    var go = await AskAsync("Đổi IP trên trang của máy in",
                        "Thấy máy in " + (printer.Name ?? string.Empty) + " ở " + printer.Address + ", khác mạng cửa hàng (" + LocalHint() + "). App chỉ tự đổi IP được cho máy in hóa đơn.\n\nMáy này có trang quản lý riêng. Bấm \"Mở trang quản lý\": trình duyệt mở trang của máy in, tìm mục mạng (Network / TCP/IP), đặt IP thuộc " + LocalHint() + " (ví dụ đuôi .200 trở lên) rồi lưu.",
                        new[] { "Mở trang quản lý", "Để sau" }, safe: 1).ConfigureAwait(false);
                    if (go == 0)
                    {
                        // Opens the printer's admin page on its current address.
                        _host.OpenUrl("http://" + printer.Address + "/");
                        var clicked = await AskAsync("Đổi IP trên trang của máy in",
                            "Trang quản lý của máy in (" + printer.Address + ") đã mở trong trình duyệt. Đặt IP thuộc " + LocalHint() + " rồi lưu.\n\nĐổi xong thì bấm \"Đổi xong — quét lại\": app gỡ địa chỉ tạm và tìm máy in ở IP mới.",
                            new[] { "Đổi xong — quét lại", "Để sau" }).ConfigureAwait(false);
                        // The alias is removed once the customer comes back, before any rescan.
                        await RemoveAliasAsync(wired.Index, alias).ConfigureAwait(false); alias = null;
                        if (clicked == 0) await ScanAsync().ConfigureAwait(false);
                    }
                    return;
                }

                Status("Đang chọn địa chỉ trống cho máy in trong mạng cửa hàng…");
                // Busy addresses: hosts used by installed printers plus hosts in the ARP table.
                var busy = UsedHosts(_usedPrinters);
                busy.AddRange(await _machine.ReadArpHostsAsync().ConfigureAwait(false));
                string moveTo = null;
                // Up to 10 candidates; each one that answers is marked busy and the next is tried.
                for (var r = 0; r < 10; r++)
                {
                    var pick = PosNetSet.PickFreeAddress(wired.Address, busy);
                    if (pick == null) break;
                    if (await _machine.AnswersAsync(pick).ConfigureAwait(false)) busy.Add(pick); else { moveTo = pick; break; }
                }
                SetBusy(false);
                // No free address in the .200–.249 range.
                if (moveTo == null)
                { await InformAsync("Không tìm được địa chỉ trống (.200–.249) trong mạng " + LocalHint() + " để đặt cho máy in.").ConfigureAwait(false); return; }

                // Safe index 1 is "later".
                var confirmMove = await AskAsync("Đổi IP máy in",
                    "Máy in " + (printer.Name ?? "hóa đơn") + " đang ở IP " + printer.Address + " (khác mạng cửa hàng).\n\nĐổi máy in sang " + moveTo + " để dùng được? Máy in sẽ tự khởi động lại trong khoảng 20 giây.\n\nNên ghi lại IP này; nếu được, giữ cố định IP này cho máy in trong modem để sau không bị đổi.",
                    new[] { "Đổi ngay", "Để sau" }, safe: 1).ConfigureAwait(false);
                if (confirmMove != 0) return;

                SetBusy(true, detail: "Đang gửi lệnh đổi IP cho máy in…");
                var oldAddress = printer.Address;
                // Sends the IP change command to the printer's current address.
                var sent = await _machine.SendSetIpAsync(oldAddress, moveTo).ConfigureAwait(false);
                Log("Đổi IP máy in " + oldAddress + " → " + moveTo + ": " + (sent ? "đã gửi lệnh." : "không gửi được."));
                // The alias is removed right after sending, since the new address is on the shop
                // subnet.
                await RemoveAliasAsync(wired.Index, alias).ConfigureAwait(false); alias = null;
                if (!sent)
                { SetBusy(false); await InformAsync("Chưa gửi được lệnh đổi IP cho máy in ở " + oldAddress + ". Hãy tắt máy in rồi bật lại, chờ 20 giây và thử lại.").ConfigureAwait(false); return; }

                LanFound moved = null;
                // Polls every 3 seconds for up to 60 seconds for the printer to answer at the new
                // address.
                for (var wait = 0; wait < 60 && moved == null && !_session.IsCancellationRequested; wait += 3)
                {
                    Status("Máy in đang khởi động lại với IP mới " + moveTo + "… (" + wait + " giây)");
                    // Example: at 30 seconds the bar shows 30/45 ≈ 0.67; it is capped at 0.95
                    // until the printer answers.
                    Progress(Math.Min(0.95, wait / 45.0));
                    await Task.Delay(3000).ConfigureAwait(false);
                    if (await _machine.AnswersAsync(moveTo).ConfigureAwait(false))
                        moved = await _machine.ProbeHostAsync(moveTo).ConfigureAwait(false);
                }
                Progress(null);
                // No answer at the new address: the customer is asked to power cycle and enter the
                // IP.
                if (moved == null)
                {
                    SetBusy(false);
                    await InformAsync("Đã gửi lệnh đổi IP sang " + moveTo + " nhưng máy in chưa trả lời ở IP mới.\n\nHãy tắt máy in rồi bật lại, chờ 20 giây, rồi nhập IP " + moveTo + ".").ConfigureAwait(false);
                    return;
                }
                Log("Máy in đã chuyển sang " + moveTo + ".");

                // Trỏ các hàng in đang dùng IP cũ sang IP mới.
                var queues = _installed.Where(p => HostOfPort(p.Port) == oldAddress).SelectMany(p => p.Queues).Distinct().ToList();
                // Queues that pointed at the old address and were moved to the new one.
                var repointed = new List<string>();
                // Each queue is moved separately; failures are logged and the rest go on.
                foreach (var queue in queues) try { await _machine.MovePrinterToAddressAsync(queue, moveTo).ConfigureAwait(false); repointed.Add(queue); }
                catch (CommandException error) { Log("Trỏ " + queue + " sang " + moveTo + " lỗi: " + error.Message); }
                SetBusy(false);
                // Repointed queues need no new install: refresh and redraw.
                if (repointed.Count > 0)
                { await InformAsync("Đã chuyển máy in sang IP " + moveTo + " và trỏ " + string.Join(", ", repointed.Select(q => "\"" + q + "\"")) + " sang IP mới. Phần mềm bán hàng in như cũ, không cần chỉnh gì.").ConfigureAwait(false); await RefreshInstalledAsync().ConfigureAwait(false); ShowIdle(); return; }
                // No queue used the old address, so the printer is added as a new candidate.
                await InformAsync("Đã chuyển máy in sang IP " + moveTo + ". App đưa máy in vào danh sách để cài.").ConfigureAwait(false);
                await AddFoundAsync(moved, UsedHosts(_usedPrinters)).ConfigureAwait(false);
            }
            finally
            {
                // Runs on every exit path, so a temporary alias still in place is always removed.
                if (alias != null) await RemoveAliasAsync(wired.Index, alias).ConfigureAwait(false);
                SetBusy(false);
                Log("Tìm máy in khác mạng (" + how + ") xong.");
            }
        }

        /// <summary>IP máy chủ của một cổng IP (theo sổ tình trạng, không có thì đọc từ tên cổng).</summary>
        private string HostOfPort(string port)
        {
            // The host from port health wins; otherwise the address is read from an IP-style port
            // name.
            if (_health != null && _health.Ports.TryGetValue(port, out var health) && health.Host != null)
                return NetworkAddress.Normalize(health.Host);
            var found = Regex.Match(port ?? string.Empty, @"^(?:IP_)?(\d{1,3}(?:\.\d{1,3}){3})(?:_\d+)?$");
            return found.Success ? NetworkAddress.Normalize(found.Groups[1].Value) : null;
        }

        /// <summary>
        /// Result of paper setup: the queue that ends up used and a detail text for the outcome.
        /// </summary>
        private sealed class PaperOutcome
        {
            public PaperOutcome(string printer, string detail) { Printer = printer; Detail = detail; }
            public string Printer { get; }
            public string Detail { get; }
        }
    }
}
