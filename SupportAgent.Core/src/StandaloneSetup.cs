using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// Turns one scan (the discovery survey, COM devices, drivers on disk and the driver
    /// catalogue's answers) into the setup offers the guided printer setup shows and installs.
    /// No I/O: every input is read by the caller first.
    /// </summary>
    public static class StandaloneSetup
    {
        /// <summary>
        /// DriverMatcher's top score. An installed driver scoring less is offered, but installed
        /// only after a click.
        /// </summary>
        private const double SureScore = 1.0;

        /// <summary>
        /// Shipped with Windows, so a printer on a COM port always has a driver to start from.
        /// </summary>
        private const string TextOnlyDriver = "Generic / Text Only";

        /// <summary>
        /// Names Windows gives a device before the printer has reported its model, and a bare
        /// instance id, which discovery uses when a device has no name at all.
        /// </summary>
        private static readonly Regex NoModel = new Regex(
            @"^(?:unknown\b.*|no\s*printer\s*attached|usb\s*printing\s*support|usb\s*composite\s*device|(?:usb\s*)?printer|(?:usb|usbprint|lptenum|swd)\\.*)$",
            RegexOptions.IgnoreCase);

        public static bool IsUnidentified(string name)
            => string.IsNullOrWhiteSpace(name) || NoModel.IsMatch(name.Trim());

        /// <summary>
        /// Hardware and compatible ids per USBPRINT/LPTENUM device, plus the vendor and product id
        /// of its USB parent. Each list is also filed under the parent's instance id.
        /// </summary>
        public static Dictionary<string, List<string>> HardwareIdsByInstance(JArray rows)
        {
            var byInstance = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows.OfType<JObject>())
            {
                var instanceId = Text(row["InstanceId"]);
                var ids = Texts(row["HardwareID"]).Concat(Texts(row["CompatibleID"])).ToList();
                var parent = Text(row["Parent"]);
                // The 1284 ids of cheap receipt printers are often the same generic text, while
                // the USB vendor and product id still tell the chips apart. The parent's instance
                // id minus its last part is that hardware id ("USB\VID_0416&PID_5011").
                var cut = parent?.LastIndexOf('\\') ?? -1;
                if (parent != null && parent.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) && cut > 3)
                    ids.Add(parent.Substring(0, cut));
                Merge(byInstance, instanceId, ids);
                // Discovery also lists the parent itself ("USB Printing Support"); finding it here
                // tells the planner that its print function is present as a device of its own.
                if (parent != null) Merge(byInstance, parent, ids);
            }
            return byInstance;
        }

        /// <summary>
        /// The queue name of a receipt printer set up with the catalogue's generic receipt driver for
        /// a paper width (80 or 58). "K80"/"K58" is what shops call the roll, and it makes
        /// <see cref="PrintSetup.UseOf"/> read the queue as a receipt printer.
        /// </summary>
        public static string GenericReceiptQueueName(int width) => "Máy in hóa đơn K" + width;

        /// <summary>
        /// Appends one network candidate per printer not yet in the survey and not on a host an
        /// installed printer uses; returns how many were added. The candidate's name is its
        /// catalogue key and later its queue name, so it is made unique.
        /// </summary>
        public static int AddLanPrinters(JObject survey, IEnumerable<LanFound> found, ICollection<string> usedHosts)
        {
            var candidates = (JArray)survey["candidates"];
            var store = new JArray(Texts(survey["driverStore"]).Select(n => new JObject { ["Name"] = n }));
            var added = 0;
            foreach (var printer in found)
            {
                var known = candidates.OfType<JObject>().ToList();
                if (usedHosts.Contains(printer.Address)
                    || known.Any(c => string.Equals(Text(c["address"]), printer.Address, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var name = printer.Name ?? (printer.EscPos ? GenericReceiptQueueName(80) : printer.Label ? "Máy in tem" : "Máy in mạng")
                    + " (" + printer.Address + ")";
                if (known.Any(c => string.Equals(Text(c["name"]), name, StringComparison.OrdinalIgnoreCase)))
                    name += " (" + printer.Address + ")";
                candidates.Add(new JObject
                {
                    ["source"] = "network",
                    ["name"] = name,
                    ["address"] = printer.Address,
                    ["escPos"] = printer.EscPos,
                    ["unidentified"] = printer.Unidentified,
                    ["hint"] = printer.Hint,
                    // Only a name the printer reported can match a driver; the made-up ones
                    // above would match on "in" and "K80".
                    ["driverMatches"] = printer.Name == null ? new JArray()
                        : DriverMatcher.ToJson(DriverMatcher.Match(printer.Name, string.Empty, store)),
                });
                added++;
            }
            return added;
        }

        /// <summary>One catalogue query per candidate, keyed by its name.</summary>
        public static List<CloudQuery> CloudQueries(JObject survey, IReadOnlyDictionary<string, List<string>> hardwareIds = null)
        {
            var queries = new List<CloudQuery>();
            foreach (var candidate in Candidates(survey))
            {
                var name = Text(candidate["name"]);
                // A Windows printer that already has its driver, and a USB device that has not
                // shown its print function, have nothing to look up yet.
                if (candidate["driverAlreadyBound"] != null || Flag(candidate, "needsPort")) continue;
                var instanceId = Text(candidate["instanceId"]);
                List<string> ids = null;
                if (instanceId != null) hardwareIds?.TryGetValue(instanceId, out ids);
                queries.Add(new CloudQuery(name, name, ids ?? new List<string>(), Text(candidate["source"]) ?? "usb"));
            }
            return queries;
        }

        public static List<SetupProposal> Plan(JObject survey, PlanInputs inputs)
        {
            var plan = new List<SetupProposal>();
            // COM printer ports are named "COM3:", the serial devices "COM3".
            var used = new HashSet<string>(inputs.UsedPorts.Select(p => p.TrimEnd(':')), StringComparer.OrdinalIgnoreCase);
            var candidates = Candidates(survey).ToList();
            // A port a candidate names is that printer's, so it is never handed to another one.
            var taken = new HashSet<string>(used.Concat(candidates.Select(c => Text(c["portName"])).Where(p => p != null)),
                StringComparer.OrdinalIgnoreCase);
            var free = new Queue<string>(Texts(survey["usbPortsFree"]).Where(p => !taken.Contains(p)));
            var receipt = ReceiptDriver(survey);

            foreach (var candidate in candidates)
            {
                var name = Text(candidate["name"]);
                // A network printer Windows already has a driver for is an installed printer.
                if (candidate["driverAlreadyBound"] != null) continue;
                var proposal = Text(candidate["source"]) == "network"
                    ? Lan(candidate, name, inputs, used, receipt)
                    : Usb(candidate, name, inputs, used, free);
                if (proposal != null) plan.Add(proposal);
            }

            foreach (var device in inputs.Serial)
            {
                if (device.NeedsDriver)
                {
                    // Only a USB-serial cable gets its driver from a folder; a built-in port in
                    // error is left to Windows.
                    if (!device.Usb) continue;
                    var inf = inputs.Models.FirstOrDefault(m => m.Kind == InfKind.Ports && InfCatalog.ClaimsDevice(m, device.InstanceId));
                    plan.Add(inf == null
                        ? new SetupProposal(SetupKind.SerialDriver, device.Name, "usb", null, null, null, null, null,
                            null, null, SetupState.NeedsDriver, false)
                        : new SetupProposal(SetupKind.SerialDriver, device.Name, "usb", null, null, null,
                            new DriverCandidate(inf.Name, inf.Provider, 1d, false), "inf", inf.InfPath, null, SetupState.Ready, true));
                    continue;
                }
                if (used.Contains(device.ComPort)) continue;
                // Nothing on a COM port says which printer is there, so it is offered as a
                // receipt printer (what shops plug there) and never installed unasked.
                var width = PrintSetup.ReceiptRollToken(null, receipt.Driver) == "W48" ? 58 : 80;
                plan.Add(new SetupProposal(SetupKind.Printer, GenericReceiptQueueName(width) + " (" + device.ComPort + ")", "com",
                    null, device.ComPort + ":", null, receipt, "store", null, null, SetupState.Ready, false, onboard: !device.Usb));
            }

            foreach (var path in inputs.Installers)
                plan.Add(new SetupProposal(SetupKind.VendorInstaller, Path.GetFileName(path), "file", null, null, null, null, null,
                    null, path, SetupState.Ready, false));
            return plan;
        }

        /// <summary>
        /// The proposal rebuilt for the model the customer read off the printer's label: the
        /// queue takes that model's name and is installed with its package.
        /// </summary>
        public static SetupProposal WithCloud(SetupProposal proposal, CloudMatch chosen)
        {
            // The choices stay on the new match, so the list can be opened again with this model
            // selected.
            var match = new CloudMatch(chosen.PackageId, chosen.Vendor, chosen.Model, chosen.DriverName, chosen.SizeBytes,
                chosen.Score, chosen.Certain, chosen.Reason, chosen.GenericReceipt, proposal.Cloud.Choices, chosen.Download,
                chosen.GenericLabel);
            return new SetupProposal(proposal.Kind, ModelName(chosen), proposal.Connection, proposal.Address,
                proposal.PortName, proposal.PortAddress, CloudDriver(match), "cloud", null, null, SetupState.Ready, true,
                proposal.Hint, match, proposal.Onboard, proposal.Unidentified);
        }

        private static SetupProposal Usb(JObject candidate, string name, PlanInputs inputs, HashSet<string> used, Queue<string> free)
        {
            var instanceId = Text(candidate["instanceId"]);
            var port = Text(candidate["portName"]);
            if (port != null && used.Contains(port)) return null;
            if (port == null)
            {
                // A USB device with a USBPRINT child is the parent of a printer handled on its own
                // (a candidate with a port, or an installed queue).
                if (instanceId != null && instanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
                    && inputs.HardwareIds.ContainsKey(instanceId)) return null;
                // Only a device that discovery did not mark as portless takes a free USB port.
                if (!Flag(candidate, "needsPort") && free.Count > 0) port = free.Dequeue();
            }
            if (port == null)
                return new SetupProposal(SetupKind.Printer, name, "usb", null, null, null, null, null, null, null,
                    SetupState.NeedsPort, false, unidentified: IsUnidentified(name));

            List<string> ids = null;
            if (instanceId != null) inputs.HardwareIds.TryGetValue(instanceId, out ids);
            return Device(candidate, name, "usb", null, port, instanceId, ids ?? new List<string>(), inputs, null);
        }

        private static SetupProposal Lan(JObject candidate, string name, PlanInputs inputs, HashSet<string> used, DriverCandidate receipt)
        {
            var address = Text(candidate["address"]);
            var port = address != null ? NetworkAddress.PortNameFor(address) : Text(candidate["portName"]);
            // An installed printer may point at the address under any of the usual port names.
            if (port == null || used.Contains(port)
                || address != null && (used.Contains(address) || used.Contains("IP_" + address))) return null;
            return Device(candidate, name, "lan", address, port, null, new List<string>(), inputs,
                Flag(candidate, "escPos") ? receipt : null);
        }

        /// <summary>
        /// Picks the driver in order of certainty: a driver on disk declaring the device's ids, the
        /// catalogue's certain match, an installed driver naming the model, the catalogue's other
        /// match, then a weaker guess.
        /// </summary>
        private static SetupProposal Device(JObject candidate, string name, string connection, string address, string port,
            string instanceId, List<string> ids, PlanInputs inputs, DriverCandidate fallback)
        {
            var unidentified = IsUnidentified(name) || Flag(candidate, "unidentified");
            var hint = Text(candidate["hint"]);
            SetupProposal Make(string printerName, DriverCandidate driver, string source, string inf, bool sure, CloudMatch cloud = null)
                => new SetupProposal(SetupKind.Printer, printerName, connection, address, port, address, driver, source, inf,
                    null, driver == null ? SetupState.NeedsDriver : SetupState.Ready, sure, hint, cloud, false, unidentified);

            var local = inputs.Models.FirstOrDefault(m => m.Kind == InfKind.Printer
                && (InfCatalog.ClaimsDevice(m, instanceId) || InfCatalog.ClaimsAnyId(m, ids)));
            if (local != null)
                return Make(name, new DriverCandidate(local.Name, local.Provider, 1d, DriverMatcher.IsGeneric(local.Name)), "inf", local.InfPath, true);

            var installed = (candidate["driverMatches"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(m => Text(m["driver"]) != null)
                .Select(m => new DriverCandidate(Text(m["driver"]), Text(m["manufacturer"]),
                    m["score"]?.Type == JTokenType.Float || m["score"]?.Type == JTokenType.Integer ? (double)m["score"] : 0d,
                    Flag(m, "generic")))
                .FirstOrDefault();
            var hasCloudMatch = inputs.Cloud.TryGetValue(name, out var match);
            if (installed != null && !installed.Generic && installed.Score >= SureScore && !(hasCloudMatch && match.Certain))
                return Make(name, installed, "store", null, true);

            if (hasCloudMatch)
            {
                // A name that says nothing would become the queue name; the catalogue's answer
                // names the printer instead.
                var named = !IsUnidentified(name) ? name
                    : match.GenericReceipt is int width ? GenericReceiptQueueName(width) : ModelName(match);
                return Make(named, CloudDriver(match), "cloud", null, match.Certain, match);
            }

            var guess = installed ?? fallback;
            return Make(name, guess, guess == null ? null : "store", null, false);
        }

        /// <summary>
        /// An installed receipt driver for a receipt printer that gave no model, or the one Windows
        /// always has.
        /// </summary>
        private static DriverCandidate ReceiptDriver(JObject survey)
        {
            var driver = Texts(survey["driverStore"])
                .FirstOrDefault(d => PrintSetup.UseOf(null, d) == PrinterUse.Receipt && !DriverMatcher.IsGeneric(d));
            return new DriverCandidate(driver ?? TextOnlyDriver, null, 0d, driver == null);
        }

        private static DriverCandidate CloudDriver(CloudMatch match)
            => new DriverCandidate(match.DisplayName, match.Vendor, match.Score, match.IsGeneric);

        private static string ModelName(CloudMatch match)
            => match.Model.StartsWith(match.Vendor, StringComparison.OrdinalIgnoreCase) ? match.Model : match.Vendor + " " + match.Model;

        private static IEnumerable<JObject> Candidates(JObject survey)
            => (survey["candidates"] as JArray ?? new JArray()).OfType<JObject>();

        private static void Merge(Dictionary<string, List<string>> byInstance, string key, List<string> ids)
        {
            if (!byInstance.TryGetValue(key, out var list)) byInstance[key] = list = new List<string>();
            foreach (var id in ids)
                if (!list.Contains(id, StringComparer.OrdinalIgnoreCase)) list.Add(id);
        }

        private static bool Flag(JObject row, string key)
            => row[key]?.Type == JTokenType.Boolean && (bool)row[key];

        private static string Text(JToken token)
        {
            var value = token?.Type == JTokenType.String ? ((string)token)?.Trim() : null;
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>PowerShell writes a one-item list as a bare string.</summary>
        private static IEnumerable<string> Texts(JToken token)
            => (token is JArray many ? many.AsEnumerable() : new[] { token }).Select(Text).Where(t => t != null);
    }
}
