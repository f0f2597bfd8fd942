using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

using AC = SupportAgent.Core.AgentPrinterSetup;
using Core = SupportAgent.Core;

namespace SupportAgent.App.PrinterSetup
{
    /// <summary>Runs printer setup on the printer page of the agent's one main window: asks the customer's
    /// consent, drives the setup flow, forwards its log lines, honours the page's stop button, and steps the
    /// page back out when done.</summary>
    internal sealed class PrinterSetupSession
    {
        /// <summary>How long a finished screen stays up before the window steps back out — long enough to
        /// see "Xong", short enough that a success never feels stuck.</summary>
        private const int DoneLingerMs = 10000;

        /// <summary>One session for the whole agent.</summary>
        public static readonly PrinterSetupSession Shared = new PrinterSetupSession();

        private PrinterSetupSession() { }

        private static AgentForm Window()
        {
            var form = AgentForm.Live;
            if (form == null || form.IsDisposed)
                throw new InvalidOperationException("Không có cửa sổ chính để mở màn Cài máy in.");
            return form;
        }

        /// <summary>Asks the customer, on the printer page, whether printers may be set up on this computer.
        /// Only the first answer counts as consent; anything else — or no window at all — is a refusal.</summary>
        public async Task<bool> AskConsentAsync(CancellationToken cancellationToken)
        {
            // Unlike Window(), a missing or disposed window is treated as a refusal here, not
            // thrown.
            var form = AgentForm.Live;                              // no window / mid-teardown → refuse
            if (form == null || form.IsDisposed) return false;
            var printerView = await form.EnterPrinterModeAsync().ConfigureAwait(false);
            // Nothing has started yet: clear whatever screen a previous command left up.
            printerView.Show(new AC.AgentScreenState(AC.AgentScreen.Scanning, "Cài máy in",
                "Nhân viên hỗ trợ muốn cài máy in trên máy tính này.", new AC.AgentCard[0], new AC.AgentButton[0]));
            bool allowed = false;
            try
            {
                var answer = await form.AskAsync(AC.AgentPrinterSetupFlow.ConsentAsk(),
                    Core.AskKind.Permission, Core.AskQueue.PermissionTimeout, cancellationToken).ConfigureAwait(false);
                // Only the first choice counts as consent; any other answer index is a refusal.
                allowed = answer.Index == 0;
                return allowed;
            }
            finally
            {
                // Refused, or the ask failed: the page steps back out.
                if (!allowed) form.LeavePrinterModeAfter(0);
            }
        }

        /// <summary>Drives one setup on the customer's own page. Returns the JSON reply:
        /// {installed:[{printer,detail}],failed:[…],madeDefault,needsRestart,sessionEnded,closedByCustomer}.</summary>
        public Task<JObject> RunAsync(JObject args, Core.CommandHandlers handlers, string catalogBaseUrl,
            Action<string> sendLine, CancellationToken session)
        {
            return RunWithAsync(args, new AC.AgentPrinterMachine(handlers, catalogBaseUrl), sendLine, session);
        }

        /// <summary>Same, over the machine the host built. The page's stop button cancels the run; the page
        /// lingers on the finished screen (DoneLingerMs) before stepping back out, or leaves at once when stopped.</summary>
        public async Task<JObject> RunWithAsync(JObject args, AC.IAgentPrinterMachine machine,
            Action<string> sendLine, CancellationToken session)
        {
            var form = Window();
            var printerView = await form.EnterPrinterModeAsync().ConfigureAwait(false);
            // Any mode other than "printer" or "fix", including a missing or non-string one, runs
            // as full setup.
            var mode = args["mode"]?.Type == JTokenType.String ? args["mode"].ToString() : "setup";
            var modeValue = mode == "printer" ? AC.AgentSetupMode.Printer
                : mode == "fix" ? AC.AgentSetupMode.Fix : AC.AgentSetupMode.Setup;
            var onlyPrinter = args["printer"]?.Type == JTokenType.String ? args["printer"].ToString() : null;
            var flow = new AC.AgentPrinterSetupFlow(machine, printerView, null);

            // Per-machine progress goes out as a chat line too.
            Action<string> onLine = line => { try { sendLine(line); } catch (Exception) { } };
            // The task DeviceChangedAsync returns is discarded; the handler does not wait for the
            // page to settle.
            Action onDevice = () => flow.DeviceChangedAsync();       // observer: page and diagnosis settle again
            printerView.LogLine += onLine;
            form.DeviceChanged += onDevice;

            using (var closed = new CancellationTokenSource())
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(session, closed.Token))
            {
                // The page's stop button cancels the run.
                Action onStop = () => { try { closed.Cancel(); } catch (ObjectDisposedException) { } };
                form.PrinterStopRequested += onStop;
                AC.AgentSetupSummary summary;
                try
                {
                    summary = await flow.RunAsync(modeValue, onlyPrinter, linked.Token).ConfigureAwait(false);
                }
                finally
                {
                    // The handlers are removed even when the flow throws, so a later run never
                    // receives this run's lines or stops.
                    printerView.LogLine -= onLine;
                    form.DeviceChanged -= onDevice;
                    form.PrinterStopRequested -= onStop;
                }

                // Stopped from the page (and not by the session ending): step back out at once.
                bool closedByCustomer = closed.IsCancellationRequested && !session.IsCancellationRequested;
                form.LeavePrinterModeAfter(closedByCustomer ? 0 : DoneLingerMs);

                return new JObject
                {
                    ["installed"] = new JArray(summary.Installed.Select(o =>
                        new JObject { ["printer"] = o.Printer, ["detail"] = o.Detail })),
                    ["failed"] = new JArray(summary.Failed.Select(o =>
                        new JObject { ["printer"] = o.Printer, ["detail"] = o.Detail })),
                    ["madeDefault"] = summary.MadeDefault,
                    ["needsRestart"] = summary.NeedsRestart,
                    // The session's own token was cancelled — for whatever reason the customer did not choose.
                    ["sessionEnded"] = session.IsCancellationRequested,
                    ["closedByCustomer"] = closedByCustomer
                };
            }
        }

        /// <summary>Brings the printer page up in the main window, if there is one.</summary>
        public void Focus()
        {
            AgentForm.Live?.BringUpPrinter();
        }
    }
}
