/*
 * Tests the printer-setup planner and the guided setup flow. One test drives AgentPrinterSetupFlow
 * end to end against a demo machine, using a scripted host. The others pass hand-built survey JSON
 * and PlanInputs to StandaloneSetup.Plan and its helpers, then check the plan rows that come back.
 * The Usb, Survey and Match helpers build the candidates and cloud matches each test needs, and
 * every survey offers the same three free USB ports. Assertions compare tuples or joined strings,
 * so one Equal checks several fields of a plan entry at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using SupportAgent.Core.AgentPrinterSetup;
using Xunit;

namespace SupportAgent.Tests
{
    public class StandaloneSetupTests
    {
        /// <summary>Answers every question with its first option and presses "Xong" on the first idle screen.</summary>
        private sealed class Host : IAgentSetupHost
        {
            /// <summary>
            /// Set once, to the first Cards screen that offers a Xong button; the test later reads
            /// its cards, and once it is non-null Show presses nothing more.
            /// </summary>
            public AgentScreenState Idle;

            /// <summary>
            /// Always returns the same answer, 0 with null and -1, whatever the question, so the
            /// flow never waits on input.
            /// </summary>
            public Task<AgentAnswer> AskAsync(AgentAsk ask, CancellationToken cancellationToken)
                => Task.FromResult(new AgentAnswer(0, null, -1));

            public void Show(AgentScreenState state)
            {
                var done = state.Buttons.FirstOrDefault(b => b.Text == "Xong");
                // Screens other than Cards, screens without Xong and any screen after the first
                // match are ignored, so the button's action runs at most once.
                if (state.Screen != AgentScreen.Cards || done == null || Idle != null) return;
                Idle = state;
                // Runs the button's action synchronously inside Show, as a click would.
                done.Action();
            }

            /// <summary>
            /// The remaining members do nothing, and the folder picker returns null.
            /// </summary>
            public void Activity(bool busy, string title, string detail, double? progress) { }
            public void Log(string line) { }
            public Task<string> PickFolderAsync(string description) => Task.FromResult<string>(null);
            public void OpenUrl(string url) { }
        }

        [Fact]
        public async Task GuidedSetupPlansInstallsTheUsbPrinterAndLeavesTheOfficePrinterOnTheLan()
        {
            // The "mixed" demo machine supplies the USB receipt printer and the LAN office printer
            // that the assertions below name.
            var machine = new DemoPrinterMachine("mixed");
            var host = new Host();
            // A GUID-named folder under the temp path gives each run its own working folder.
            var flow = new AgentPrinterSetupFlow(machine, host, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            AgentSetupSummary summary;
            // The 30-second token bounds the whole run, so a flow that never reaches the Xong
            // screen is cancelled rather than left hanging.
            using (var session = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                summary = await flow.RunAsync(AgentSetupMode.Setup, null, session.Token);

            // The demo machine records exactly three actions, all for the USB printer and in this
            // order: add it on its port, print one sample receipt, make it default.
            Assert.Equal(new[] { "add Xprinter XP-80C @USB001", "sample Xprinter XP-80C receipt 1", "default Xprinter XP-80C" }, machine.Done);
            // After setup the plan holds only the LAN printer, still Ready and preselected but
            // left uninstalled.
            var hp = Assert.Single(flow.Plan);
            Assert.Equal(("HP LaserJet M402", "lan", "192.168.1.20", SetupState.Ready, true),
                (hp.PrinterName, hp.Connection, hp.PortAddress, hp.State, hp.Preselected));
            var card = Assert.Single(host.Idle.Cards, c => c.Title == "HP LaserJet M402");
            Assert.Equal(("Máy văn phòng trong mạng", "Máy in mạng · 192.168.1.20"), (card.Chip, card.Subtitle));
            Assert.Equal("Xprinter XP-80C", Assert.Single(summary.Installed).Printer);
            // No failures, the USB printer made default, and the session not ended.
            Assert.Equal((0, "Xprinter XP-80C", false), (summary.Failed.Count(), summary.MadeDefault, summary.SessionEnded));
        }

        /// <summary>
        /// A null score yields an empty driverMatches array, otherwise one XP-80C match with that
        /// score; needsPort is written only when given, so its absence stays testable.
        /// </summary>
        private static JObject Usb(string name, string port, string instanceId = null, double? score = null, bool? needsPort = null)
        {
            var candidate = new JObject
            {
                ["source"] = "usb", ["name"] = name, ["portName"] = port, ["instanceId"] = instanceId,
                ["driverMatches"] = score == null ? new JArray()
                    : new JArray(new JObject { ["driver"] = "XP-80C", ["score"] = score }),
            };
            if (needsPort != null) candidate["needsPort"] = needsPort;
            return candidate;
        }

        /// <summary>
        /// Always lists USB001, USB002 and USB003 as free; the port-assignment test relies on that
        /// order.
        /// </summary>
        private static JObject Survey(params JObject[] candidates)
            => new JObject { ["usbPortsFree"] = new JArray("USB001", "USB002", "USB003"), ["candidates"] = new JArray(candidates) };

        /// <summary>
        /// Only id, vendor, model, certainty, receipt and choices vary; the model is passed twice
        /// and the other fields are fixed.
        /// </summary>
        private static CloudMatch Match(int id, string vendor, string model, bool certain = false, int? receipt = null, IReadOnlyList<CloudMatch> choices = null)
            => new CloudMatch(id, vendor, model, model, 1000, 0.9, certain, "", receipt, choices);

        /// <summary>
        /// A USBPRINT instance id on USB001 whose hardware prefix equals the id listed by the INF
        /// model in the inf case.
        /// </summary>
        private const string XpInstance = @"USBPRINT\XPRINTERXP-80C\7&1A&0&USB001";

        /// <summary>
        /// Each row picks one driver source: a matching INF, a full-score store match or a certain
        /// cloud match is preselected, a 0.67 store match is Ready but not preselected, and no
        /// match leaves NeedsDriver.
        /// </summary>
        [Theory]
        [InlineData("inf", "inf", true)]
        [InlineData("sure", "store", true)]
        [InlineData("cloud", "cloud", true)]
        [InlineData("weak", "store", false)]
        [InlineData("none", null, false)]
        public void UsbPrinterTakesTheSurestDriver(string have, string? source, bool preselected)
        {
            var inputs = new PlanInputs();
            if (have == "inf")
                inputs.Models = new[] { new InfModel("xp80.inf", InfKind.Printer, "XP-80C Printer", "Xprinter", new[] { @"USBPRINT\XPRINTERXP-80C" }, "d") };
            if (have == "cloud")
                inputs.Cloud = new Dictionary<string, CloudMatch> { ["XP-80C"] = Match(7, "Xprinter", "XP-80C", certain: true) };
            // Example: "sure" gives 1.0 and "none" gives null, so Usb writes no matches; "inf" and
            // "cloud" also carry a 0.67 store match, so the INF or cloud source must win over it.
            double? score = have == "sure" ? 1.0 : have == "none" ? (double?)null : 0.67;

            var p = Assert.Single(StandaloneSetup.Plan(Survey(Usb("XP-80C", "USB001", XpInstance, score)), inputs));

            // IsAuto must equal Preselected in every row, and InfPath is set only when the INF was
            // the source.
            Assert.Equal((have == "none" ? SetupState.NeedsDriver : SetupState.Ready, source, preselected, have == "inf" ? "xp80.inf" : null, preselected),
                (p.State, p.DriverSource, p.Preselected, p.InfPath, AgentPrinterSetupFlow.IsAuto(p)));
        }

        [Fact]
        public void DeviceThatHasNotReportedItsModel()
        {
            const string parent = @"USB\VID_0416&PID_5011\5&2A&0&1";
            var survey = Survey(Usb("USB Printing Support", null, parent, needsPort: true),
                Usb("Unknown Printer", "USB002", @"USBPRINT\UNKNOWN\7&1&0&USB002"));

            // With no inputs both candidates count as unidentified; the one without a port needs a
            // port and the one on USB002 needs a driver.
            var bare = StandaloneSetup.Plan(survey, new PlanInputs());
            Assert.Equal(new[] { SetupState.NeedsPort, SetupState.NeedsDriver }, bare.Select(p => p.State).ToArray());
            Assert.All(bare, p => Assert.True(p.Unidentified));

            // The store's generic receipt driver names the queue and installs without asking;
            // a present USBPRINT child makes its parent USB device no printer of its own.
            var generic = StandaloneSetup.Plan(survey, new PlanInputs
            {
                Cloud = new Dictionary<string, CloudMatch> { ["Unknown Printer"] = Match(3, "Generic", "POS-80", receipt: 80) },
                HardwareIds = new Dictionary<string, List<string>> { [parent] = new List<string>() },
            });
            var p80 = Assert.Single(generic);
            // The cloud match renames the queue and keeps USB002; Preselected stays false while
            // IsAuto is true.
            Assert.Equal(("Máy in hóa đơn K80", "USB002", "cloud", false, true),
                (p80.PrinterName, p80.PortName, p80.DriverSource, p80.Preselected, AgentPrinterSetupFlow.IsAuto(p80)));
        }

        [Fact]
        public void UsbPortsComeFromTheCandidateOrTheFreeListAndUsedPortsAreSkipped()
        {
            // A and C have no port, B claims USB001 and D claims USB009.
            var survey = Survey(Usb("A", null), Usb("B", "USB001"), Usb("C", null), Usb("D", "USB009"));
            // Trace: A gets USB003, because B holds USB001 and USB002 is used; B keeps USB001; C
            // finds no free port left; D is dropped, because its own port is in UsedPorts.
            var plan = StandaloneSetup.Plan(survey, new PlanInputs { UsedPorts = new[] { "USB002", "USB009" } });

            Assert.Equal(new[] { "A:USB003", "B:USB001", "C:" }, plan.Select(p => p.PrinterName + ":" + p.PortName));
            // C stays in the plan as NeedsPort rather than being dropped.
            Assert.Equal(SetupState.NeedsPort, plan[2].State);
        }

        [Fact]
        public void SerialDevicesOnboardPortsAndVendorInstallers()
        {
            var inputs = new PlanInputs
            {
                Models = new[] { new InfModel("ch341.inf", InfKind.Ports, "USB-SERIAL CH340", "wch", new[] { @"USB\VID_1A86&PID_7523" }, "d") },
                Serial = new[]
                {
                    new SerialDevice("CH340", @"USB\VID_1A86&PID_7523\5&1", null, "CH340", true, true),
                    new SerialDevice("PL2303", @"USB\VID_067B&PID_2303\5&2", null, "PL2303", true, true),
                    new SerialDevice("CH340 (COM5)", @"USB\VID_1A86&PID_7523\5&3", "COM5", "CH340", false, true),
                    new SerialDevice("Port (COM1)", @"ACPI\PNP0501\1", "COM1", null, false, false),
                    new SerialDevice("Port (COM3)", @"ACPI\PNP0501\3", "COM3", null, false, false),
                },
                UsedPorts = new[] { "COM3:" },
                Installers = new[] { Path.Combine("drivers", "XP-Setup.exe") },
            };

            // An empty survey leaves only the serial, COM and installer inputs to plan.
            var plan = StandaloneSetup.Plan(Survey(), inputs);

            // CH340 has a Ports INF matching its hardware prefix, so it is Ready and auto, while
            // PL2303 needs a driver; COM5 and COM1 become generic-text receipt queues; COM3 is
            // skipped because "COM3:" is used; the installer comes last.
            Assert.Equal(new[]
            {
                "SerialDriver|CH340|usb||Ready|True", "SerialDriver|PL2303|usb||NeedsDriver|False",
                "Printer|Máy in hóa đơn K80 (COM5)|com|COM5:|Ready|False", "Printer|Máy in hóa đơn K80 (COM1)|com|COM1:|Ready|False",
                "VendorInstaller|XP-Setup.exe|file||Ready|False",
            }, plan.Select(p => p.Kind + "|" + p.PrinterName + "|" + p.Connection + "|" + p.PortName + "|" + p.State + "|" + AgentPrinterSetupFlow.IsAuto(p)));
            Assert.Equal(("ch341.inf", "Generic / Text Only", inputs.Installers[0]), (plan[0].InfPath, plan[2].Driver.Driver, plan[4].InstallerPath));
            // Only the ACPI port on COM1 is flagged onboard.
            Assert.Equal(new[] { false, false, false, true, false }, plan.Select(p => p.Onboard));
        }

        [Fact]
        public void LanPrintersAreAppendedOnceUnderUniqueNamesAndPlannedOnTheirAddress()
        {
            var survey = Survey(
                new JObject { ["source"] = "network", ["name"] = "HP", ["address"] = "192.168.1.20",
                    ["driverMatches"] = new JArray(new JObject { ["driver"] = "HP Universal Printing PCL 6", ["score"] = 1.0 }) },
                new JObject { ["source"] = "network", ["name"] = "Old", ["address"] = "192.168.1.30" });
            survey["driverStore"] = new JArray("HP Universal Printing PCL 6", "XP-80C");
            var found = new[]
            {
                new LanFound("192.168.1.20", "HP LaserJet", false, "9100"),
                new LanFound("192.168.1.5", "Canon", false, "9100"),
                new LanFound("192.168.1.40", "XP-80C", false, "9100"),
                new LanFound("192.168.1.41", null, true, "9100"),
                new LanFound("192.168.1.42", "XP-80C", false, "9100"),
            };

            // Of the five found hosts, the one already in the survey and the one on the skip list
            // are excluded, so three are added.
            Assert.Equal(3, StandaloneSetup.AddLanPrinters(survey, found, new List<string> { "192.168.1.5" }));
            var names = ((JArray)survey["candidates"]).Select(c => (string)c["name"]).ToList();
            // The nameless host flagged true gets the receipt name plus its address, and the
            // second XP-80C gets its address appended so the name stays unique.
            Assert.Equal(new[] { "HP", "Old", "XP-80C", "Máy in hóa đơn K80 (192.168.1.41)", "XP-80C (192.168.1.42)" }, names);
            // Appended hosts take part in cloud queries as network connections.
            Assert.Contains(StandaloneSetup.CloudQueries(survey), q => q.Key == names.Last() && q.Connection == "network");
            // A repeat call adds nothing, and a HashSet works as the skip list just as a List
            // does.
            Assert.Equal(0, StandaloneSetup.AddLanPrinters(survey, found, new HashSet<string> { "192.168.1.5" }));

            // A reported name is matched to installed drivers, an ESC/POS answer gets a receipt
            // driver to try, and a host an installed printer uses is left out.
            var plan = StandaloneSetup.Plan(survey, new PlanInputs { UsedPorts = new[] { "IP_192.168.1.30" } });
            // Substring(10) strips the shared network prefix and leaves each host's last number;
            // Old is absent because its port is in UsedPorts, and the host flagged true is not
            // preselected.
            Assert.Equal(new[] { "20|HP Universal Printing PCL 6|True", "40|XP-80C|True", "41|XP-80C|False", "42|XP-80C|True" },
                plan.Select(p => p.Address.Substring(10) + "|" + p.Driver.Driver + "|" + p.Preselected));
            var hp = plan[0];
            // The HP printer is Ready and preselected, yet IsAuto is false; its port name comes
            // from NetworkAddress.PortNameFor.
            Assert.Equal(("lan", "192.168.1.20", NetworkAddress.PortNameFor("192.168.1.20"), SetupState.Ready, false),
                (hp.Connection, hp.PortAddress, hp.PortName, hp.State, AgentPrinterSetupFlow.IsAuto(hp)));
        }

        [Fact]
        public void CloudQueriesAndChangingTheModel()
        {
            // Candidates: a USB printer on USB001, a USB device with no port, a share that already
            // has a driver bound, and a LAN printer.
            var survey = Survey(Usb("POS-80", "USB001", XpInstance), Usb("USB Printing Support", null, @"USB\VID_1\2", needsPort: true),
                new JObject { ["source"] = "network", ["name"] = @"\\shop\hp", ["driverAlreadyBound"] = "HP" },
                new JObject { ["source"] = "network", ["name"] = "HP", ["address"] = "192.168.1.20" });
            // The key is lower-cased, but the dictionary ignores case, so the instance id as
            // written still finds its ids.
            var ids = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase) { [XpInstance.ToLowerInvariant()] = new List<string> { "a", "b" } };

            var queries = StandaloneSetup.CloudQueries(survey, ids);
            // Only the USB printer and the LAN printer are queried, and only the USB one carries
            // hardware ids.
            Assert.Equal(new[] { "POS-80|POS-80|usb|a,b", "HP|HP|network|" },
                queries.Select(q => q.Key + "|" + q.Name + "|" + q.Connection + "|" + string.Join(",", q.HardwareIds)));

            var choices = new[] { Match(11, "Xprinter", "XP-80C"), Match(12, "Rongta", "RP80") };
            var generic = StandaloneSetup.Plan(survey, new PlanInputs
            {
                Cloud = new Dictionary<string, CloudMatch> { ["POS-80"] = Match(10, "Generic", "POS-80", receipt: 80, choices: choices) },
            })[0];
            // Swapping in a choice renames the printer to vendor plus model, keeps its port and
            // connection, and makes it preselected.
            var moved = StandaloneSetup.WithCloud(generic, choices[1]);

            Assert.Equal(("Rongta RP80", "USB001", "usb", SetupState.Ready, true, "cloud", "RP80"),
                (moved.PrinterName, moved.PortName, moved.Connection, moved.State, moved.Preselected, moved.DriverSource, moved.Driver.Driver));
            Assert.Equal(12, moved.Cloud.PackageId);
            // The choice list is carried over whole, including the option now chosen.
            Assert.Equal(new[] { 11, 12 }, moved.Cloud.Choices.Select(c => c.PackageId));
        }

        /// <summary>
        /// Placeholder names and raw device paths count as unidentified; model names, including the
        /// generic receipt name, do not.
        /// </summary>
        [Theory]
        [InlineData("Unknown Printer", true)]
        [InlineData("USB Printing Support", true)]
        [InlineData(@"USB\VID_0416&PID_5011\5&2A", true)]
        [InlineData("Xprinter XP-80C", false)]
        [InlineData("Máy in hóa đơn K80", false)]
        [InlineData("HP LaserJet Printer", false)]
        public void IsUnidentified(string name, bool expected)
        {
            Assert.Equal(expected, StandaloneSetup.IsUnidentified(name));
        }

        [Fact]
        public void HardwareIdsAreFiledUnderTheDeviceAndItsUsbParent()
        {
            // One row where HardwareID is an array and CompatibleID a single string.
            var rows = JArray.Parse(@"[
                {""InstanceId"":""USBPRINT\\POS\\7&1&0&USB001"",""HardwareID"":[""USBPRINT\\POS80A1B2"",""POS80A1B2""],
                 ""CompatibleID"":""USBPRINT\\POS80"",""Parent"":""USB\\VID_0416&PID_5011\\5&2A&0&1""}]");

            var ids = StandaloneSetup.HardwareIdsByInstance(rows);

            // Expected order: hardware ids, then the compatible id, then the parent's id with its
            // instance suffix cut off.
            var expected = new[] { @"USBPRINT\POS80A1B2", "POS80A1B2", @"USBPRINT\POS80", @"USB\VID_0416&PID_5011" };
            Assert.Equal(2, ids.Count);
            // The device is looked up by its lower-cased instance id and the parent by its id as
            // given; both map to the same list.
            Assert.Equal(expected, ids[@"usbprint\pos\7&1&0&usb001"]);
            Assert.Equal(expected, ids[@"USB\VID_0416&PID_5011\5&2A&0&1"]);
        }
    }
}
