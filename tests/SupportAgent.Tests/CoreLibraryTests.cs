/*
 * Calls the core's printer watch, setup funnel, remembered choices, ignored LAN devices and update
 * check directly. Printer lists and health facts are built from short lenient JSON literals, and
 * settings files go under a per-instance temporary folder that Dispose deletes. A fixed UTC Now
 * anchors every time comparison, so snooze lengths and install ages are measured from the same
 * instant. The update test serves exactly two requests from a local HttpListener and records the
 * path and Cache-Control header of each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    /// <summary>
    /// The core's jobs whose callers (a tray watcher, setup reports, the LAN scan's admin) are not
    /// in this program, called as those callers would, with their settings files in a temporary
    /// folder.
    /// </summary>
    public sealed class CoreLibraryTests : IDisposable
    {
        /// <summary>
        /// The fixed instant makes snooze and freshness checks deterministic; offsets such as
        /// AddMinutes(31) count from here.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2025, 3, 1, 8, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// xUnit makes one instance per test, so eight hex characters of a new Guid give each test
        /// its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public void Dispose()
        {
            // Tests that never write a file leave no folder, hence the check; the delete is
            // recursive so the CaiMayIn subfolder goes too.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        // What PrinterDoctor.Script prints, in Json.NET's lenient notation.
        private static HealthFacts Facts(string queues, string devices = "[]") =>
            HealthFacts.Parse(JObject.Parse("{queues:" + queues + ",devices:" + devices + ",drivers:['XP-80','TSC TE200'],spooler:{status:'Running'}}"),
                new Dictionary<string, string>());

        /// <summary>
        /// The rows use the same Name, DriverName and PortName keys that InstalledPrinters.From
        /// reads in InstalledPrintersTests.
        /// </summary>
        private static List<InstalledPrinter> Printers(string rows) => InstalledPrinters.From(JArray.Parse(rows));

        [Fact]
        public void Watch_ShowsOneNoticePerPrinter_AndHonoursSnoozes()
        {
            // Two queues are on USB ports with the same driver, and the third is on a network
            // port.
            List<InstalledPrinter> printers = Printers("[{Name:'Bếp',DriverName:'XP-80',PortName:'USB001'},"
                + "{Name:'Quầy',DriverName:'XP-80',PortName:'USB002'},{Name:'Kho',DriverName:'TSC TE200',PortName:'IP_192.168.1.60'}]");
            // The lower-case 'quầy' still has to match the printer 'Quầy'. Bếp is flagged
            // work-offline with 2 jobs, one in error. Kho carries status 16 (0x10) but has no
            // jobs.
            const string queues = "[{name:'Bếp',port:'USB001',driver:'XP-80',workOffline:true,jobs:2,jobErrors:1},"
                + "{name:'quầy',port:'USB002',driver:'XP-80',jobs:1},{name:'Kho',port:'IP_192.168.1.60',driver:'TSC TE200',status:16}]";
            // Only USB001's device is listed as present, so Quầy on USB002 counts as unplugged.
            const string plugged = "[{id:'USBPRINT\\\\XP-80\\\\7&1&0&USB001',present:true}";
            HealthFacts facts = Facts(queues, plugged + "]");
            var state = new WatchState();
            // Each notice is shown as its key, the number of waiting jobs, and a marker when
            // FixHere is set.
            string[] Shown(HealthFacts f, DateTime at) =>
                PrinterWatch.Notices(printers, f, state, at).Select(n => n.Key + " " + n.WaitingJobs + (n.FixHere ? " fix" : "")).ToArray();

            // Kho is out of paper, but nobody is printing to it.
            Assert.Equal(new[] { "Bếp|offline-flag 2 fix", "Quầy|usb-missing 1" }, Shown(facts, Now));
            // Snoozing Bếp's offline-flag notice does not hide Bếp; its next problem, jobs-stuck,
            // takes its place one minute later.
            state.Later("Bếp|offline-flag", Now);
            Assert.Equal(new[] { "Bếp|jobs-stuck 2 fix", "Quầy|usb-missing 1" }, Shown(facts, Now.AddMinutes(1)));
            // Marking Quầy's notice as seen hides it for as long as the problem lasts.
            state.Seen("Quầy|usb-missing");
            // By 31 minutes after the snooze was set, Bếp's offline-flag notice is back.
            Assert.Equal(new[] { "Bếp|offline-flag 2 fix" }, Shown(facts, Now.AddMinutes(31)));
            // Quầy plugged back in, then out again: a problem that went away is shown anew.
            Shown(Facts(queues, plugged + ",{id:'USBPRINT\\\\XP-80\\\\7&2&0&USB002',present:true}]"), Now.AddMinutes(32));
            // With the device missing again, Quầy's notice reappears even though it was marked
            // seen earlier.
            Assert.Equal(new[] { "Bếp|offline-flag 2 fix", "Quầy|usb-missing 1" }, Shown(facts, Now.AddMinutes(33)));
        }

        /// <summary>
        /// Only an offline flag, or a USB move that is not a guess, is applied without asking. A
        /// guessed USB move, a COM move with no target, a move to COM5: and a LAN address move all
        /// wait for the user.
        /// </summary>
        [Theory]
        [InlineData("usb-moved", FixKind.MovePort, "USB002", false, true)]
        [InlineData("usb-moved", FixKind.MovePort, "USB002", true, false)]
        [InlineData("com-moved", FixKind.MovePort, null, false, false)]
        [InlineData("bt-moved", FixKind.MovePort, "COM5:", false, false)]
        [InlineData("lan-moved", FixKind.MoveToAddress, "192.168.1.77", false, false)]
        [InlineData("offline-flag", FixKind.SetOnline, null, false, true)]
        public void Watch_FixesWithoutAskingOnlyCertainMovesAndTheOfflineFlag(string code, FixKind fix, string? target, bool guess, bool auto)
        {
            Assert.Equal(auto, PrinterWatch.AutoFixable(new Finding(code, "", fix, target, null, guess)));
        }

        [Theory]
        [InlineData("USB001", 0, false, 0, true, PrinterState.Ready)]
        [InlineData("USB001:", 0, false, 0, false, PrinterState.Off)]
        [InlineData("USB001", 0, false, 1, false, PrinterState.NeedsFix)]
        [InlineData("IP_192.168.1.60", 0, false, 0, null, PrinterState.Unknown)]
        [InlineData("IP_192.168.1.60", 0, false, 0, false, PrinterState.Off)]
        [InlineData("IP_192.168.1.60", 0, true, 0, true, PrinterState.Off)]
        [InlineData("IP_192.168.1.60", 0, false, 0, true, PrinterState.Ready)]
        [InlineData("COM3", 0x2, false, 0, null, PrinterState.Off)]
        [InlineData("COM3", 0, false, 0, null, PrinterState.Unknown)]
        public void Watch_TellsEachPrintersState(string port, int status, bool offline, int jobs, bool? answered, PrinterState expected)
        {
            // answered: the USB device is present, or the network address answered the probe.
            HealthFacts facts = Facts("[{name:'Bếp',port:'" + port + "',driver:'XP-80',status:" + status + ",workOffline:" + (offline ? "true" : "false") + ",jobs:" + jobs + "}]",
                answered == true && port.StartsWith("USB") ? "[{id:'USBPRINT\\\\XP-80\\\\7&1&0&USB001',present:true}]" : "[]");
            // Reachability is keyed by PrinterDoctor.Key of the address and port 9100. It is set
            // only when answered is not null, so a null leaves the network queue unprobed.
            if (answered != null) facts.Reachable[PrinterDoctor.Key("192.168.1.60", 9100)] = answered.Value;

            // Ready needs the device present or the address to answer. An unplugged USB queue is
            // Off, or NeedsFix once a job waits. A work-offline network queue is Off even when it
            // answers, and a COM port moves from Unknown to Off only on status 0x2.
            Assert.Equal(expected, PrinterWatch.Overview(Printers("[{Name:'Bếp',DriverName:'XP-80',PortName:'" + port + "'}]"), facts).Single().Item2);
        }

        [Fact]
        public void Funnel_ReadsTheDownloadsToken_AndThePrintersTheInstallAdded()
        {
            // The text is a Zone.Identifier stream. The token comes from HostUrl's t parameter,
            // not from ReferrerUrl's.
            Assert.Equal("Ab_9-x", SetupFunnel.DownloadToken(
                "[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://portal.example/?t=other\r\nHostUrl=https://portal.example/tai?v=2&t=Ab_9-x\r\n"));

            List<InstalledPrinter> now = Printers("[{Name:'Canon LBP2900'},{Name:'XP-80C'},{Name:'Quầy - In tem'},{Name:'Quầy - In hóa đơn'}]");
            // The first printer's name is in the earlier list in lower case, so names compare
            // ignoring case. Both Quầy queues are left out through the third list, which names
            // only one of them, in upper case.
            Assert.Equal(new[] { "XP-80C" }, SetupFunnel.Appeared(new[] { "canon lbp2900" }, now, new[] { "QUẦY - IN HÓA ĐƠN" }).Select(p => p.Name));
            // With no earlier list, no printer counts as newly added.
            Assert.Empty(SetupFunnel.Appeared(null, now, new string[0]));
        }

        [Theory]
        [InlineData("HostUrl=http://portal.example/?T=abc&t=ok1", "ok1")]
        [InlineData("HostUrl=https://portal.example/?t=a.b&t=ok", null)]
        [InlineData("HostUrl=file:///C:/tai/?t=ok", null)]
        public void Funnel_TakesOnlyAWellFormedTokenFromTheHostUrl(string zone, string? token)
        {
            // T in upper case is skipped and t is read from a plain-http URL. A malformed first t
            // value gives null instead of falling through to a later t, and a file URL gives null.
            Assert.Equal(token, SetupFunnel.DownloadToken(zone));
        }

        [Theory]
        [InlineData(SetupState.NeedsDriver, false, "usb", true, "installed")]
        [InlineData(SetupState.Ready, true, "usb", false, "failed")]
        [InlineData(SetupState.NeedsDriver, false, "lan", null, "no-driver")]
        [InlineData(SetupState.NeedsPort, true, "usb", null, "no-port")]
        [InlineData(SetupState.Ready, false, "lan", null, "office-lan")]
        [InlineData(SetupState.Ready, false, "usb", null, "not-ticked")]
        [InlineData(SetupState.Ready, true, "lan", null, "closed")]
        public void Funnel_NamesWhyAnOfferDidOrDidNotInstall(SetupState state, bool ticked, string connection, bool? installOk, string reason)
        {
            // Only the kind, name, connection, state and ticked flag matter here; the other
            // arguments are null.
            var offer = new SetupProposal(SetupKind.Printer, "XP-80C", connection, null, null, null, null, null, null, null, state, ticked);
            // With an install result the reason is installed or failed. Without one: NeedsDriver
            // gives no-driver, NeedsPort gives no-port even when ticked, an unticked LAN or USB
            // offer gives office-lan or not-ticked, and a ticked LAN offer gives closed.
            Assert.Equal(reason, SetupFunnel.OutcomeReason(offer, installOk));
        }

        [Fact]
        public void DualUseChoices_RemembersQueueNames_KeepingTheFirst256()
        {
            string path = Path.Combine(_folder, "CaiMayIn", "cach-dung.json");
            var choices = new DualUseChoices(path);
            // Names are trimmed and lower-cased, while blank and null entries are dropped.
            choices.Add(new[] { " XP-80C ", " ", null });
            Assert.True(choices.All().SetEquals(new[] { "xp-80c" }));

            // With 300 more names added, 301 are offered; the set is held at 256 and still
            // includes q255.
            choices.Add(Enumerable.Range(0, 300).Select(i => "Q" + i.ToString("D3")));
            HashSet<string> all = choices.All();
            Assert.Equal(256, all.Count);
            Assert.Contains("q255", all);
            Assert.DoesNotContain("XP-80C", all);

            // An unreadable file gives an empty set rather than an exception.
            File.WriteAllText(path, "{hỏng");
            Assert.Empty(choices.All());
        }

        [Theory]
        [InlineData("XP-80C", " usb001: ", 2.0, true)]
        [InlineData("TSC TE200", "USB001", 2.0, true)]
        [InlineData("XP-80C", "USB001", 25.0, false)]
        [InlineData("XP-80C", "USB001", -0.05, true)]
        [InlineData("XP-80C", "USB001", -0.1, false)]
        [InlineData("Canon LBP2900", "USB001", 2.0, false)]
        public void DualUseChoices_AsksForPaperOnlyOnAFreshLabelOrReceiptPrinter(string name, string port, double hoursAgo, bool asked)
        {
            // The name doubles as the driver and as the only queue, with no label or receipt queue
            // set.
            var printer = new InstalledPrinter(name, name, port, 0, new[] { name }, null, null);
            var installed = new Dictionary<string, DateTime> { ["USB001"] = Now.AddHours(-hoursAgo) };

            // The port " usb001: " still matches the key USB001, so case, spaces and the colon are
            // ignored. A printer 2 hours old is asked and one 25 hours old is not. An install 0.05
            // hours (3 minutes) in the future is asked, but 0.1 hours is not. The third name is
            // never asked.
            Assert.Equal(asked, DualUseChoices.PaperUnsetAndFresh(printer, new HashSet<string>(), installed, Now));
        }

        [Theory]
        [InlineData("Máy in quầy", "Máy in quầy 2", null, true)]
        [InlineData("Máy in quầy", "Máy in quầy", null, false)]
        [InlineData("XP-80C", "XP-80C", null, false)]
        [InlineData("Máy in quầy", "Máy in quầy - In tem", "Máy in quầy - In hóa đơn", false)]
        public void DualUseChoices_AsksTheUseOnlyOfANewPrinterWhoseNameTellsNothing(string name, string queue, string? receiptQueue, bool asked)
        {
            // The driver is generic. A queue name outside the known set is asked, one matching the
            // set ignoring case is not, a model-like name is not, and a label/receipt pair is not.
            var printer = new InstalledPrinter(name, "Generic Driver", "USB001", 0, new[] { queue }, receiptQueue == null ? null : queue, receiptQueue);
            Assert.Equal(asked, DualUseChoices.NeedsUse(printer, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "máy in quầy" }));
        }

        [Fact]
        public void IgnoredLanDevices_HidesOnlyUnidentifiedDevicesAtIgnoredAddresses()
        {
            string path = Path.Combine(_folder, "CaiMayIn", "thiet-bi-bo-qua.json");
            var ignored = new IgnoredLanDevices(path);
            ignored.Add(new[] { "192.168.001.050", "máy lạ", "10.0.0.7" });
            Assert.True(ignored.All().SetEquals(new[] { "192.168.1.50", "10.0.0.7" }));

            var found = new[]
            {
                new LanFound("192.168.1.050", null, false, "9100"),
                new LanFound("10.0.0.7", null, true, "9100"),
                new LanFound("192.168.1.51", null, false, "9100"),
            };
            Assert.Equal(new[] { "10.0.0.7", "192.168.1.51" }, ignored.Visible(found).Select(f => f.Address));

            File.WriteAllText(path, "không phải JSON");
            // An unreadable file ignores nothing, so all three devices show.
            Assert.Equal(3, ignored.Visible(found).Count());
        }

        [Fact]
        public async Task UpdateCheck_ReadsTheManifestUncached_ButFetchesNoInstallerOverPlainHttp()
        {
            // A free local port keeps the listener from clashing with anything else running.
            string root = "http://127.0.0.1:" + SupportHubFixture.FreePort() + "/";
            // The version 99.0.0 is newer than 1.0.0, but the manifest and installer URLs are
            // plain http on the same root.
            string manifest = new JObject { ["version"] = "99.0.0", ["url"] = root + "setup.exe", ["sha256"] = new string('a', 64), ["sizeBytes"] = 3 }.ToString();
            var asked = new List<string>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(root);
                listener.Start();
                // The server answers exactly two requests and then ends: /m.json gets the
                // manifest, and any other path gets 404 with an empty body.
                Task serve = Task.Run(async () =>
                {
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext context = await listener.GetContextAsync();
                        asked.Add(context.Request.Url.AbsolutePath + " " + context.Request.Headers["Cache-Control"]);
                        byte[] body = context.Request.Url.AbsolutePath == "/m.json" ? Encoding.UTF8.GetBytes(manifest) : new byte[0];
                        context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                using (var client = new UpdateClient(5000))
                {
                    // The policy trusts only an https manifest and download on one host.
                    UpdateCheck check = await client.CheckAsync("1.0.0", true, CancellationToken.None, root + "m.json");
                    Assert.Equal(UpdateAction.None, check.Decision.Action);
                    Assert.Equal("Bản cập nhật trỏ tới một địa chỉ khác nơi phát hành.", check.Decision.Reason);
                    Assert.Null(check.InstallerPath);
                    Assert.Null(check.Failure);

                    // A 404 comes back as a Failure message carrying the status code, not as an
                    // exception.
                    UpdateCheck gone = await client.CheckAsync("1.0.0", true, CancellationToken.None, root + "gone.json");
                    Assert.Equal("Không đọc được thông tin bản cập nhật (HTTP 404).", gone.Failure);
                }
                // Awaiting the server ensures both responses finished before the listener is
                // disposed and asked is read.
                await serve;
            }
            // Both requests sent Cache-Control: no-cache, and there was no third request, so no
            // installer was fetched.
            Assert.Equal(new[] { "/m.json no-cache", "/gone.json no-cache" }, asked);
        }
    }
}
