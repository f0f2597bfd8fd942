/*
 * Implements the printer-machine interface over in-memory JSON lists chosen by a scenario name, so
 * the whole setup flow can run without touching the system. The constructor fills the discovery
 * candidates, the free USB ports and the existing queues. DiscoverPrintersAsync hides any
 * candidate whose name already matches a queue, and AddPrinterAsync adds a queue and takes its
 * port off the free list, so a later discovery no longer offers a printer that was just added.
 * Calls that change something append a short text line to Done, in call order. Reads with nothing
 * to report return empty lists, null or false, while health reads and driver downloads throw
 * CommandException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core.AgentPrinterSetup
{
    /// <summary>
    /// An invented machine: a few printers per scenario, no system calls.
    /// Every change it is asked for is written to <see cref="Done"/>.
    /// </summary>
    public sealed class DemoPrinterMachine : IAgentPrinterMachine
    {
        /// <summary>
        /// How long each method that awaits Wait pauses, in milliseconds; zero or a negative value
        /// means no pause at all.
        /// </summary>
        private readonly int _delayMs;
        /// <summary>
        /// Discovery candidates, stored in the shape the discovery JSON uses, with lower-case keys
        /// such as source, name and driverMatches.
        /// </summary>
        private readonly List<JObject> _candidates = new List<JObject>();
        /// <summary>
        /// Existing queues use capitalised keys (Name, DriverName, PortName, PrinterStatus), unlike
        /// candidates; every lookup on Name ignores case.
        /// </summary>
        private readonly List<JObject> _queues = new List<JObject>();
        /// <summary>
        /// USB port names reported as free; AddPrinterAsync removes the port it is given.
        /// </summary>
        private readonly List<string> _freeUsb = new List<string>();
        /// <summary>
        /// Returned by ReadDefaultPrinterAsync until SetDefaultPrinterAsync replaces it.
        /// </summary>
        private string _default = "Microsoft Print to PDF";

        public DemoPrinterMachine(string scenario, int delayMs = 0)
        {
            _delayMs = delayMs;
            // dual and the default case each give one USB candidate scored 1.0; mixed adds a
            // network HP with an address plus an installed Canon queue on USB002; weak gives one
            // candidate scored 0.4; none leaves every list empty. Any other name, including null,
            // takes the default case.
            switch (scenario)
            {
                case "dual":
                    _freeUsb.Add("USB001");
                    _candidates.Add(Usb("Xprinter XP-365B", "Xprinter XP-365B", 1.0, "Xprinter"));
                    break;
                case "mixed":
                    _freeUsb.Add("USB001");
                    _candidates.Add(Usb("Xprinter XP-80C", "XP-80C", 1.0, "Xprinter"));
                    // A network candidate carries an address key and no portName key.
                    _candidates.Add(new JObject
                    {
                        ["source"] = "network",
                        ["name"] = "HP LaserJet M402",
                        ["address"] = "192.168.1.20",
                        ["driverMatches"] = new JArray(Match("HP Universal Printing PCL 6", 1.0, "HP")),
                    });
                    _queues.Add(Queue("Canon LBP2900", "Canon LBP2900", "USB002"));
                    break;
                case "weak":
                    _freeUsb.Add("USB001");
                    _candidates.Add(Usb("Label Printer LP-4", "Generic Label", 0.4, "Generic"));
                    break;
                case "none":
                    break;
                default:
                    _freeUsb.Add("USB001");
                    _candidates.Add(Usb("Xprinter XP-80C", "XP-80C", 1.0, "Xprinter"));
                    break;
            }
        }

        /// <summary>When set, the driver catalogue lookup fails.</summary>
        public bool CatalogDown { get; set; }

        /// <summary>Every change the setup made, in order.</summary>
        public List<string> Done { get; } = new List<string>();

        /// <summary>
        /// Every match built here has generic set to false; across the scenarios the score is
        /// either 1.0 or 0.4.
        /// </summary>
        private static JObject Match(string driver, double score, string maker)
        {
            return new JObject
            {
                ["driver"] = driver,
                ["manufacturer"] = maker,
                ["score"] = score,
                ["generic"] = false,
            };
        }

        /// <summary>
        /// The portName key is present but holds a JSON null value.
        /// </summary>
        private static JObject Usb(string name, string driver, double score, string maker)
        {
            return new JObject
            {
                ["source"] = "usb",
                ["name"] = name,
                ["portName"] = null,
                ["driverMatches"] = new JArray(Match(driver, score, maker)),
            };
        }

        private static JObject Queue(string name, string driver, string port)
        {
            return new JObject
            {
                ["Name"] = name,
                ["DriverName"] = driver,
                ["PortName"] = port,
                ["PrinterStatus"] = 0,
            };
        }

        /// <summary>
        /// A non-positive delay returns an already completed task, so no timer is created and
        /// awaiting callers continue at once.
        /// </summary>
        private Task Wait()
        {
            return _delayMs <= 0 ? Task.CompletedTask : Task.Delay(_delayMs);
        }

        /// <summary>
        /// Returns null when no queue matches, and the first match when several queues share a name
        /// ignoring case.
        /// </summary>
        private JObject QueueNamed(string name)
        {
            return _queues.FirstOrDefault(q =>
                string.Equals(q["Name"]?.ToString(), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Records the line and hands back a finished task in one expression, which keeps the
        /// one-line change methods below short.
        /// </summary>
        private Task Note(string what)
        {
            Done.Add(what);
            return Task.CompletedTask;
        }

        public async Task<JObject> DiscoverPrintersAsync()
        {
            await Wait().ConfigureAwait(false);
            // Names are compared ignoring case. Example: in mixed, after AddPrinterAsync("Xprinter
            // XP-80C", ...) the next discovery returns only the HP candidate.
            var installedNames = new HashSet<string>(
                _queues.Select(q => q["Name"].ToString()), StringComparer.OrdinalIgnoreCase);
            // Candidates are deep-cloned, so a caller that edits the returned JSON cannot change
            // the stored list.
            var notInstalled = _candidates
                .Where(c => !installedNames.Contains(c["name"].ToString()))
                .Select(c => (JObject)c.DeepClone());
            return new JObject
            {
                ["usbPortsFree"] = new JArray(_freeUsb.ToArray()),
                ["candidates"] = new JArray(notInstalled),
            };
        }

        public Task<List<SerialDevice>> ListSerialDevicesAsync()
        {
            return Task.FromResult(new List<SerialDevice>());
        }

        /// <summary>
        /// Queues are cloned for the same reason; the printers array reflects the adds, renames,
        /// duplicates and removals made so far.
        /// </summary>
        public async Task<JObject> DetectPrintersAsync()
        {
            await Wait().ConfigureAwait(false);
            return new JObject
            {
                ["printers"] = new JArray(_queues.Select(q => q.DeepClone())),
            };
        }

        public LocalDrivers ScanLocalDrivers(string folder)
        {
            return new LocalDrivers();
        }

        public Task<Dictionary<string, List<string>>> ReadPrinterHardwareIdsAsync()
        {
            return Task.FromResult(new Dictionary<string, List<string>>());
        }

        /// <summary>
        /// The method is not async, so it throws at the call itself instead of returning a faulted
        /// task; the call has to sit inside a caller's try for the exception to be caught there.
        /// </summary>
        public Task<HealthFacts> ReadPrinterHealthAsync(bool rescan)
        {
            throw new CommandException("Máy giả lập không đọc tình trạng máy in.", "UNKNOWN_ERROR");
        }

        public Task<LanScanResult> FindLanPrintersAsync()
        {
            return Task.FromResult(new LanScanResult(
                new List<LanFound>(), new List<string>(), 0, new List<string>()));
        }

        public Task<LanFound> ProbeHostAsync(string address)
        {
            return Task.FromResult<LanFound>(null);
        }

        public Task<List<string>> OpenOnAsync(IEnumerable<string> hosts)
        {
            return Task.FromResult(new List<string>());
        }

        public Task<JObject> ScanNetworkAsync()
        {
            return Task.FromResult(new JObject { ["printers"] = new JArray() });
        }

        public Task<PaperState?> ReadPaperStateAsync(string address)
        {
            return Task.FromResult<PaperState?>(null);
        }

        public Task<bool> CanConnectAsync(string host, int port)
        {
            return Task.FromResult(false);
        }

        public Task<bool> AnswersAsync(string address)
        {
            return Task.FromResult(false);
        }

        public Task<List<string>> ReadArpHostsAsync()
        {
            return Task.FromResult(new List<string>());
        }

        public Task<WiredAdapter> ReadWiredAdapterAsync()
        {
            return Task.FromResult<WiredAdapter>(null);
        }

        public List<string> LocalAddresses(int max)
        {
            return new List<string> { "192.168.1.10" };
        }

        /// <summary>
        /// With CatalogDown set, this throws before any task exists. Otherwise the empty dictionary
        /// means no query gets a match.
        /// </summary>
        public Task<Dictionary<string, CloudMatch>> LookupAsync(IReadOnlyList<CloudQuery> queries)
        {
            if (CatalogDown)
            {
                throw new CommandException("Chưa kết nối được kho driver.", "DRIVER_DOWNLOAD_FAILED");
            }
            return Task.FromResult(new Dictionary<string, CloudMatch>(StringComparer.Ordinal));
        }

        public Task<JObject> FetchAndInstallAsync(CloudMatch match)
        {
            // Throws at the call for every match, as ReadPrinterHealthAsync does.
            throw new CommandException("Máy giả lập không tải driver.", "DRIVER_DOWNLOAD_FAILED");
        }

        /// <summary>
        /// Reports exit code 0 and no reboot for any path, after recording it.
        /// </summary>
        public Task<JObject> InstallDriverInfAsync(string infPath)
        {
            Done.Add("inf " + infPath);
            return Task.FromResult(new JObject
            {
                ["exitCode"] = 0,
                ["rebootRequired"] = false,
            });
        }

        public Task EnsureComPortAsync(string portName)
        {
            Done.Add("com " + portName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The Done line is written before the name check, so a repeated add is still recorded. On
        /// a repeat nothing else changes and alreadyPresent comes back true; a null driver is
        /// stored as an empty string.
        /// </summary>
        public async Task<JObject> AddPrinterAsync(string printerName, string portName,
            string driverName, string portAddress)
        {
            await Wait().ConfigureAwait(false);
            Done.Add("add " + printerName + " @" + portName);
            bool alreadyPresent = QueueNamed(printerName) != null;
            if (!alreadyPresent)
            {
                _queues.Add(Queue(printerName, driverName ?? string.Empty, portName));
                // Removing a name that is not in the free list, such as a COM port, leaves the
                // list unchanged.
                _freeUsb.Remove(portName);
            }
            return new JObject { ["alreadyPresent"] = alreadyPresent };
        }

        public Task<JObject> ListPaperSizesAsync(string printer)
        {
            return Task.FromResult(new JObject());
        }

        public async Task SetPaperSizeAsync(string printer, string token, string media,
            double? marginInches, string orientation)
        {
            await Wait().ConfigureAwait(false);
            Done.Add("paper " + printer + " " + token);
        }

        public async Task PrintSampleAsync(string printer, string kind, int across)
        {
            await Wait().ConfigureAwait(false);
            Done.Add("sample " + printer + " " + kind + " " + across);
        }

        public async Task PrintTestPageAsync(string printer)
        {
            await Wait().ConfigureAwait(false);
            Done.Add("testpage " + printer);
        }

        public Task<(double widthMm, double heightMm)?> ReadCurrentPageMmAsync(string printer)
        {
            return Task.FromResult<(double widthMm, double heightMm)?>(null);
        }

        public Task<string> ReadDefaultPrinterAsync()
        {
            return Task.FromResult(_default);
        }

        public Task SetDefaultPrinterAsync(string printer)
        {
            _default = printer;
            Done.Add("default " + printer);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Renames the stored JObject in place, so driver and port stay as they were; an unknown
        /// printer throws PRINTER_NOT_FOUND before anything is recorded.
        /// </summary>
        public Task RenamePrinterAsync(string printer, string newName)
        {
            JObject queue = QueueNamed(printer)
                ?? throw new CommandException("Không thấy máy in " + printer, "PRINTER_NOT_FOUND");
            queue["Name"] = newName;
            Done.Add("rename " + printer + " -> " + newName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The copy keeps the source's driver and port, so after this call two queues name the same
        /// port.
        /// </summary>
        public Task DuplicatePrinterAsync(string printer, string newName)
        {
            JObject source = QueueNamed(printer)
                ?? throw new CommandException("Không thấy máy in " + printer, "PRINTER_NOT_FOUND");
            var copy = (JObject)source.DeepClone();
            copy["Name"] = newName;
            _queues.Add(copy);
            Done.Add("duplicate " + printer + " -> " + newName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Always lists every orientation option with ReversePortrait as current, whatever
        /// SetOrientationAsync was last given.
        /// </summary>
        public Task<JObject> ReadOrientationAsync(string printer)
        {
            var result = new JObject
            {
                ["options"] = new JArray(PrintOrientation.All.ToArray()),
                ["current"] = "ReversePortrait",
            };
            return Task.FromResult(result);
        }

        public Task<JObject> SetOrientationAsync(string printer, string orientation)
        {
            Done.Add("orient " + printer + " " + orientation);
            return Task.FromResult(new JObject { ["applied"] = true });
        }

        public Task StartSpoolerAsync()
        {
            return Note("spooler start");
        }

        public Task RestartSpoolerAsync()
        {
            return Note("spooler restart");
        }

        public Task RestartDeviceAsync(string instanceId)
        {
            return Note("restart " + instanceId);
        }

        public Task ChangePrinterPortAsync(string printer, string port)
        {
            return Note("port " + printer + " " + port);
        }

        public Task MovePrinterToAddressAsync(string printer, string address)
        {
            return Note("move " + printer + " " + address);
        }

        public Task SetPrinterOnlineAsync(string printer)
        {
            return Note("online " + printer);
        }

        public Task ClearPrintQueueAsync(string printer)
        {
            return Note("clear " + printer);
        }

        public Task ChangePrinterDriverAsync(string printer, string driver)
        {
            return Note("driver " + printer + " " + driver);
        }

        /// <summary>
        /// Removes every queue whose name matches ignoring case; an unknown name removes nothing
        /// but is still recorded. The removed queue's port is not added back to _freeUsb.
        /// </summary>
        public Task RemovePrinterAsync(string printer)
        {
            _queues.RemoveAll(q =>
                string.Equals(q["Name"]?.ToString(), printer, StringComparison.OrdinalIgnoreCase));
            return Note("remove " + printer);
        }

        public Task AddTemporaryAddressAsync(int interfaceIndex, string address)
        {
            return Note("alias+ " + address);
        }

        public Task RemoveTemporaryAddressAsync(int interfaceIndex, string address)
        {
            return Note("alias- " + address);
        }

        /// <summary>
        /// Reports that the new address was not sent, and records nothing.
        /// </summary>
        public Task<bool> SendSetIpAsync(string printer, string newAddress)
        {
            return Task.FromResult(false);
        }

        public Task<int> RunVendorInstallerAsync(string path)
        {
            return Task.FromResult(0);
        }

        public List<string> TakePublisherNotes()
        {
            return new List<string>();
        }
    }
}
