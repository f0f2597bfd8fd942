/*
 * Reads the print setup of a Windows machine and works out, for one installed printer, why it may
 * not print and which fix applies. Script is a PowerShell command that prints one compressed JSON
 * object with queues, USBPRINT devices, USB devices reporting code 43, drivers, ports with any WSD
 * address, Bluetooth COM ports and the Print Spooler state. Diagnose reads the HealthFacts passed
 * in. It checks the spooler, sends the port to a Bluetooth, USB, COM or network check, then checks
 * the driver, paused queues, stuck jobs and paper and door flags. QuickStatus and MovedUsbTargets
 * run Diagnose again and pick from its findings. Nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    // Đọc tình trạng hàng in trong một lượt gọi PowerShell và diễn giải ra: máy in còn ở trên máy tính không, và còn dùng được không.
    public static class PrinterDoctor
    {
        /// <summary>Mỗi máy in cài trên máy: tên, driver, port, từng hàng in; kèm thiết bị USB, driver, cổng, cổng Bluetooth và dịch vụ in.</summary>
        public const string Script = @"$ErrorActionPreference = 'SilentlyContinue';$wmi = @{}; foreach ($p in @(Get-CimInstance Win32_Printer)) { $wmi[$p.Name] = $p };$queues = @(foreach ($p in @(Get-Printer)) { $jobs = @(Get-PrintJob -PrinterName $p.Name); $old = 0; if ($jobs.Count) { $t = ($jobs | Sort-Object SubmittedTime | Select-Object -First 1).SubmittedTime; if ($t) { $old = [int]((Get-Date) - $t).TotalMinutes } }; [pscustomobject]@{ name = $p.Name; port = $p.PortName; driver = $p.DriverName; status = [int]$p.PrinterStatus; workOffline = [bool]$wmi[$p.Name].WorkOffline; jobs = $jobs.Count; jobErrors = @($jobs | Where-Object { [string]$_.JobStatus -match 'Error|Blocked|Offline|PaperOut|UserIntervention' }).Count; oldestJobMinutes = $old } });$devices = @(Get-PnpDevice | Where-Object { $_.InstanceId -like 'USBPRINT\*' } | ForEach-Object { [pscustomobject]@{ id = $_.InstanceId; name = $_.FriendlyName; present = [bool]$_.Present; problem = $(if ($_.Present) { [int]$_.ConfigManagerErrorCode } else { 0 }) } });$usbProblems = @(Get-PnpDevice -PresentOnly | Where-Object { $_.InstanceId -like 'USB\*' -and $_.Status -eq 'Error' -and [int]$_.ConfigManagerErrorCode -eq 43 } | ForEach-Object { [string]$_.FriendlyName });$drivers = @(Get-PrinterDriver | ForEach-Object { [string]$_.Name });$ports = @(Get-PrinterPort | ForEach-Object { $wh = $null; $wn = 0; if ($_.Name -like 'WSD-*') { $loc = (Get-PnpDeviceProperty -InstanceId ('SWD\PRINTENUM\' + $_.Name) -KeyName DEVPKEY_Device_LocationInfo).Data; $u = $null; if ($loc -and [uri]::TryCreate([string]$loc, 'Absolute', [ref]$u)) { $wh = $u.Host; $wn = $u.Port } }; [pscustomobject]@{ name = $_.Name; host = [string]$_.PrinterHostAddress; number = [int]$_.PortNumber; wsdHost = $wh; wsdNumber = $wn } });$btPorts = @(Get-PnpDevice -PresentOnly -Class Ports | Where-Object { $_.InstanceId -like 'BTHENUM\*' } | ForEach-Object { [pscustomobject]@{ id = $_.InstanceId; name = $_.FriendlyName } });$s = Get-Service -Name Spooler;[pscustomobject]@{ queues = $queues; devices = $devices; usbProblems = $usbProblems; drivers = $drivers; ports = $ports; btPorts = $btPorts; spooler = [pscustomobject]@{ status = [string]$s.Status; startType = [string]$s.StartType } } | ConvertTo-Json -Compress -Depth 4";

        /// <summary>
        /// Bit masks tested with &amp; against each queue's Status, which the script fills from
        /// PrinterStatus cast to int. Several bits can be set at once.
        /// </summary>
        private const int Paused = 0x00000001; // PRINTER_STATUS_PAUSED
        private const int Error = 0x00000002; // PRINTER_STATUS_ERROR
        private const int Offline = 0x00000080; // PRINTER_STATUS_OFFLINE
        private const int PaperJam = 0x00000008; // PRINTER_STATUS_PAPER_JAM
        private const int PaperOut = 0x00000010; // PRINTER_STATUS_PAPER_OUT
        private const int DoorOpen = 0x00400000; // PRINTER_STATUS_DOOR_OPEN

        // "IP_10.0.0.42", "IP_10.0.0.42_1": địa chỉ mạng, số sau dấu gạch dưới là số thứ tự cổng.
        private static readonly Regex IpPort = new Regex(@"^(?:IP_)?(\d{1,3}(?:\.\d{1,3}){3})(?:_\d+)?$", RegexOptions.IgnoreCase);

        // "USBPRINT\Model\..." → "MODEL"; mã thiết bị khác → null.
        public static string ModelOf(string instanceId)
        {
            // A null id gives null instead of throwing, so callers can pass any device id.
            if (instanceId == null) return null;
            // The id needs at least three backslash parts, the first being USBPRINT in any case,
            // and a non-empty second part. For example "USBPRINT\ab12\7&2" gives "AB12", while
            // "USBPRINT\ab12" gives null.
            var parts = instanceId.Split('\\');
            return parts.Length >= 3 && parts[0].Equals("USBPRINT", StringComparison.OrdinalIgnoreCase) && parts[1].Length > 0
                ? parts[1].ToUpperInvariant()
                : null;
        }

        // Cổng mạng của máy in: lấy từ cấu hình theo-cổng hoặc tên cổng "IP_…".
        public static (string Host, int Port)? NetworkTarget(InstalledPrinter printer, HealthFacts facts)
        {
            // If the port has no entry, config stays null and the host comes only from the port
            // name.
            facts.Ports.TryGetValue(printer.Port, out var config);
            var host = config?.Host;
            if (host == null || host.Length == 0)
            {
                var m = IpPort.Match(printer.Port);
                if (!m.Success) return null;
                host = m.Groups[1].Value;
            }
            // Both the configured host and the host parsed from the name must pass
            // NetworkAddress.IsValid before they are used.
            if (!NetworkAddress.IsValid(host)) return null;
            // The configured port number is used only when it is above zero. A port found only
            // through its "IP_…" name has no config, so it gets PosPrinterScan.RawPort.
            return (NetworkAddress.Normalize(host), config != null && config.Number > 0 ? config.Number : PosPrinterScan.RawPort);
        }

        // Địa chỉ gửi tới được: cổng mạng của máy in, hoặc địa chỉ WSD của cổng.
        public static (string Host, int Port)? ReachTarget(InstalledPrinter printer, HealthFacts facts)
        {
            // The plain network port wins. The WSD address is used only when the printer has no
            // usable network port.
            var raw = NetworkTarget(printer, facts);
            if (raw != null) return raw;
            // WSD needs a port config entry, since the WSD host and number come only from there.
            if (!facts.Ports.TryGetValue(printer.Port, out var config)) return null;
            if (config.WsdHost == null || !NetworkAddress.IsValid(config.WsdHost)) return null;
            // The script leaves wsdNumber at 0 when the location has no absolute URI, and 0 or
            // less becomes 80 here.
            return (NetworkAddress.Normalize(config.WsdHost), config.WsdNumber > 0 ? config.WsdNumber : 80);
        }

        public static string Key(string host, int port) => host + ":" + port;

        /// <summary>
        /// Builds the findings for one printer in a fixed order: spooler, then the port check, then
        /// driver, offline or paused queues, stuck jobs, and paper and door flags. QuickStatus
        /// relies on this order.
        /// </summary>
        public static List<Finding> Diagnose(InstalledPrinter printer, HealthFacts facts)
        {
            // Only the facts queues whose names match one of this printer's queues count, compared
            // without regard to case.
            var findings = new List<Finding>();
            var queues = facts.Queues.Where(q => printer.Queues.Contains(q.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            // A stopped or disabled spooler is reported, but diagnosis goes on, so later findings
            // can still appear with it.
            if (!facts.SpoolerRunning || facts.SpoolerDisabled)
                findings.Add(new Finding("spooler-stopped",
                    facts.SpoolerDisabled ? CoreText.T("core.dich-vu-in-cua-windows-print", "Dịch vụ in của Windows (Print Spooler) đang bị tắt hẳn.") : CoreText.T("core.dich-vu-in-cua-windows-print-2", "Dịch vụ in của Windows (Print Spooler) đang không chạy."),
                    FixKind.StartSpooler, null, CoreText.T("core.bat-dich-vu-in-va-dat", "Bật dịch vụ in và đặt tự chạy khi mở máy.")));

            // The port is trimmed before the prefix checks, so a port name with stray spaces is
            // still sorted correctly.
            var port = printer.Port.Trim();
            // A non-null address means a COM port tied to Bluetooth. Such a port skips the plain
            // COM check below.
            var bluetooth = BluetoothAddress(printer, facts, port);
            if (bluetooth != null)
            {
                // Bluetooth returns true only when the computer's radio is off. Diagnose then
                // stops, because driver and queue findings would only distract from that.
                if (Bluetooth(facts, port, bluetooth, queues, findings)) return findings;
            }
            else if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) Usb(printer, facts, port.ToUpperInvariant(), findings);
            else if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) Com(printer, facts, port, findings);
            else Network(printer, facts, findings);

            // The check is skipped when the printer has no driver name or no driver list was
            // gathered. An empty list is not read as every driver being gone.
            if (printer.Driver.Length > 0 && facts.Drivers.Count > 0 && !facts.Drivers.Contains(printer.Driver))
                findings.Add(new Finding("driver-missing", CoreText.F("core.driver-cua-may-in-khong-con", "Driver \"{0}\" của máy in không còn trên máy tính.", printer.Driver),
                    FixKind.ReinstallDriver, printer.Driver, CoreText.T("core.cai-lai-driver-tu-kho-support", "Cài lại driver từ kho Support Hub.")));

            // A queue counts as paused when Windows marks it Work Offline or its Paused status bit
            // is set.
            var paused = queues.Where(q => q.WorkOffline || (q.Status & Paused) != 0).ToList();
            // Bluetooth: lệnh in không lỗi mà chỉ đợi thiết bị quay lại — đừng nói "kẹt".
            var stuck = bluetooth != null ? new List<HealthQueue>() : queues.Where(q => q.JobErrors > 0 || (q.Jobs > 0 && q.OldestJobMinutes >= 2)).ToList();
            if (paused.Count > 0)
                findings.Add(new Finding("offline-flag", paused.Any(q => q.WorkOffline) ? CoreText.T("core.windows-dang-de-may-in-o", "Windows đang để máy in ở chế độ \"Dùng máy in ngoại tuyến\", nên không gửi lệnh in đi.") : CoreText.T("core.may-in-dang-bi-tam-dung", "Máy in đang bị tạm dừng (Pause Printing)."),
                    FixKind.SetOnline, null, CoreText.T("core.bat-lai-may-in-trong-windows", "Bật lại máy in trong Windows.")));
            // The message counts every job in the stuck queues, not only the jobs in error.
            if (stuck.Count > 0)
                findings.Add(new Finding("jobs-stuck", CoreText.F("core.co-lenh-in-bi-ket-lai", "Có {0} lệnh in bị kẹt lại, chặn các lệnh in sau.", stuck.Sum(q => q.Jobs)),
                    FixKind.ClearJobs, null, CoreText.T("core.xoa-cac-lenh-in-bi-ket", "Xoá các lệnh in bị kẹt.")));

            // The statuses of all matching queues are ORed together. If one queue reports 0x08 and
            // another 0x10, both paper-jam and paper-out are reported.
            var flags = queues.Aggregate(0, (all, q) => all | q.Status);
            // Paper and door findings use FixKind.None and no target, because they need a person
            // at the printer.
            if ((flags & PaperJam) != 0) findings.Add(new Finding("paper-jam", CoreText.T("core.may-in-bao-ket-giay-mo", "Máy in báo kẹt giấy: mở nắp, gỡ giấy kẹt rồi đóng lại."), FixKind.None, null, null));
            if ((flags & PaperOut) != 0) findings.Add(new Finding("paper-out", CoreText.T("core.may-in-bao-het-giay-lap", "Máy in báo hết giấy: lắp cuộn giấy mới."), FixKind.None, null, null));
            if ((flags & DoorOpen) != 0) findings.Add(new Finding("door-open", CoreText.T("core.may-in-bao-dang-mo-nap", "Máy in báo đang mở nắp: đóng nắp lại."), FixKind.None, null, null));
            return findings;
        }

        /// <summary>Dòng trạng thái ngắn cho lỗi đầu tiên nhận ra; null khi không có.</summary>
        public static string QuickStatus(InstalledPrinter printer, HealthFacts facts)
        {
            // Runs the full Diagnose again and returns the text for the first finding whose code
            // has a case below. Because of the finding order, a stopped spooler shows ahead of
            // port problems.
            foreach (var finding in Diagnose(printer, facts))
            {
                // Codes without a case, such as offline-flag, paper-jam and the lan codes, are
                // skipped. This can return null even when Diagnose found something.
                switch (finding.Code)
                {
                    case "usb-moved": return CoreText.T("core.da-cam-sang-cong-usb-khac", "Đã cắm sang cổng USB khác — bấm sửa lỗi");
                    case "usb-missing": return CoreText.T("core.khong-thay-may-qua-cap-usb", "Không thấy máy qua cáp USB");
                    case "usb-device-error": return CoreText.T("core.thiet-bi-usb-dang-loi-bam", "Thiết bị USB đang lỗi — bấm sửa lỗi");
                    case "com-moved": return CoreText.T("core.cap-com-doi-cong-bam-sua", "Cáp COM đổi cổng — bấm sửa lỗi");
                    case "bt-radio-off": return CoreText.T("core.bt-may-tinh-tat-bluetooth", "Bluetooth của máy tính đang tắt");
                    case "bt-away": return CoreText.T("core.bt-may-in-tat-hoac-o-xa", "Máy in Bluetooth đang tắt hoặc ở xa");
                    case "bt-moved": return CoreText.T("core.bt-doi-cong-bam-sua", "Bluetooth đổi cổng — bấm sửa lỗi");
                    case "bt-unpaired": return CoreText.T("core.bt-windows-quen-may-in", "Windows đã quên máy in Bluetooth — bấm sửa lỗi");
                    // The trailing colon is dropped from the port, so "COM3:" shows as "COM3".
                    case "com-missing": return CoreText.F("core.khong-thay-cong", "Không thấy cổng {0}", printer.Port.TrimEnd(':'));
                    case "spooler-stopped": return CoreText.T("core.dich-vu-in-dang-tat-bam", "Dịch vụ in đang tắt — bấm sửa lỗi");
                    case "driver-missing": return CoreText.T("core.mat-driver-bam-cai-lai-driver", "Mất driver — bấm cài lại driver");
                    case "jobs-stuck": return CoreText.T("core.co-lenh-in-bi-ket-bam", "Có lệnh in bị kẹt — bấm sửa lỗi");
                }
            }
            return null;
        }

        // "Unknown Printer", "No Printer attached", …: tên thiết bị chưa nhận dạng được.
        internal static bool IsNamelessModel(string model)
        {
            // Spaces are removed before comparing, so "No Printer Attached" and
            // "NoPrinterAttached" both match. Other names go to StandaloneSetup.IsUnidentified.
            var squashed = model.Replace(" ", string.Empty);
            return squashed.Equals("UnknownPrinter", StringComparison.OrdinalIgnoreCase) || squashed.Equals("NoPrinterAttached", StringComparison.OrdinalIgnoreCase)
                || StandaloneSetup.IsUnidentified(model);
        }

        /// <summary>Cổng USB đích máy "cắm sang cổng khác" đang trỏ tới trong lần chẩn đoán này.</summary>
        public static HashSet<string> MovedUsbTargets(IEnumerable<InstalledPrinter> installed, HealthFacts facts)
        {
            // Collects ports that a confident move points to. A usb-moved finding marked as a
            // guess is left out, and so is one without a target.
            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Runs Diagnose for every installed printer, so this costs one full diagnosis per
            // printer.
            foreach (var printer in installed)
                foreach (var finding in Diagnose(printer, facts))
                    if (finding.Code == "usb-moved" && !finding.Guess && finding.Target != null) targets.Add(finding.Target);
            return targets;
        }

        // —— phân loại theo cổng ————————————————————————————————————————

        private static void Usb(InstalledPrinter printer, HealthFacts facts, string port, List<Finding> findings)
        {
            // Lists present devices on this printer's own USB port. If any is there, the printer
            // is attached where Windows expects it.
            var among = facts.Devices.Where(d => d.Present && string.Equals(d.Port, port, StringComparison.OrdinalIgnoreCase)).ToList();
            if (among.Count > 0)
            {
                // Only present devices carry a non-zero problem code, because the script writes 0
                // for absent ones.
                var errored = among.FirstOrDefault(d => d.Problem != 0);
                if (errored != null)
                    findings.Add(new Finding("usb-device-error", CoreText.F("core.windows-thay-may-in-o-nhung", "Windows thấy máy in ở {0} nhưng thiết bị đang báo lỗi (mã {1}).", port, errored.Problem),
                        FixKind.RestartDevice, errored.InstanceId, CoreText.T("core.khoi-dong-lai-thiet-bi-usb", "Khởi động lại thiết bị USB của máy in.")));
                // Returns even when no device reports an error, since a printer on its own port
                // needs no move search.
                return;
            }

            // Models of devices that are no longer present but were last seen on this port. These
            // record what used to be plugged in here.
            var models = new HashSet<string>(facts.Devices.Where(d => !d.Present && string.Equals(d.Port, port, StringComparison.OrdinalIgnoreCase) && d.Model != null).Select(d => d.Model), StringComparer.OrdinalIgnoreCase);
            // Candidates are present devices on other ports, except ports held by another
            // printer's queue. IsCopyOf lets this printer's own "(Copy n)" queue through.
            var candidates = facts.Devices.Where(d => d.Present && d.Port != null && !string.Equals(d.Port, port, StringComparison.OrdinalIgnoreCase))
                .Where(d => !UsedByAnother(printer, facts, d.Port)).ToList();

            // Nameless models are left out, because generic names would match unrelated printers.
            // Grouping by port lets several device entries on one port count as one target.
            var groups = candidates.Where(d => d.Model != null && models.Contains(d.Model) && !IsNamelessModel(d.Model))
                .GroupBy(d => d.Port).ToList();

            // Exactly one matching port gives a confident move. Two or more matching ports are
            // unclear and end as usb-missing below, with no guess.
            if (groups.Count == 1)
            {
                var target = groups[0].Key;
                findings.Add(new Finding("usb-moved", CoreText.F("core.may-in-da-duoc-cam-sang", "Máy in đã được cắm sang cổng USB khác ({0}), nhưng Windows vẫn gửi lệnh in tới cổng cũ ({1}).", target, port),
                    FixKind.MovePort, target, CoreText.F("core.chuyen-may-in-sang-cong-dang", "Chuyển máy in sang cổng {0} đang cắm.{1}", target, CopyNote(printer, facts, target))));
                return;
            }
            if (groups.Count == 0)
            {
                // Lists USB ports used by queues that have no present device. These are queues
                // whose printer has disappeared.
                var orphan = facts.Queues.Where(q => q.Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
                    .Select(q => q.Port.ToUpperInvariant()).Distinct()
                    .Where(p => !facts.Devices.Any(d => d.Present && string.Equals(d.Port, p, StringComparison.OrdinalIgnoreCase))).ToList();
                // Lists candidate ports that no queue uses at all.
                var unused = candidates.Where(d => !facts.Queues.Any(q => string.Equals(q.Port, d.Port, StringComparison.OrdinalIgnoreCase))).GroupBy(d => d.Port).ToList();
                // A guess is made only when exactly one queue port lost its device and exactly one
                // new port is unused, so the pairing is unambiguous.
                if (orphan.Count == 1 && unused.Count == 1)
                {
                    var target = unused[0].Key;
                    findings.Add(new Finding("usb-moved", CoreText.F("core.may-tinh-khong-thay-may-in", "Máy tính không thấy máy in ở cổng cũ ({0}), nhưng có một máy in USB chưa dùng ở {1} ({2}) — có thể là chính máy này cắm sang cổng khác.", port, target, unused[0].First().Name),
                        FixKind.MovePort, target, CoreText.F("core.chuyen-may-in-sang-cong", "Chuyển máy in sang cổng {0}.", target), true));
                    return;
                }
            }
            // When the script saw a present USB device with code 43, the message names the first
            // one. Otherwise it gives general cabling steps.
            findings.Add(new Finding("usb-missing", facts.UsbProblems.Count > 0
                ? CoreText.F("core.may-tinh-thay-mot-thiet-bi", "Máy tính thấy một thiết bị USB bị lỗi không nhận dạng được ({0}) — thường do cáp USB hoặc cổng USB. Thử cáp khác hoặc cắm vào cổng USB khác (nên cắm thẳng vào máy tính, không qua bộ chia), rồi bấm sửa lỗi lại.", facts.UsbProblems[0])
                : CoreText.T("core.may-tinh-khong-thay-may-in-2", "Máy tính không thấy máy in qua cáp USB. Bật máy in, cắm chắc cáp ở cả hai đầu hoặc thử cổng USB khác, rồi bấm sửa lỗi lại — app sẽ tự chuyển máy in sang cổng mới."),
                FixKind.None, null, null));
        }

        /// <summary>Hàng đi qua Bluetooth: nhận ra theo cổng COM hoặc theo tên hàng in.</summary>
        private static string BluetoothAddress(InstalledPrinter printer, HealthFacts facts, string port)
        {
            // Only COM ports can be Bluetooth here. Other ports return null and take the USB, COM
            // or network path.
            if (!port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) return null;
            // The lookup uses the port without its trailing colon, so "COM5:" is found as "COM5".
            if (facts.BluetoothComs.TryGetValue(port.TrimEnd(':'), out var address)) return address;
            // Falls back to matching queue names. Only a value exactly 12 characters long is
            // accepted as an address.
            foreach (var queue in printer.Queues)
                if (facts.BluetoothQueues.TryGetValue(queue, out var byProtocol) && byProtocol.Length == 12) return byProtocol;
            return null;
        }

        // Máy in Bluetooth nói chuyện qua một cổng COM ảo do Windows dựng khi ghép nối, và Windows có thể đặt số mới
        // mỗi lần ghép lại.
        private static bool Bluetooth(HealthFacts facts, string port, string address, List<HealthQueue> queues, List<Finding> findings)
        {
            // The radio state is compared to the exact text "off". Any other value, including
            // null, continues.
            if (facts.BluetoothRadio == "off")
            {
                findings.Add(new Finding("bt-radio-off", CoreText.T("core.bt-may-tinh-tat-bluetooth-y", "Bluetooth của máy tính đang tắt, nên lệnh in không tới được máy in Bluetooth. Bật Bluetooth (Cài đặt Windows → Bluetooth và thiết bị), rồi bấm sửa lỗi lại."),
                    FixKind.None, null, null));
                return true;
            }
            // Uses the same form as the map keys: no trailing colon, upper case.
            var current = port.TrimEnd(':').ToUpperInvariant();
            // Lists every COM port mapped to this address, in ordinal order, so found[0] is
            // stable. Note that ordinal order puts "COM10" before "COM4".
            var found = facts.BluetoothComs.Where(p => p.Value == address).Select(p => p.Key.ToUpperInvariant()).OrderBy(p => p, StringComparer.Ordinal).ToList();
            // The port still belongs to the device, so the pairing is fine. An error, offline or
            // error status suggests the printer is off or out of range.
            if (found.Contains(current))
            {
                if (queues.Any(q => q.JobErrors > 0 || (q.Status & (Offline | Error)) != 0))
                {
                    var jobs = queues.Sum(q => q.Jobs);
                    findings.Add(new Finding("bt-away", CoreText.T("core.bt-may-in-tat-hoac-o-xa-y", "Máy in Bluetooth đang tắt hoặc ở xa máy tính. Bật máy in và để gần máy tính (trong khoảng 5–10 m, ít vật cản).") + (jobs > 0 ? CoreText.F("core.bt-lenh-dang-cho", " Có {0} lệnh in đang chờ — máy in bật lại là tự in ra, không cần in lại.", jobs) : string.Empty), FixKind.None, null, null));
                }
                // Returns false so Diagnose still checks the driver and queues.
                return false;
            }
            // The target gets a colon back, for example "COM7:", which is the form the queue port
            // uses.
            if (found.Count > 0)
                findings.Add(new Finding("bt-moved", CoreText.F("core.bt-doi-cong-y", "Máy in Bluetooth giờ ở cổng {0} (Windows đổi số cổng sau khi ghép nối lại), nhưng Windows vẫn gửi lệnh in tới {1}.", found[0], current),
                    FixKind.MovePort, found[0] + ":", CoreText.F("core.chuyen-may-in-sang", "Chuyển máy in sang {0}.", found[0])));
            else
                findings.Add(new Finding("bt-unpaired", CoreText.T("core.bt-windows-quen-may-in-y", "Windows không còn ghép nối với máy in Bluetooth này (có thể đã bị gỡ trong Cài đặt Bluetooth)."),
                    FixKind.PairBluetooth, address, CoreText.T("core.bt-ghep-noi-lai", "Ghép nối lại máy in Bluetooth và nối hàng in vào cổng mới (bật máy in, để gần máy tính).")));
            // False even after bt-moved or bt-unpaired, so the driver and paper checks still run.
            return false;
        }

        // Cổng COM có thể biến mất khi cáp USB–COM rút ra rồi cắm lại; khi đó chỉ chọn cổng mới nếu có đúng một
        // cổng trống đang cắm, hoặc (khi không cổng nào đang cắm) chỉ còn đúng một cổng trống.
        private static void Com(InstalledPrinter printer, HealthFacts facts, string port, List<Finding> findings)
        {
            // Strips the colon and upper-cases, so "com3:" is compared as "COM3".
            var current = port.TrimEnd(':').ToUpperInvariant();
            // Nothing is reported when no COM port data was gathered or the port still exists.
            if (facts.ComPorts.Count == 0 || facts.ComPorts.ContainsKey(current)) return;
            // ComPorts maps a port name to whether something is plugged in. A port counts as free
            // when no queue uses it, ignoring the colon.
            var free = facts.ComPorts.Keys.Where(com => !facts.Queues.Any(q => string.Equals(q.Port.TrimEnd(':'), com, StringComparison.OrdinalIgnoreCase))).ToList();
            var plugged = free.Where(com => facts.ComPorts[com]).ToList();
            // Examples: plugged free ports [COM5] picks COM5; no plugged ports and free [COM3]
            // picks COM3; plugged [COM4, COM6] picks nothing.
            var pick = plugged.Count == 1 ? plugged[0] : plugged.Count == 0 && free.Count == 1 ? free[0] : null;
            // The move is passed true as its last argument, so the new port is offered but not
            // asserted.
            if (pick != null)
                findings.Add(new Finding("com-moved", CoreText.F("core.khong-con-cong-cap-usb-com", "Không còn cổng {0} (cáp USB-COM được cắm lại nên Windows đặt số cổng khác). Cổng đang có: {1}.", current, pick),
                    FixKind.MovePort, pick + ":", CoreText.F("core.chuyen-may-in-sang", "Chuyển máy in sang {0}.", pick), true));
            else
                findings.Add(new Finding("com-missing", CoreText.F("core.may-tinh-khong-con-cong", "Máy tính không còn cổng {0}. Kiểm tra cáp USB-COM (hoặc cáp COM) đã cắm chắc chưa, rồi bấm sửa lỗi lại.", current)
                    + (free.Count > 1 ? CoreText.F("core.dang-co-cac-cong", " Đang có các cổng: {0}.", string.Join(", ", free)) : string.Empty), FixKind.None, null, null));
        }

        // Chỉ chẩn đoán khi lần quét đã thử địa chỉ này và không tới được; dự đoán địa chỉ mới theo loại máy in
        // hoặc theo máy in duy nhất không rõ tên trong mạng.
        private static void Network(InstalledPrinter printer, HealthFacts facts, List<Finding> findings)
        {
            // A printer with no parseable network address, such as a WSD-only port, gets no
            // network finding.
            var target = NetworkTarget(printer, facts);
            if (target == null) return;
            var (host, port) = target.Value;
            // Only a probed address reported as unreachable is diagnosed. A key that is missing
            // means it was not probed, and nothing is said.
            if (!facts.Reachable.TryGetValue(Key(host, port), out var reachable) || reachable) return;

            // Collects hosts held by other printers' queues, taken only from port configs, so a
            // suggestion does not take over another printer's address.
            var others = new HashSet<string>(facts.Queues.Where(q => !printer.Queues.Contains(q.Name, StringComparer.OrdinalIgnoreCase))
                .Select(q => facts.Ports.TryGetValue(q.Port, out var config) ? config.Host : null).Where(h => h != null), StringComparer.OrdinalIgnoreCase);
            // A null Lan list is treated as empty. The old address and addresses in use are
            // removed from the choices.
            var lan = (facts.Lan ?? new List<LanPrinter>()).Where(p => !string.Equals(p.Address, host, StringComparison.OrdinalIgnoreCase) && !others.Contains(p.Address)).ToList();
            var sameModel = lan.Where(p => SharesModel(p.Name, printer)).ToList();
            var unnamed = lan.Where(p => p.Name == null).ToList();
            // Prefers exactly one device of the same model. Otherwise it takes the only unnamed
            // device, but only when no same-model device was found.
            var suggestion = sameModel.Count == 1 ? sameModel[0] : sameModel.Count == 0 && unnamed.Count == 1 ? unnamed[0] : null;
            if (suggestion != null)
            {
                // A suggestion that is not exactly one same-model device is flagged as a guess,
                // through the last argument.
                findings.Add(new Finding("lan-moved",
                    CoreText.F("core.may-in-mang-khong-tra-loi-dia-chi-cu", "Máy in mạng không trả lời ở địa chỉ cũ {0}. Trong mạng có máy in ở {1}", host, suggestion.Address) + (suggestion.Name != null ? " (" + suggestion.Name + ")" : string.Empty)
                        + " — " + (sameModel.Count == 1 ? CoreText.T("core.dung-loai-may-nay-nhieu-kha", "đúng loại máy này, nhiều khả năng máy in đã đổi địa chỉ IP.") : CoreText.T("core.co-the-la-chinh-may-nay", "có thể là chính máy này đã đổi địa chỉ IP.")),
                    FixKind.MoveToAddress, suggestion.Address, CoreText.F("core.chuyen-may-in-sang-dia-chi", "Chuyển máy in sang địa chỉ {0}.", suggestion.Address), sameModel.Count != 1));
                return;
            }
            var subnet = host.Substring(0, host.LastIndexOf('.') + 1);
            // The wrong-network hint is given only when the local prefixes are known. They are
            // shown with an x added, for example "192.168.0.x".
            var wrongNetwork = facts.LocalPrefixes.Count > 0 && !facts.LocalPrefixes.Contains(subnet);
            // The found LAN printers are listed only when there is more than one.
            findings.Add(new Finding("lan-unreachable", CoreText.F("core.may-in-mang-khong-tra-loi", "Máy in mạng không trả lời ở địa chỉ {0}.", host) + (wrongNetwork ? CoreText.F("core.may-tinh-dang-o-mang-khac", " Máy tính đang ở mạng khác ({0}): kiểm tra máy tính đang nối đúng Wi-Fi/mạng của cửa hàng.", string.Join(", ", facts.LocalPrefixes.Select(p => p + "x"))) : string.Empty)
                + CoreText.T("core.kiem-tra-may-in-da-bat-mang", " Kiểm tra máy in đã bật và cắm dây mạng; in tờ cấu hình (thường giữ nút FEED khi bật máy) để xem địa chỉ IP hiện tại.") + (lan.Count > 1 ? CoreText.F("core.trong-mang-dang-co-cac-may", " Trong mạng đang có các máy in: {0}.", string.Join(", ", lan.Select(c => c.Address + (c.Name != null ? " (" + c.Name + ")" : string.Empty)))) : string.Empty), FixKind.None, null, null));
        }

        // Cổng này đang thuộc một hàng khác — không được cướp.
        private static bool UsedByAnother(InstalledPrinter printer, HealthFacts facts, string port) =>
            facts.Queues.Any(q => string.Equals(q.Port, port, StringComparison.OrdinalIgnoreCase)
                && !printer.Queues.Contains(q.Name, StringComparer.OrdinalIgnoreCase) && !IsCopyOf(q.Name, printer));

        // Windows tự tạo hàng "… (Copy 1)" để giữ hàng cũ và dựng hàng mới ở cổng mới — máy in vẫn đúng một.
        private static readonly Regex CopySuffix = new Regex(@"\s*\((?:Copy|Bản sao|Ban sao)\s*\d*\)\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Strips a "(Copy n)" style suffix and compares the rest to the printer name or its
        /// queues. For example "Kitchen (Copy 1)" becomes "Kitchen". Names without the suffix are
        /// never copies.
        /// </summary>
        private static bool IsCopyOf(string queue, InstalledPrinter printer)
        {
            if (!CopySuffix.IsMatch(queue)) return false;
            var original = CopySuffix.Replace(queue, string.Empty).Trim();
            return string.Equals(original, printer.Name, StringComparison.OrdinalIgnoreCase)
                || printer.Queues.Contains(original, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the note with a leading space so it can be added straight after the move
        /// sentence. With no copy queue on the target port it returns an empty string.
        /// </summary>
        private static string CopyNote(InstalledPrinter printer, HealthFacts facts, string target)
        {
            var copy = facts.Queues.FirstOrDefault(q => string.Equals(q.Port, target, StringComparison.OrdinalIgnoreCase) && IsCopyOf(q.Name, printer));
            return copy != null ? CoreText.F("core.windows-da-tu-tao-them-may", " Windows đã tự tạo thêm máy \"{0}\" ở cổng mới; máy đó giữ nguyên, có thể gỡ sau cho gọn.", copy.Name) : string.Empty;
        }

        // Cùng loại máy: tên driver hay tên máy có chung một từ kiểu mã máy, có chữ số ("TVSA342", …).
        private static readonly Regex Token = new Regex(@"[A-Za-z0-9][A-Za-z0-9\-]{2,}");
        /// <summary>
        /// A null LAN name never matches, so unnamed devices are handled only by Network's unnamed
        /// rule.
        /// </summary>
        private static bool SharesModel(string lanName, InstalledPrinter printer)
        {
            if (lanName == null) return false;
            // Builds model-like words from the driver and printer name: tokens squashed, at least
            // 4 characters long, and containing a digit. For example "AB-12X Receipt" keeps
            // "AB12X" and drops "RECEIPT".
            var words = new HashSet<string>(Token.Matches(printer.Driver + " " + printer.Name).Cast<Match>().Select(m => Squash(m.Value)).Where(w => w.Length >= 4 && w.Any(char.IsDigit)), StringComparer.OrdinalIgnoreCase);
            // LAN tokens are squashed the same way but not filtered, since each one only needs to
            // hit a word in the set.
            return Token.Matches(lanName).Cast<Match>().Any(m => words.Contains(Squash(m.Value)));
        }

        /// <summary>
        /// Removing hyphens and upper-casing makes "ab-12x" and "AB12X" compare equal.
        /// </summary>
        private static string Squash(string word) => word.Replace("-", string.Empty).ToUpperInvariant();
    }
}
