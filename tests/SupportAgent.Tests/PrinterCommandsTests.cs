/*
 * Exercises CommandHandlers and AgentPrinterMachine end to end through PowerShellRunner. The
 * spooler, registry, ports and devices live in the JSON state file that PrintStandIn copies fresh
 * for each test. A test usually edits that file to set up a case, calls one command, then reads
 * the file back to see what the scripts changed. Failure rows instead check the CommandException's
 * ErrorCode and that the state stayed as it was. The collection runs without parallelism because
 * these settings are process-wide environment variables, and its fixture keeps WS-Discovery probes
 * on loopback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using SupportAgent.Core.AgentPrinterSetup;
using Xunit;

namespace SupportAgent.Tests
{
    /// <summary>
    /// The stand-in's settings are process-wide environment variables, so these tests run one at
    /// a time and never beside another collection.
    /// </summary>
    [CollectionDefinition("PowerShell stand-in", DisableParallelization = true)]
    public sealed class PowerShellStandInCollection : ICollectionFixture<LoopbackDiscovery>
    {
    }

    /// <summary>
    /// The printer discovery's WS-Discovery probe stays on this machine for the whole collection
    /// (the commands and the guided setup both discover printers).
    /// </summary>
    public sealed class LoopbackDiscovery : IDisposable
    {
        /// <summary>
        /// Set when the collection fixture is created, before its first test, and cleared in
        /// Dispose after its last, so every test in the collection probes 127.0.0.1.
        /// </summary>
        public LoopbackDiscovery() => Environment.SetEnvironmentVariable("SUPPORT_WSD_ADDRESS", "127.0.0.1");

        public void Dispose() => Environment.SetEnvironmentVariable("SUPPORT_WSD_ADDRESS", null);
    }

    /// <summary>
    /// The agent's printer commands, scripts unchanged, through the real PowerShellRunner on the
    /// stand-in for Windows PowerShell and the print spooler (stubs/powershell), each over a fresh
    /// copy of the sample state.
    /// </summary>
    [Collection("PowerShell stand-in")]
    public sealed class PrinterCommandsTests : IDisposable
    {
        /// <summary>
        /// Constructed per test, so each test gets its own copy of the sample state along with the
        /// two environment variables pointing at it.
        /// </summary>
        private readonly PrintStandIn _standIn = new PrintStandIn();
        // After _standIn: the runner reads SUPPORT_POWERSHELL when it is made.
        private readonly CommandHandlers _handlers = new CommandHandlers(new PowerShellRunner());

        /// <summary>
        /// Restores the environment variables and deletes the copied state folder.
        /// </summary>
        public void Dispose() => _standIn.Dispose();

        /// <summary>
        /// Re-reads the file on each call, so assertions see what the scripts last wrote rather
        /// than an earlier copy.
        /// </summary>
        private JObject State() => JObject.Parse(File.ReadAllText(_standIn.State));

        /// <summary>
        /// Read, change, write back: the whole state file is rewritten before the command under
        /// test runs, since the scripts read it from disk.
        /// </summary>
        private void Edit(Action<JObject> change)
        {
            JObject state = State();
            change(state);
            File.WriteAllText(_standIn.State, state.ToString());
        }

        /// <summary>
        /// Returns null when no printer has that exact name; this comparison is case-sensitive.
        /// </summary>
        private JObject Printer(string name) => State()["printers"].OfType<JObject>().FirstOrDefault(p => (string)p["name"] == name);

        /// <summary>
        /// Asserts that the call throws exactly CommandException and returns it, so the caller can
        /// check ErrorCode or Message.
        /// </summary>
        private static async Task<CommandException> Fails(Func<Task> action) => await Assert.ThrowsAsync<CommandException>(action);

        /// <summary>
        /// With the spooler running, the info reports status 4 and all 3 queues. Stopped, it
        /// reports status 1 and 0 queues, while the machine facts stay as in the sample state.
        /// </summary>
        [Theory]
        [InlineData("Running", 4, 3)]
        [InlineData("Stopped", 1, 0)]
        public async Task GetSystemInfo_ReadsTheMachineAndTheSpooler(string spooler, int status, int printers)
        {
            Edit(s => s["spooler"]["status"] = spooler);
            JObject info = await _handlers.GetSystemInfoAsync();
            Assert.Equal("Microsoft Windows 10 Pro", (string)info["osCaption"]);
            Assert.Equal("QUAY-THU-NGAN", (string)info["computerName"]);
            Assert.Equal(8078, (int)info["totalMemoryMb"]);
            Assert.Equal(87040, (int)info["systemDriveFreeMb"]);
            Assert.Equal(1, (int)info["networkAdaptersUp"]);
            Assert.Equal(status, (int)info["spoolerStatus"]);
            Assert.Equal(printers, (int)info["printerCount"]);
        }

        [Fact]
        public async Task DetectPrinters_ListsTheQueues_AndFailsWhileTheSpoolerIsStopped()
        {
            // Queue names come back in the sample state's order. The second queue, the label
            // printer, has PrinterStatus 16.
            JObject found = await _handlers.DetectPrintersAsync();
            Assert.Equal(new[] { "XP-80C", "TSC TE200", "Canon LBP2900" }, found["printers"].Select(p => (string)p["Name"]));
            Assert.Equal(16, (int)found["printers"][1]["PrinterStatus"]);

            // Stopping the spooler turns the same call into a CommandException.
            Edit(s => s["spooler"]["status"] = "Stopped");
            await Fails(() => _handlers.DetectPrintersAsync());
        }

        /// <summary>
        /// The lookup ignores case, so the lowercase spelling finds the first queue. For a name
        /// with no queue, driver and offline are null, while the spooler and USB checks still pass.
        /// </summary>
        [Theory]
        [InlineData("xp-80c", true, "XP-80C", false)]
        [InlineData("Canon LBP2900", true, "Canon LBP2900", true)]
        [InlineData("Máy không có", false, null, null)]
        public async Task DiagnosePrinter_ChecksSpoolerQueueAndUsb(string name, bool detected, string? driver, bool? offline)
        {
            // Marks the third queue offline so that the second row can expect offline to be true.
            Edit(s => s["printers"][2]["status"] = "Offline");
            JObject result = await _handlers.DiagnosePrinterAsync(name);
            Assert.True((bool)result["spoolerRunning"]);
            Assert.True((bool)result["usbDetected"]);
            Assert.Equal(detected, (bool)result["printerDetected"]);
            Assert.Equal(driver, (string)result["driverName"]);
            Assert.Equal(offline, (bool?)result["offline"]);
        }

        /// <summary>
        /// The USB printer that has a device on USB002 but no queue is offered as a USB candidate,
        /// and USB002 is the only free USB port. With discovery kept on loopback, no network
        /// candidate is expected.
        /// </summary>
        [Fact]
        public async Task DiscoverPrinters_OffersTheUsbPrinterWithoutDriver()
        {
            JObject result = await _handlers.DiscoverPrintersAsync();
            JObject usb = result["candidates"].OfType<JObject>().Single(c => (string)c["name"] == "Xprinter XP-365B");
            Assert.Equal("usb", (string)usb["source"]);
            Assert.Equal("USB002", (string)usb["portName"]);
            Assert.Equal(new[] { "USB002" }, result["usbPortsFree"].Select(p => (string)p));
            Assert.Equal(4, (int)result["driverStoreSize"]);
            Assert.Empty(result["network"]);
        }

        /// <summary>
        /// The generic text driver is in the store but not installed, so its result has no
        /// alreadyPresent key. The first queue's driver is already installed, so the key appears. A
        /// model absent from the store fails with DRIVER_NOT_FOUND.
        /// </summary>
        [Theory]
        [InlineData("Generic / Text Only", null, false)]
        [InlineData("XP-80C", null, true)]
        [InlineData("HP LaserJet 9999", "DRIVER_NOT_FOUND", false)]
        public async Task InstallPrinterDriver_ByName_AddsItFromTheDriverStore(string model, string? error, bool alreadyPresent)
        {
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => _handlers.InstallPrinterDriverAsync(model))).ErrorCode);
                return;
            }
            JObject result = await _handlers.InstallPrinterDriverAsync(model);
            Assert.True((bool)result["installed"]);
            // Only whether the key is present is checked, not its value.
            Assert.Equal(alreadyPresent, result["alreadyPresent"] != null);
            Assert.True((bool)State()["drivers"].Single(d => (string)d["name"] == model)["installed"]);
        }

        /// <summary>
        /// The first INF lists one model under NTamd64, with a trailing comment on its line. The
        /// second has no sections and must fail with DRIVER_INSTALL_FAILED.
        /// </summary>
        [Theory]
        [InlineData("[Version]\nClass=Printer\nProvider=%Mfg%\n[Manufacturer]\n%Mfg% = Xp, NTamd64\n[Xp.NTamd64]\n\"Xprinter XP-365B\" = Xp365b, USBPRINT\\XPRINTERXP-365B8C1F ; model\n[Strings]\nMfg = \"Xprinter\"\n", null)]
        [InlineData("; no sections at all\n", "DRIVER_INSTALL_FAILED")]
        public async Task InstallPrinterDriver_FromServerPackage_RunsTheInfThroughPnputil(string inf, string? error)
        {
            // Wraps the handler call so ServePackage can pass in its local server's base address.
            // The other arguments stay the same across rows.
            Task<JObject> install(string api) => _handlers.InstallPrinterDriverFromServerAsync(
                "Xprinter XP-365B", 5, "sdt_0123456789abcdefXYZ", api, CancellationToken.None);
            // The zip holds a single entry, driver/x64/xp365b.inf.
            byte[] package = ZipWith("driver/x64/xp365b.inf", inf);
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => ServePackage(package, install))).ErrorCode);
                return;
            }
            JObject result = await ServePackage(package, install);
            Assert.True((bool)result["installed"]);
            Assert.Equal(new[] { "Xprinter XP-365B" }, result["newDrivers"].Select(d => (string)d));
            // Plug and Play finished the USB printer that had no driver: it works and has its queue.
            Assert.Equal("USB002", (string)Printer("Xprinter XP-365B")["portName"]);
            Assert.Equal(0, (int)State()["pnpDevices"].Single(d => (string)d["friendlyName"] == "Xprinter XP-365B")["problem"]);
        }

        /// <summary>
        /// Rows cover a new queue on a free USB port and re-adding an existing queue, which reports
        /// alreadyPresent. They also cover a network queue whose IP_ port is created with its
        /// address, an unknown USB port, an address with an octet over 255, and an unknown driver.
        /// </summary>
        [Theory]
        [InlineData("Quầy 2", "USB002", "XP-80C", null, null)]
        [InlineData("XP-80C", "USB001", "XP-80C", null, null)]
        [InlineData("Tem kho", "IP_192.168.1.61", "TSC TE200", "192.168.1.61", null)]
        [InlineData("Quầy 2", "USB009", "XP-80C", null, "PORT_NOT_FOUND")]
        [InlineData("Tem kho", "IP_192.168.1.61", "TSC TE200", "192.168.1.300", "PORT_NOT_FOUND")]
        [InlineData("Quầy 2", "USB002", "Không có driver", null, "DRIVER_NOT_FOUND")]
        public async Task AddPrinter_CreatesTheQueue(string name, string port, string driver, string? address, string? error)
        {
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => _handlers.AddPrinterAsync(name, port, driver, address))).ErrorCode);
                // A failed add leaves the sample's 3 queues as they were.
                Assert.Equal(3, State()["printers"].Count());
                return;
            }
            bool present = Printer(name) != null;
            JObject result = await _handlers.AddPrinterAsync(name, port, driver, address);
            Assert.True((bool)result["added"]);
            // A missing alreadyPresent key reads as null and counts as false.
            Assert.Equal(present, (bool?)result["alreadyPresent"] ?? false);
            Assert.Equal(port, (string)Printer(name)["portName"]);
            Assert.Equal(driver, (string)Printer(name)["driverName"]);
            // The port must exist in the state afterwards. USB ports carry a null hostAddress,
            // matching the null address in those rows.
            Assert.Equal(address, (string)State()["ports"].Single(p => (string)p["name"] == port)["hostAddress"]);
        }

        /// <summary>
        /// The first queue moves from USB001 to USB002. An unknown printer or port leaves it on
        /// USB001.
        /// </summary>
        [Theory]
        [InlineData("XP-80C", "USB002", null)]
        [InlineData("Máy không có", "USB002", "PRINTER_NOT_FOUND")]
        [InlineData("XP-80C", "USB009", "PORT_NOT_FOUND")]
        public async Task ChangePrinterPort_MovesTheQueue(string name, string port, string? error)
        {
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => _handlers.ChangePrinterPortAsync(name, port))).ErrorCode);
                Assert.Equal("USB001", (string)Printer("XP-80C")["portName"]);
                return;
            }
            JObject result = await _handlers.ChangePrinterPortAsync(name, port);
            Assert.Equal("USB001", (string)result["previousPort"]);
            Assert.Equal(port, (string)Printer(name)["portName"]);
        }

        /// <summary>
        /// A stopped spooler with start type Manual is started. With Disabled, the handler fails
        /// with SPOOLER_RESTART_FAILED, unlike AgentPrinterMachine.StartSpoolerAsync in
        /// Setup_StartsADisabledSpooler.
        /// </summary>
        [Theory]
        [InlineData("Manual", null)]
        [InlineData("Disabled", "SPOOLER_RESTART_FAILED")]
        public async Task RestartSpooler_StartsItAgain(string startType, string? error)
        {
            Edit(s => s["spooler"] = new JObject { ["status"] = "Stopped", ["startType"] = startType });
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => _handlers.RestartSpoolerAsync())).ErrorCode);
                return;
            }
            JObject result = await _handlers.RestartSpoolerAsync();
            Assert.True((bool)result["running"]);
            Assert.Equal("Running", (string)State()["spooler"]["status"]);
        }

        [Fact]
        public async Task PrintTestPage_ReachesThePrinter()
        {
            // The page is recorded once, on the first queue's USB001 port, with text naming the
            // printer.
            JObject result = await _handlers.PrintTestPageAsync("XP-80C");
            Assert.True((bool)result["printed"]);
            JObject page = (JObject)State()["printed"].Single();
            Assert.Equal("USB001", (string)page["port"]);
            Assert.Contains("May in: XP-80C", (string)page["text"]);
        }

        /// <summary>
        /// The label queue is out of paper in the sample state, and the other name has no queue.
        /// Each message carries its own hint, and nothing reaches printed.
        /// </summary>
        [Theory]
        [InlineData("TSC TE200", "hết giấy")]
        [InlineData("Máy không có", "Không gửi được")]
        public async Task PrintTestPage_ReportsAPrinterThatCannotPrint(string name, string hint)
        {
            CommandException error = await Fails(() => _handlers.PrintTestPageAsync(name));
            Assert.Equal("PRINT_TEST_FAILED", error.ErrorCode);
            Assert.Contains(hint, error.Message);
            Assert.Empty(State()["printed"]);
        }

        /// <summary>
        /// Success sets LegacyDefaultPrinterMode to 1 and makes the printer the default, which
        /// AgentPrinterMachine reads back. An unknown name fails and the value stays 0.
        /// </summary>
        [Theory]
        [InlineData("XP-80C", null, 1)]
        [InlineData("Máy không có", "PRINTER_NOT_FOUND", 0)]
        public async Task SetDefaultPrinter_TurnsOffWindowsManagedDefault(string name, string? error, int legacyMode)
        {
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => _handlers.SetDefaultPrinterAsync(name))).ErrorCode);
            }
            else
            {
                Assert.True((bool)(await _handlers.SetDefaultPrinterAsync(name))["windowsManagedTurnedOff"]);
                Assert.Equal(name, (string)State()["defaultPrinter"]);
                Assert.Equal(name, await new AgentPrinterMachine(_handlers, null).ReadDefaultPrinterAsync());
            }
            Assert.Equal(legacyMode, (int)State()["registry"]["HKCU:\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows"]["LegacyDefaultPrinterMode"]);
        }

        /// <summary>
        /// The one sample job belongs to the label queue. Marking it hung makes the handler report
        /// spoolerFlushed; in both rows the queue ends empty and the spooler running.
        /// </summary>
        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public async Task ClearPrintQueue_RemovesTheJobs(bool hung, bool flushed)
        {
            Edit(s => s["jobs"][0]["hung"] = hung);
            JObject result = await _handlers.ClearPrintQueueAsync("TSC TE200");
            Assert.Equal(1, (int)result["jobsRemoved"]);
            Assert.Equal(flushed, (bool)result["spoolerFlushed"]);
            Assert.Empty(State()["jobs"]);
            Assert.Equal("Running", (string)State()["spooler"]["status"]);
        }

        [Fact]
        public async Task ClearPrintQueue_UnknownPrinter_TouchesNoJob()
        {
            // An unknown printer fails before any job is removed, so the single sample job
            // remains.
            Assert.Equal("PRINTER_NOT_FOUND", (await Fails(() => _handlers.ClearPrintQueueAsync("Máy không có"))).ErrorCode);
            Assert.Single(State()["jobs"]);
        }

        [Fact]
        public async Task SetPrinterOnline_ResumesAndPrintsWhatWaited()
        {
            // The first queue is set offline and paused with one waiting job. Bringing it online
            // reports both flags, sets status Normal and prints that job.
            Edit(s =>
            {
                s["printers"][0]["workOffline"] = true;
                s["printers"][0]["status"] = "Paused";
                ((JArray)s["jobs"]).Add(new JObject { ["id"] = 8, ["printerName"] = "XP-80C", ["status"] = "Normal", ["submittedTime"] = "2025-03-01T02:00:00Z" });
            });
            JObject result = await _handlers.SetPrinterOnlineAsync("XP-80C");
            Assert.True((bool)result["wasOffline"] && (bool)result["wasPaused"]);
            Assert.Equal("Normal", (string)Printer("XP-80C")["status"]);
            Assert.Single(State()["printed"]);
            Assert.Equal("PRINTER_NOT_FOUND", (await Fails(() => _handlers.SetPrinterOnlineAsync("Máy không có"))).ErrorCode);
        }

        /// <summary>
        /// Jobs follow the new name. Renaming to a name another queue already has fails with
        /// UNKNOWN_ERROR, and the label queue keeps its name after either failure.
        /// </summary>
        [Theory]
        [InlineData("TSC TE200", "Tem kho", null)]
        [InlineData("Máy không có", "Tem kho", "PRINTER_NOT_FOUND")]
        [InlineData("TSC TE200", "XP-80C", "UNKNOWN_ERROR")]
        public async Task RenamePrinter_KeepsItsJobs(string name, string newName, string? error)
        {
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => _handlers.RenamePrinterAsync(name, newName))).ErrorCode);
                Assert.NotNull(Printer("TSC TE200"));
                return;
            }
            Assert.True((bool)(await _handlers.RenamePrinterAsync(name, newName))["changed"]);
            Assert.Null(Printer(name));
            Assert.Equal(newName, (string)State()["jobs"][0]["printerName"]);
        }

        /// <summary>
        /// The copy gets the source queue's port, USB001, and its driver.
        /// </summary>
        [Theory]
        [InlineData("XP-80C", null)]
        [InlineData("Máy không có", "PRINTER_NOT_FOUND")]
        public async Task DuplicatePrinter_SharesDriverAndPort(string name, string? error)
        {
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => _handlers.DuplicatePrinterAsync(name, "Bếp"))).ErrorCode);
                return;
            }
            Assert.True((bool)(await _handlers.DuplicatePrinterAsync(name, "Bếp"))["changed"]);
            Assert.Equal("USB001", (string)Printer("Bếp")["portName"]);
            Assert.Equal("XP-80C", (string)Printer("Bếp")["driverName"]);
        }

        /// <summary>
        /// Sets up a browser and a desktop for the shortcut: an executable registered under App
        /// Paths in the state's registry, and XDG variables pointing the desktop at a temporary
        /// folder. They go through _standIn.SetEnv so that Dispose restores them.
        /// </summary>
        [Theory]
        [InlineData("XP-80C", null)]
        [InlineData("Máy không có", "PRINTER_NOT_FOUND")]
        public async Task CreatePrintShortcut_PointsTheBrowserAtThePrinter(string name, string? error)
        {
            string chrome = Path.Combine(_standIn.Folder, "chrome.exe");
            File.WriteAllText(chrome, string.Empty);
            Edit(s => s["registry"]["HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe"]["(default)"] = chrome);
            string config = Path.Combine(_standIn.Folder, "config");
            string desktop = Path.Combine(_standIn.Folder, "Desktop");
            Directory.CreateDirectory(config);
            Directory.CreateDirectory(desktop);
            File.WriteAllText(Path.Combine(config, "user-dirs.dirs"), "XDG_DESKTOP_DIR=\"" + desktop + "\"\n");
            _standIn.SetEnv("XDG_CONFIG_HOME", config);
            _standIn.SetEnv("XDG_DATA_HOME", Path.Combine(_standIn.Folder, "data"));
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => _handlers.CreatePrintShortcutAsync(name, "cua-hang-1"))).ErrorCode);
                return;
            }
            JObject result = await _handlers.CreatePrintShortcutAsync(name, "cua-hang-1");
            Assert.Equal("chrome", (string)result["browser"]);
            // The shortcut is read back as JSON. Its target is the registered browser, and its
            // arguments enable kiosk printing and end with the sale page address built from the
            // shop name cua-hang-1.
            JObject link = JObject.Parse(File.ReadAllText(Path.Combine(desktop, CommandHandlers.PrintShortcutName + ".lnk")));
            Assert.Equal(chrome, (string)link["TargetPath"]);
            Assert.Contains("--kiosk-printing", (string)link["Arguments"]);
            Assert.EndsWith("https://cua-hang-1.kiotviet.vn/sale/#/", (string)link["Arguments"]);
        }

        /// <summary>
        /// When free, COM3 answers as a printer at 9600 baud reporting paper near its end; when the
        /// state marks it busy, it reports in_use. COM1 gives no_answer in both rows.
        /// </summary>
        [Theory]
        [InlineData(false, "printer")]
        [InlineData(true, "in_use")]
        public async Task DiscoverPosPrinters_AsksTheComPorts(bool inUse, string verdict)
        {
            Edit(s => s["serialPorts"][1]["inUse"] = inUse);
            JObject result = await _handlers.DiscoverPosPrintersAsync();
            JObject com3 = result["com"].OfType<JObject>().Single(r => (string)r["port"] == "COM3");
            Assert.Equal("USB-SERIAL CH340 (COM3)", (string)com3["name"]);
            Assert.Equal(verdict, (string)com3["result"]);
            Assert.Equal("no_answer", (string)result["com"].Single(r => (string)r["port"] == "COM1")["result"]);
            if (!inUse)
            {
                Assert.Equal(9600, (int)com3["baud"]);
                Assert.True((bool)com3["status"]["paperNearEnd"]);
            }
        }

        [Fact]
        public async Task ListPaperSizes_GivesTheDriversSizesInOrder()
        {
            // Sizes come back as tokens in the driver's order, all of label kind, with a 108 mm
            // maximum width and custom sizes allowed.
            JObject list = await _handlers.ListPaperSizesAsync("TSC TE200");
            Assert.Equal(new[] { "W50.8H25.4", "W50H30", "W101.6H76.2", "W101.6H152.4" }, list["sizes"].Select(s => (string)s["token"]));
            Assert.All(list["sizes"], s => Assert.Equal("label", (string)s["kind"]));
            Assert.Equal(108, (double)list["extent"]["maxWidthMm"]);
            Assert.True((bool)list["supportsCustom"]);
            Assert.Equal("PRINTER_NOT_FOUND", (await Fails(() => _handlers.ListPaperSizesAsync("Máy không có"))).ErrorCode);
        }

        [Fact]
        public async Task SetPaperSize_SetsWhatTheDriverTakes()
        {
            // A listed size becomes the user default page, which the read-back measures.
            await _handlers.SetPaperSizeAsync("TSC TE200", "W50H30");
            Assert.Equal(258, (int)Printer("TSC TE200")["userPage"]["paperSize"]);
            // The receipt driver has no such size and takes no custom size: its sizes are named.
            CommandException lacking = await Fails(() => _handlers.SetPaperSizeAsync("XP-80C", "W50H30"));
            Assert.Equal("UNSUPPORTED_PRINTER", lacking.ErrorCode);
            // The error lists the named sizes the receipt driver does take.
            Assert.Contains("80(72.1) x 297 mm (80x297mm)", lacking.Message);
            // A custom size within the label driver's extent, and one wider than it.
            JObject custom = await _handlers.SetPaperSizeAsync("TSC TE200", "W60H40");
            Assert.Equal("tuỳ chỉnh 60 x 40 mm", (string)custom["paperName"]);
            // The 60 mm custom width is stored in the state as 600.
            Assert.Equal(600, (int)Printer("TSC TE200")["userPage"]["paperWidth"]);
            CommandException tooWide = await Fails(() => _handlers.SetPaperSizeAsync("TSC TE200", "W120H30"));
            // 108 mm is the same maximum width that ListPaperSizes reported.
            Assert.Contains("tối đa 108 mm", tooWide.Message);
            // A variable-length roll on a driver that keeps no such setting.
            JObject roll = await _handlers.SetPaperSizeAsync("XP-80C", "W72H400", "variable");
            // lengthAuto is present but holds a JSON null.
            Assert.Equal(JTokenType.Null, roll["lengthAuto"].Type);
        }

        [Fact]
        public async Task PrintSample_SpoolsTheSampleItDraws_OnThePrintersPage()
        {
            // An unknown printer adds nothing to printed and leaves the one sample job in the
            // queue.
            Assert.Equal("PRINTER_NOT_FOUND", (await Fails(() => _handlers.PrintSampleAsync("Máy không có", "receipt", 1))).ErrorCode);
            Assert.Empty(State()["printed"]);
            Assert.Single(State()["jobs"]);

            JObject receipt = await _handlers.PrintSampleAsync("XP-80C", "receipt", 1);
            Assert.True((bool)receipt["printed"]);
            // The receipt is drawn on the first queue's 80 × 297 mm page.
            Assert.Equal((80.0, 297.0), ((double)receipt["widthMm"], (double)receipt["heightMm"]));
            JToken printed = Assert.Single(State()["printed"]);
            Assert.Equal(("XP-80C", "In mau - Ho tro tu xa"), ((string)printed["printer"], (string)printed["document"]));
            string[] lines = ((string)printed["text"]).Split('\n');
            Assert.Equal(new[] { "CỬA HÀNG MẪU", "HÓA ĐƠN IN THỬ" }, lines.Take(2));
            // Item and price lines alternate after the skipped third line, and the total adds up:
            // 24.000 + 15.000 + 8.000 = 47.000đ.
            Assert.Equal(new[] { "Sữa tươi 180ml x2", "24.000", "Bánh mì", "15.000", "Nước suối 500ml", "8.000", "TỔNG CỘNG", "47.000đ", "Cảm ơn quý khách!" }, lines.Skip(3));

            // Out of paper: the two labels across wait in the queue.
            await _handlers.PrintSampleAsync("TSC TE200", "label", 2);
            // Two labels across repeat the three lines twice. With the label queue out of paper,
            // the job stays in jobs with status PaperOut instead of being printed.
            JToken label = State()["jobs"].Last();
            Assert.Equal(("TSC TE200", "PaperOut"), ((string)label["printerName"], (string)label["status"]));
            string[] across = { "Sữa tươi Vinamilk 180ml", "12.000đ", "8935001234562" };
            Assert.Equal(across.Concat(across), ((string)label["text"]).Split('\n'));

            // The arrow's caption and hint have fonts of their own, so the hint's place is still a number.
            await _handlers.PrintSampleAsync("Canon LBP2900", "orient", 1);
            Assert.Equal("ĐẦU TEM\nMũi tên chỉ lên đầu tem", (string)State()["printed"].Last()["text"]);
        }

        /// <summary>
        /// A stopped spooler hides every queue, yet device and COM port facts are still read:
        /// USB002 reports problem 28 in both rows.
        /// </summary>
        [Theory]
        [InlineData("Running", 3)]
        [InlineData("Stopped", 0)]
        public async Task Setup_ReadsPrinterHealth(string spooler, int queues)
        {
            Edit(s => s["spooler"]["status"] = spooler);
            HealthFacts facts = await new AgentPrinterMachine(_handlers, null).ReadPrinterHealthAsync(false);
            Assert.Equal(spooler == "Running", facts.SpoolerRunning);
            Assert.Equal(queues, facts.Queues.Count);
            Assert.Contains(facts.Devices, d => d.Port == "USB002" && d.Problem == 28);
            Assert.True(facts.ComPorts["COM3"]);
            if (queues > 0)
            {
                // The WSD port resolves to a loopback host, and the label queue has status 16 and
                // one job error.
                Assert.Equal("127.0.0.80", facts.Ports["WSD-6f1c2d3e-9a4b-4c5d-8e7f-0a1b2c3d4e5f"].WsdHost);
                HealthQueue label = facts.Queues.Single(q => q.Name == "TSC TE200");
                Assert.Equal(16, label.Status);
                Assert.Equal(1, label.JobErrors);
            }
        }

        [Fact]
        public async Task Setup_ReadsPrinterHardwareIds()
        {
            // Keys are device instance IDs, each mapped to that device's hardware IDs in both the
            // USBPRINT and the USB VID/PID forms.
            Dictionary<string, List<string>> ids = await new AgentPrinterMachine(_handlers, null).ReadPrinterHardwareIdsAsync();
            List<string> xp80 = ids["USBPRINT\\XP-80C\\7&1A2B3C4D&0&USB001"];
            Assert.Contains("USBPRINT\\XP-80C7A5E", xp80);
            Assert.Contains("USB\\VID_0416&PID_5011", xp80);
        }

        /// <summary>
        /// The wired adapter is index 12 with a loopback address. Adding to index 99 fails and
        /// leaves the single sample address. Adding to 12 stores an ActiveStore address with
        /// skipAsSource set, and removing it brings the list back to one.
        /// </summary>
        [Theory]
        [InlineData(12, null)]
        [InlineData(99, "UNKNOWN_ERROR")]
        public async Task Setup_AddsAndRemovesATemporaryAddress(int index, string? error)
        {
            var machine = new AgentPrinterMachine(_handlers, null);
            WiredAdapter wired = await machine.ReadWiredAdapterAsync();
            Assert.Equal(12, wired.Index);
            Assert.Equal("127.0.0.10", wired.Address);
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => machine.AddTemporaryAddressAsync(index, "192.168.123.5"))).ErrorCode);
                Assert.Single(State()["ipAddresses"]);
                return;
            }
            await machine.AddTemporaryAddressAsync(index, "192.168.123.5");
            JObject added = (JObject)State()["ipAddresses"].Single(a => (string)a["ipAddress"] == "192.168.123.5");
            Assert.True((bool)added["skipAsSource"]);
            Assert.Equal("ActiveStore", (string)added["policyStore"]);
            await machine.RemoveTemporaryAddressAsync(index, "192.168.123.5");
            Assert.Single(State()["ipAddresses"]);
        }

        [Fact]
        public async Task Setup_ListsSerialDevices()
        {
            // COM3 is a USB serial adapter whose chip is reported; COM1 is a non-USB port.
            List<SerialDevice> devices = await new AgentPrinterMachine(_handlers, null).ListSerialDevicesAsync();
            SerialDevice ch340 = devices.Single(d => d.ComPort == "COM3");
            Assert.Equal("CH340", ch340.Chip);
            Assert.True(ch340.Usb);
            Assert.Contains(devices, d => d.ComPort == "COM1" && !d.Usb);
        }

        /// <summary>
        /// The failing row uses its name. The success row removes the third queue and then expects
        /// no default printer.
        /// </summary>
        [Theory]
        [InlineData("XP-80C", null)]
        [InlineData("Máy không có", "PRINTER_NOT_FOUND")]
        public async Task Setup_RemovesAPrinterWithItsJobs(string name, string? error)
        {
            var machine = new AgentPrinterMachine(_handlers, null);
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => machine.RemovePrinterAsync(name))).ErrorCode);
                return;
            }
            await machine.RemovePrinterAsync("Canon LBP2900");
            Assert.Null(Printer("Canon LBP2900"));
            Assert.Null(await machine.ReadDefaultPrinterAsync());
        }

        [Theory]
        [InlineData("Generic / Text Only", null)]
        [InlineData("Không có driver", "DRIVER_NOT_FOUND")]
        public async Task Setup_ChangesThePrinterDriver(string driver, string? error)
        {
            var machine = new AgentPrinterMachine(_handlers, null);
            if (error != null)
            {
                // A failed change leaves the first queue on its own driver.
                Assert.Equal(error, (await Fails(() => machine.ChangePrinterDriverAsync("XP-80C", driver))).ErrorCode);
                Assert.Equal("XP-80C", (string)Printer("XP-80C")["driverName"]);
                return;
            }
            await machine.ChangePrinterDriverAsync("XP-80C", driver);
            Assert.Equal(driver, (string)Printer("XP-80C")["driverName"]);
        }

        /// <summary>
        /// Unlike RestartSpooler, the setup path handles a Disabled spooler by setting startType to
        /// Automatic and starting it.
        /// </summary>
        [Fact]
        public async Task Setup_StartsADisabledSpooler()
        {
            Edit(s => s["spooler"] = new JObject { ["status"] = "Stopped", ["startType"] = "Disabled" });
            await new AgentPrinterMachine(_handlers, null).StartSpoolerAsync();
            Assert.Equal("Automatic", (string)State()["spooler"]["startType"]);
            Assert.Equal("Running", (string)State()["spooler"]["status"]);
        }

        [Theory]
        [InlineData("USB\\VID_0416&PID_5011\\5&2C3F1A8&0&2", null)]
        [InlineData("USB\\VID_FFFF&PID_0000\\0", "UNKNOWN_ERROR")]
        public async Task Setup_RestartsAUsbDevice(string instanceId, string? error)
        {
            // The second Plug and Play device is given problem 43. Restarting it by instance ID
            // clears the problem to 0, and an unknown ID fails with UNKNOWN_ERROR.
            Edit(s => s["pnpDevices"][1]["problem"] = 43);
            var machine = new AgentPrinterMachine(_handlers, null);
            if (error != null)
            {
                Assert.Equal(error, (await Fails(() => machine.RestartDeviceAsync(instanceId))).ErrorCode);
                return;
            }
            await machine.RestartDeviceAsync(instanceId);
            Assert.Equal(0, (int)State()["pnpDevices"][1]["problem"]);
        }

        /// <summary>
        /// Builds a zip holding one text entry at the given relative path and returns its bytes.
        /// The temporary folder and the zip file are both deleted before it returns.
        /// </summary>
        private static byte[] ZipWith(string entry, string text)
        {
            // The test project has no reference to System.IO.Compression; the framework has it.
            string dir = Path.Combine(Path.GetTempPath(), "pkg-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string zip = dir + ".zip";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, entry)));
            File.WriteAllText(Path.Combine(dir, entry), text);
            // Loads the framework's System.IO.Compression.FileSystem assembly by its strong name
            // and invokes the static ZipFile.CreateFromDirectory(source, destination), so entry
            // names are relative to dir.
            Type zipFile = Assembly.Load("System.IO.Compression.FileSystem, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089")
                .GetType("System.IO.Compression.ZipFile");
            zipFile.GetMethod("CreateFromDirectory", new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { dir, zip });
            byte[] bytes = File.ReadAllBytes(zip);
            Directory.Delete(dir, true);
            File.Delete(zip);
            return bytes;
        }

        /// <summary>
        /// Serves the package once over HTTP on loopback while run uses the base address. It then
        /// waits for that single response to finish before returning run's result.
        /// </summary>
        private static async Task<T> ServePackage<T>(byte[] package, Func<string, Task<T>> run)
        {
            // Binding a TcpListener to port 0 lets the system pick a free port, which is released
            // and then given to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Task serve = Task.Run(async () =>
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    using (SHA256 sha = SHA256.Create())
                    {
                        // Lowercase hex of the package's SHA-256, two digits per byte, 64
                        // characters in all.
                        context.Response.Headers["X-Driver-Sha256"] = string.Concat(sha.ComputeHash(package).Select(b => b.ToString("x2")));
                    }
                    context.Response.ContentLength64 = package.Length;
                    await context.Response.OutputStream.WriteAsync(package, 0, package.Length);
                    context.Response.Close();
                });
                // If run throws, serve is not awaited and the using block disposes the listener.
                T result = await run("http://127.0.0.1:" + port);
                await serve;
                return result;
            }
        }
    }
}
