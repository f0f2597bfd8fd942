/*
 * Decides which printer problems to show the user and summarises each printer's state. Notices
 * runs PrinterDoctor.Diagnose for every printer, drops problems that only matter while jobs wait,
 * and skips keys that the shared WatchState keeps quiet. It keeps at most one notice per main
 * queue, then makes the state forget keys whose problem is gone. StateOf uses the same findings,
 * queue status bits, device presence and reachability results to give NeedsFix, Off, Ready or
 * Unknown. IncidentEvent and IncidentLine turn a notice and the user's response into JSON records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public sealed class WatchNotice
    {
        public WatchNotice(InstalledPrinter printer, Finding finding, int waitingJobs)
        {
            Printer = printer;
            Finding = finding;
            WaitingJobs = waitingJobs;
        }

        public InstalledPrinter Printer { get; }

        public Finding Finding { get; }

        public int WaitingJobs { get; }

        /// <summary>
        /// The key joins the main queue and the finding code, as in "Office|paper-out". WatchState
        /// uses it to snooze or silence one problem on one printer.
        /// </summary>
        public string Key { get { return PrinterWatch.KeyOf(Printer, Finding.Code); } }

        public bool FixHere { get { return PrinterWatch.FixableHere(Finding.Fix); } }
    }

    public static class PrinterWatch
    {
        public static readonly TimeSpan Snooze = TimeSpan.FromMinutes(30);

        public static readonly TimeSpan BootQuiet = TimeSpan.FromMinutes(2);

        public static readonly TimeSpan FirstUpdateCheck = TimeSpan.FromMinutes(10);

        public static readonly TimeSpan UpdateEvery = TimeSpan.FromHours(24);

        public static readonly TimeSpan NetworkCheck = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Findings with these codes count only while at least one job waits on the printer's
        /// queues; with nothing waiting, Notices and StateOf ignore them.
        /// </summary>
        private static readonly HashSet<string> OnlyWhenWaiting = new HashSet<string>(StringComparer.Ordinal)
        {
            "usb-missing",
            "lan-unreachable",
            "com-missing",
            "bt-away",
            "bt-radio-off",
            "bt-unpaired",
            "offline-flag",
            "paper-out",
            "paper-jam",
            "door-open"
        };

        /// <summary>
        /// Bits tested against each HealthQueue.Status; either one makes StateOf treat the printer
        /// as asleep.
        /// </summary>
        const int StatusError = 0x0002;
        const int StatusOffline = 0x0080;

        public static string KeyOf(InstalledPrinter printer, string code)
        {
            return printer.MainQueue + "|" + code;
        }

        public static bool AutoFixable(Finding finding)
        {
            // Guesses are never fixed automatically. MovePort is automatic only for usb-moved or
            // com-moved with a target port, and SetOnline only for offline-flag; every other fix
            // needs the user.
            if (finding.Guess)
            {
                return false;
            }
            if (finding.Fix == FixKind.MovePort && (finding.Code == "usb-moved" || finding.Code == "com-moved") && !string.IsNullOrEmpty(finding.Target))
            {
                return true;
            }
            return finding.Fix == FixKind.SetOnline && finding.Code == "offline-flag";
        }

        public static List<Finding> AutoFixes(InstalledPrinter printer, HealthFacts facts)
        {
            return PrinterDoctor.Diagnose(printer, facts).Where(AutoFixable).ToList();
        }

        public static bool FixableHere(FixKind fix)
        {
            return fix == FixKind.MovePort || fix == FixKind.MoveToAddress || fix == FixKind.SetOnline
                || fix == FixKind.ClearJobs || fix == FixKind.StartSpooler || fix == FixKind.RestartDevice;
        }

        public static List<WatchNotice> Notices(IEnumerable<InstalledPrinter> printers, HealthFacts facts, WatchState state, DateTime nowUtc)
        {
            var notices = new List<WatchNotice>();
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (InstalledPrinter printer in printers)
            {
                // Waiting jobs are summed over every reported queue whose name matches one of the
                // printer's queues, ignoring case.
                int waiting = facts.Queues
                    .Where(q => printer.Queues.Contains(q.Name, StringComparer.OrdinalIgnoreCase))
                    .Sum(q => q.Jobs);
                foreach (Finding finding in PrinterDoctor.Diagnose(printer, facts))
                {
                    if (OnlyWhenWaiting.Contains(finding.Code) && waiting == 0)
                    {
                        continue;
                    }
                    var notice = new WatchNotice(printer, finding, waiting);
                    // The key is recorded before the quiet check, so a snoozed problem that is
                    // still present keeps its entry when Forget runs.
                    present.Add(notice.Key);
                    if (state.Quiet(notice.Key, nowUtc))
                    {
                        continue;
                    }
                    // Only the first unsnoozed finding per main queue becomes a notice, in the
                    // order Diagnose returns them.
                    if (!notices.Any(n => n.Printer.MainQueue == printer.MainQueue))
                    {
                        notices.Add(notice);
                    }
                }
            }
            // Keys no longer present are dropped. A problem silenced with Seen that clears and
            // later comes back is therefore shown again.
            state.Forget(present);
            return notices;
        }

        public static bool ShouldStayQuiet(TimeSpan sinceBoot, bool fullScreen)
        {
            return sinceBoot < BootQuiet || fullScreen;
        }

        public static PrinterState StateOf(InstalledPrinter printer, HealthFacts facts)
        {
            List<HealthQueue> queues = facts.Queues
                .Where(q => printer.Queues.Contains(q.Name, StringComparer.OrdinalIgnoreCase))
                .ToList();
            int waiting = queues.Sum(q => q.Jobs);
            // Any finding that counts under the same waiting rule as Notices gives NeedsFix;
            // snoozing does not affect this.
            bool needsFix = PrinterDoctor.Diagnose(printer, facts)
                .Any(f => !OnlyWhenWaiting.Contains(f.Code) || waiting != 0);
            if (needsFix)
            {
                return PrinterState.NeedsFix;
            }

            // Normalises the port, so "usb001:" becomes "USB001" for comparison with device ports.
            string port = printer.Port.Trim().TrimEnd(':').ToUpperInvariant();
            // The printer counts as asleep if any of its queues has the error or offline bit set
            // or is marked work-offline.
            bool asleep = queues.Any(q => (q.Status & (StatusError | StatusOffline)) != 0 || q.WorkOffline);

            if (port.StartsWith("USB", StringComparison.Ordinal))
            {
                // For a USB port, the state is Off if no present device sits on that port or the
                // printer is asleep; otherwise it is Ready.
                bool plugged = facts.Devices.Any(d => d.Present && string.Equals(d.Port, port, StringComparison.OrdinalIgnoreCase));
                if (!plugged || asleep)
                {
                    return PrinterState.Off;
                }
                return PrinterState.Ready;
            }

            var netTarget = PrinterDoctor.ReachTarget(printer, facts);
            if (netTarget != null)
            {
                bool answered;
                // With no reachability result for this host and port the state is Unknown; a host
                // that did not answer, or a sleeping printer, gives Off.
                if (!facts.Reachable.TryGetValue(PrinterDoctor.Key(netTarget.Value.Host, netTarget.Value.Port), out answered))
                {
                    return PrinterState.Unknown;
                }
                if (!answered || asleep)
                {
                    return PrinterState.Off;
                }
                return PrinterState.Ready;
            }

            // For printers that are neither on USB nor reachable by network, only the asleep flag
            // can be told apart; everything else is Unknown.
            if (asleep)
            {
                return PrinterState.Off;
            }
            return PrinterState.Unknown;
        }

        public static List<(InstalledPrinter, PrinterState)> Overview(IEnumerable<InstalledPrinter> printers, HealthFacts facts)
        {
            return printers.Select(p => (p, StateOf(p, facts))).ToList();
        }

        public static JObject IncidentEvent(WatchNotice notice, string choice, bool? fixedOk, bool? printOk, double seconds, bool auto)
        {
            string port = notice.Printer.Port.Trim().ToUpperInvariant();
            // The connection kind comes from the port prefix, and anything that is not USB, COM or
            // BTH is counted as lan.
            string kind = port.StartsWith("USB", StringComparison.Ordinal) ? "usb"
                : port.StartsWith("COM", StringComparison.Ordinal) ? "com"
                : port.StartsWith("BTH", StringComparison.Ordinal) ? "bluetooth" : "lan";
            // Holds fewer printer details than IncidentLine, with no queue names, port, problem
            // text or target, and adds the connection kind and auto flag. Example: seconds 12.345
            // is stored as 12.3.
            return new JObject
            {
                ["code"] = notice.Finding.Code,
                ["driver"] = notice.Printer.Driver,
                ["connection"] = kind,
                ["certain"] = !notice.Finding.Guess,
                ["choice"] = choice,
                ["fixed"] = fixedOk.HasValue ? (JToken)new JValue(fixedOk.Value) : JValue.CreateNull(),
                ["printOk"] = printOk.HasValue ? (JToken)new JValue(printOk.Value) : JValue.CreateNull(),
                ["seconds"] = Math.Round(seconds, 1),
                ["waiting"] = notice.WaitingJobs,
                ["auto"] = auto
            };
        }

        public static JObject IncidentLine(WatchNotice notice, string choice, bool? fixedOk, bool? printOk, string detail, DateTime nowUtc)
        {
            // The timestamp uses the round-trip "o" format. The record keeps the full printer and
            // finding details along with the user's choice and the outcome.
            return new JObject
            {
                ["at"] = nowUtc.ToString("o"),
                ["printer"] = notice.Printer.MainQueue,
                ["queues"] = new JArray(notice.Printer.Queues),
                ["driver"] = notice.Printer.Driver,
                ["port"] = notice.Printer.Port,
                ["code"] = notice.Finding.Code,
                ["problem"] = notice.Finding.Problem,
                ["fix"] = notice.Finding.Fix.ToString(),
                ["target"] = notice.Finding.Target,
                ["guess"] = notice.Finding.Guess,
                ["waiting"] = notice.WaitingJobs,
                ["choice"] = choice,
                ["fixed"] = fixedOk.HasValue ? (JToken)new JValue(fixedOk.Value) : JValue.CreateNull(),
                ["printOk"] = printOk.HasValue ? (JToken)new JValue(printOk.Value) : JValue.CreateNull(),
                ["detail"] = detail
            };
        }
    }

    public sealed class WatchState
    {
        /// <summary>
        /// Maps a notice key to the time until which it stays quiet.
        /// </summary>
        private readonly Dictionary<string, DateTime> _quietUntil = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        public void Later(string key, DateTime nowUtc)
        {
            // Later snoozes a key for Snooze (30 minutes) from now, while Seen silences it until
            // Forget drops the key.
            _quietUntil[key] = nowUtc + PrinterWatch.Snooze;
        }

        public void Seen(string key)
        {
            _quietUntil[key] = DateTime.MaxValue;
        }

        public bool Quiet(string key, DateTime nowUtc)
        {
            DateTime until;
            // Unknown keys are never quiet, and a snooze ends once now reaches the stored time.
            return _quietUntil.TryGetValue(key, out until) && nowUtc < until;
        }

        public void Forget(ISet<string> stillThere)
        {
            // Keys are copied with ToList first because removing from the dictionary while
            // enumerating its keys would fail.
            foreach (string key in _quietUntil.Keys.Where(k => !stillThere.Contains(k)).ToList())
            {
                _quietUntil.Remove(key);
            }
        }
    }
}
