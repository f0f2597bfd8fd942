/*
 * Runs printer-support commands on a Windows machine. Each command builds a PowerShell script,
 * hands it to the shared PowerShellRunner, and turns the script's compressed JSON output into a
 * JObject result or a CommandException that carries an error code. Caller values reach scripts
 * through SUPPORT_ARG-style environment variables rather than the script text, and RunSettingAsync
 * and StandaloneSettingAsync wrap the common run, parse and relabel pattern. Paper-size commands
 * splice the shared GDI script fragments together in a fixed order, while media, orientation and
 * margins go through the print ticket script in SetPageTicketAsync. Driver installs download into
 * a temporary folder, prefer an INF through pnputil over a vendor installer, and compare driver
 * store snapshots taken before and after the run. Most changing commands call
 * RequireElevationAsync first, and many read-only probes swallow CommandException and return empty
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>Thực thi các lệnh hướng dẫn khách hàng. Không có lệnh nào cho chạy script tuỳ ý.</summary>
    public sealed class CommandHandlers
    {
        /// <summary>
        /// Every PowerShell script in this class goes through this runner, and so does every
        /// elevation check. The vendor installer process, the browser preference file and the TCP
        /// connect test work without it.
        /// </summary>
        private readonly PowerShellRunner _runner;

        /// <summary>Những chú thích ký của driver vừa cài, để gửi lên server cho người duyệt thấy.
        /// Không có chú thích gì (bộ cài của hãng, hay không rõ) thì để trống.</summary>
        public List<string> PublisherNotes { get; } = new List<string>();

        /// <summary>Dấu đứng đầu dòng mang mã thoát của pnputil trong output.</summary>
        private const string PnputilMarker = "PNPUTIL_EXIT=";

        /// <summary>
        /// The test-page script polls the queue once per second up to this many seconds. It must
        /// stay well under the PRINT_TEST_PAGE timeout minus the 10 s margin taken at the call.
        /// </summary>
        private const int TestPageWatchSeconds = 25;

        /// <summary>Đoạn P/Invoke Win32 GDI dùng chung: quét khổ giấy máy in báo và đặt đúng khổ cho nó.</summary>
        private const string GdiPinvoke =
            "$q = [char]34; "
            + "$pinv = '[DllImport(' + $q + 'winspool.drv' + $q + ', CharSet=CharSet.Unicode, SetLastError=true)] "
            + "public static extern int DeviceCapabilitiesW(string a, string b, int c, System.IntPtr o, System.IntPtr m);' + "
            + "'[DllImport(' + $q + 'winspool.drv' + $q + ', CharSet=CharSet.Unicode, SetLastError=true)] "
            + "public static extern bool OpenPrinter(string n, out System.IntPtr h, System.IntPtr def);' + "
            + "'[DllImport(' + $q + 'winspool.drv' + $q + ')] public static extern bool ClosePrinter(System.IntPtr h);' + "
            + "'[DllImport(' + $q + 'winspool.drv' + $q + ', CharSet=CharSet.Unicode, SetLastError=true)] "
            + "public static extern int DocumentPropertiesW(System.IntPtr w, System.IntPtr h, string n, System.IntPtr o, System.IntPtr i, int f);' + "
            + "'[DllImport(' + $q + 'winspool.drv' + $q + ', SetLastError=true)] "
            + "public static extern bool SetPrinter(System.IntPtr h, int l, System.IntPtr p, int c);'; "
            + "Add-Type -MemberDefinition $pinv -Name PaperApi -Namespace WPaperGdi | Out-Null; "
            + "$M = [Runtime.InteropServices.Marshal];";

        /// <summary>Khổ giấy vật lý máy in báo (kể cả lề không in được), bằng mm, vào $physW $physH. 0 nếu không đo được.</summary>
        private const string GdiPhysicalPage =
            "$q = [char]34; "
            + "$dcdef = '[DllImport(' + $q + 'gdi32.dll' + $q + ', CharSet=CharSet.Unicode)] "
            + "public static extern System.IntPtr CreateDC(string d, string n, string o, System.IntPtr m);' + "
            + "'[DllImport(' + $q + 'gdi32.dll' + $q + ')] public static extern int GetDeviceCaps(System.IntPtr h, int i);' + "
            + "'[DllImport(' + $q + 'gdi32.dll' + $q + ')] public static extern bool DeleteDC(System.IntPtr h);'; "
            + "Add-Type -MemberDefinition $dcdef -Name DcApi -Namespace WPaperDc | Out-Null; "
            + "$physW = 0; $physH = 0; "
            + "$hdc = [WPaperDc.DcApi]::CreateDC('WINSPOOL', $env:SUPPORT_ARG, $null, [IntPtr]::Zero); "
            + "if ($hdc -ne [IntPtr]::Zero) { $dx = [WPaperDc.DcApi]::GetDeviceCaps($hdc, 88); $dy = [WPaperDc.DcApi]::GetDeviceCaps($hdc, 90); "
            + "if ($dx -gt 0 -and $dy -gt 0) { $physW = [math]::Round([WPaperDc.DcApi]::GetDeviceCaps($hdc, 110) / $dx * 25.4, 1); "
            + "$physH = [math]::Round([WPaperDc.DcApi]::GetDeviceCaps($hdc, 111) / $dy * 25.4, 1) }; "
            + "[void][WPaperDc.DcApi]::DeleteDC($hdc) };";

        /// <summary>Quét mọi khổ giấy máy in báo, ra $items (w/h/id/label); thiếu máy in thì trả found=false.</summary>
        private const string GdiEnumerate =
            "$name = $env:SUPPORT_ARG; "
            + "if (-not (Get-Printer -Name $name -ErrorAction SilentlyContinue)) { "
            + "[pscustomobject]@{ found = $false } | ConvertTo-Json -Compress; return }; "
            + "$cnt = [WPaperGdi.PaperApi]::DeviceCapabilitiesW($name, $null, 16, [IntPtr]::Zero, [IntPtr]::Zero); "
            + "$items = @(); "
            + "if ($cnt -gt 0) { "
            + "$bn = $M::AllocHGlobal($cnt * 128); $bs = $M::AllocHGlobal($cnt * 8); $bp = $M::AllocHGlobal($cnt * 2); "
            + "[void][WPaperGdi.PaperApi]::DeviceCapabilitiesW($name, $null, 16, $bn, [IntPtr]::Zero); "
            + "[void][WPaperGdi.PaperApi]::DeviceCapabilitiesW($name, $null, 3, $bs, [IntPtr]::Zero); "
            + "[void][WPaperGdi.PaperApi]::DeviceCapabilitiesW($name, $null, 2, $bp, [IntPtr]::Zero); "
            + "for ($i = 0; $i -lt $cnt; $i++) { "
            + "$w = [math]::Round(($M::ReadInt32([IntPtr]::Add($bs, $i*8)))/10, 1); "
            + "$h = [math]::Round(($M::ReadInt32([IntPtr]::Add($bs, $i*8+4)))/10, 1); "
            + "if ($w -gt 0 -and $h -gt 0) { $items += [pscustomobject]@{ id = $M::ReadInt16([IntPtr]::Add($bp, $i*2)); "
            + "label = $M::PtrToStringUni([IntPtr]::Add($bn, $i*128), 64).Split([char]0)[0]; w = $w; h = $h } } } "
            + "$M::FreeHGlobal($bn); $M::FreeHGlobal($bs); $M::FreeHGlobal($bp); };";

        /// <summary>Giới hạn giấy máy in nhận (mm) và khổ tối thiểu, vào $maxW $maxH $minW $minH.</summary>
        private const string GdiExtent =
            "$ext = [WPaperGdi.PaperApi]::DeviceCapabilitiesW($name, $null, 5, [IntPtr]::Zero, [IntPtr]::Zero); "
            + "$mext = [WPaperGdi.PaperApi]::DeviceCapabilitiesW($name, $null, 4, [IntPtr]::Zero, [IntPtr]::Zero); "
            + "$maxW = 0; $maxH = 0; $minW = 0; $minH = 0; "
            + "if ($ext -gt 0) { $maxW = ($ext -band 65535) / 10; $maxH = (($ext -shr 16) -band 65535) / 10 }; "
            + "if ($mext -gt 0) { $minW = ($mext -band 65535) / 10; $minH = (($mext -shr 16) -band 65535) / 10 };";

        /// <summary>
        /// Prints "present" when SUPPORT_ARG already names a known driver, or "added" after adding
        /// it. InstallDriverOutcome looks for the word "present", and -ErrorAction Stop makes an
        /// add failure end the script so the runner reports it as an error.
        /// </summary>
        internal const string InstallDriverScript =
            "if (Get-PrinterDriver -Name $env:SUPPORT_ARG -ErrorAction SilentlyContinue) { Write-Output present } "
            + "else { Add-PrinterDriver -Name $env:SUPPORT_ARG -ErrorAction Stop; Write-Output added }";

        /// <summary>Tên lối tắt tạo trên màn hình.</summary>
        public const string PrintShortcutName = "Bán hàng (in nhanh)";

        /// <summary>Khởi động lại thiết bị USB: pnputil trước (bản 10+), không được thì tắt-rồi-bật (cần quyền admin).</summary>
        internal const string RestartDeviceScript =
            "$id = $env:SUPPORT_ARG; pnputil /restart-device $id | Out-Null; "
            + "if ($LASTEXITCODE -ne 0) { Disable-PnpDevice -InstanceId $id -Confirm:$false -ErrorAction Stop; "
            + "Start-Sleep -Milliseconds 800; Enable-PnpDevice -InstanceId $id -Confirm:$false -ErrorAction Stop }; "
            + "Start-Sleep -Seconds 2; "
            + "[pscustomobject]@{ problem = [int](Get-PnpDevice -InstanceId $id).ConfigManagerErrorCode } | ConvertTo-Json -Compress";

        /// <summary>
        /// Only stores the runner. No script runs and no elevation is checked until a command
        /// method is called.
        /// </summary>
        public CommandHandlers(PowerShellRunner runner)
        {
            _runner = runner;
        }

        /// <summary>
        /// Collects OS, hardware, Spooler, system drive, network and printer facts in one script,
        /// then adds the elevation flags from a separate runner call. A missing Spooler service
        /// shows as 'Missing', and a missing C: drive gives a null free-space value. The counts
        /// wrap their results in @(), so one adapter or printer counts as 1 and none counts as 0.
        /// </summary>
        public async Task<JObject> GetSystemInfoAsync()
        {
            // 1MB in PowerShell is 1048576 bytes, so memory and free space come out in whole
            // binary megabytes. Example: 8589934592 bytes of RAM gives totalMemoryMb 8192.
            const string script =
                "$os = Get-CimInstance Win32_OperatingSystem;" +
                "$cs = Get-CimInstance Win32_ComputerSystem;" +
                "$spooler = Get-Service -Name Spooler -ErrorAction SilentlyContinue;" +
                "$disk = Get-CimInstance Win32_LogicalDisk | Where-Object { $_.DeviceID -eq 'C:' } | Select-Object -First 1;" +
                "$net = Get-NetAdapter -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Up' };" +
                "$printers = Get-Printer -ErrorAction SilentlyContinue;" +
                "[pscustomobject]@{" +
                "osCaption = $os.Caption;" +
                "osVersion = $os.Version;" +
                "osBuild = $os.BuildNumber;" +
                "osArch = $os.OSArchitecture;" +
                "manufacturer = $cs.Manufacturer;" +
                "model = $cs.Model;" +
                "totalMemoryMb = [math]::Round($cs.TotalPhysicalMemory / 1MB);" +
                "computerName = $cs.Name;" +
                "loggedOnUser = $cs.UserName;" +
                "spoolerStatus = if ($spooler) { $spooler.Status } else { 'Missing' };" +
                "systemDriveFreeMb = if ($disk) { [math]::Round($disk.FreeSpace / 1MB) } else { $null };" +
                "networkAdaptersUp = @($net).Count;" +
                "printerCount = @($printers).Count;" +
                "powerShellVersion = $PSVersionTable.PSVersion.ToString()" +
                "} | ConvertTo-Json -Compress";

            // A failure of this script is not caught here, so the runner's CommandException
            // reaches the caller with its own code.
            PowerShellResult result = await _runner.RunAsync(script, CommandRegistry.TimeoutMs("GET_SYSTEM_INFO")).ConfigureAwait(false);
            bool elevated = await _runner.IsElevatedAsync().ConfigureAwait(false);

            // Empty output gives an empty object, so the two flags below are still added to it.
            // Output that is not JSON throws UNKNOWN_ERROR from ParseJsonObject before the flags
            // are set.
            JObject info = ParseJsonObject(result.Stdout);
            // One elevation check drives both flags, since driver, service and printer changes all
            // need admin.
            info["isElevated"] = elevated; // driver/dịch vụ cần Admin
            info["canChangePrinters"] = elevated; // thêm/sửa máy in cũng cần Admin
            return info;
        }

        /// <summary>
        /// Lists installed print queues with name, driver, port, share flag and status, and reports
        /// count and detected next to the array. DiscoverPrintersAsync also calls this method, and
        /// its installed-queue filter is built from this list.
        /// </summary>
        public async Task<JObject> DetectPrintersAsync()
        {
            const string script = "Get-Printer | Select-Object Name, DriverName, PortName, Shared, PrinterStatus | ConvertTo-Json -Compress";
            JArray printers = new JArray();
            // Up to 3 reads, 1.5 s apart. The list can be briefly empty right after a Spooler
            // restart or a rescan.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0)
                {
                    // The delay is skipped on the first attempt, so a non-empty first read returns
                    // with no wait. Three empty reads add 3 s of delay on top of the three script
                    // runs.
                    await Task.Delay(1500).ConfigureAwait(false);
                }
                // ParseJsonArray wraps the single object ConvertTo-Json emits for one printer.
                // Count is then 1, not the number of properties in that object.
                PowerShellResult result = await _runner.RunAsync(script, CommandRegistry.TimeoutMs("DETECT_PRINTER")).ConfigureAwait(false);
                printers = ParseJsonArray(result.Stdout);
                if (printers.Count > 0)
                {
                    break;
                }
            }
            // After three empty reads the result is an empty array with count 0 and detected
            // false, and no error is raised.
            return new JObject { ["printers"] = printers, ["count"] = printers.Count, ["detected"] = printers.Count > 0 };
        }

        /// <summary>
        /// Restarts the Spooler with -Force and reads its status back. running is true only when
        /// the status text equals Running, ignoring case.
        /// </summary>
        public async Task<JObject> RestartSpoolerAsync()
        {
            // The elevation check runs before the try, so a missing-admin error reaches the caller
            // unchanged and the catch below never sees it.
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            const string script =
                "Restart-Service -Name Spooler -Force -ErrorAction Stop; " +
                "$status = (Get-Service -Name Spooler -ErrorAction Stop).Status.ToString(); " +
                "[pscustomobject]@{ status = $status } | ConvertTo-Json -Compress";
            try
            {
                PowerShellResult result = await _runner.RunAsync(script, CommandRegistry.TimeoutMs("RESTART_PRINT_SPOOLER")).ConfigureAwait(false);
                // A missing status field becomes "Unknown". running is then false while restarted
                // is still reported as true.
                string status = ParseJsonObject(result.Stdout)["status"]?.ToString() ?? "Unknown";
                return new JObject
                {
                    ["restarted"] = true,
                    ["spoolerStatus"] = status,
                    ["running"] = string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase)
                };
            }
            catch (CommandException ex) when (ex.ErrorCode != "ADMIN_PERMISSION_REQUIRED")
            {
                // The filter lets ADMIN_PERMISSION_REQUIRED through unchanged. Every other runner
                // error, a timeout included, is rethrown as SPOOLER_RESTART_FAILED with the
                // original message appended.
                throw new CommandException("Không khởi động lại được Print Spooler: " + ex.Message, "SPOOLER_RESTART_FAILED");
            }
        }

        /// <summary>
        /// The script records the ids of jobs already queued, prints four text lines, then watches
        /// only jobs whose ids were not in that snapshot. Only the first such job's status is read
        /// on each pass. A success result is returned only for state "left". A "stuck" or "queued"
        /// state throws PRINT_TEST_FAILED with a hint, and output that is not JSON throws
        /// UNKNOWN_ERROR.
        /// </summary>
        public async Task<JObject> PrintTestPageAsync(string printerName)
        {
            // In một trang chữ qua Out-Printer rồi theo dõi lệnh in mới của chính mình trong hàng đợi:
            // rời hàng đợi (hoặc Printed/Complete) là máy in đã nhận, Windows báo lỗi là kẹt.
            // Dữ liệu truyền qua biến môi trường, KHÔNG nối vào xâu lệnh (chống lỗi escape/injection).
            string script = string.Join(" ",
                "$name = $env:SUPPORT_ARG;",
                "Get-Printer -Name $name -ErrorAction Stop | Out-Null;",
                "$before = @(Get-PrintJob -PrinterName $name -ErrorAction SilentlyContinue | ForEach-Object { $_.Id });",
                "@('Support Hub AI - TRANG IN THU', ('May in: ' + $name), ('Luc: ' + (Get-Date -Format 'dd/MM/yyyy HH:mm:ss')), 'Neu ban doc duoc dong nay, may in da hoat dong.') | Out-Printer -Name $name;",
                "$state = 'queued'; $status = $null;",
                "$deadline = (Get-Date).AddSeconds(" + TestPageWatchSeconds.ToString(CultureInfo.InvariantCulture) + ");",
                "do {",
                "  Start-Sleep -Milliseconds 1000;",
                "  $mine = @(Get-PrintJob -PrinterName $name -ErrorAction SilentlyContinue | Where-Object { $before -notcontains $_.Id });",
                "  if ($mine.Count -eq 0) { $state = 'left'; break };",
                "  $status = [string]$mine[0].JobStatus;",
                "  if ($status -match 'Printed|Complete') { $state = 'left'; break };",
                "  if ($status -match 'Error|Offline|PaperOut|Blocked|UserIntervention|Deleted') { $state = 'stuck'; break }",
                "} while ((Get-Date) -lt $deadline);",
                "$printer = Get-Printer -Name $name -ErrorAction SilentlyContinue;",
                "[pscustomobject]@{",
                "state = $state;",
                "jobStatus = $status;",
                "printerStatus = if ($printer) { [string]$printer.PrinterStatus } else { $null };",
                "portName = if ($printer) { $printer.PortName } else { $null };",
                "jobsWaiting = @(Get-PrintJob -PrinterName $name -ErrorAction SilentlyContinue).Count",
                "} | ConvertTo-Json -Compress");

            // The printer name reaches the script only through SUPPORT_ARG. The watch length is
            // the only value spliced into the script text, and it is formatted with the invariant
            // culture. The loop sleeps 1 s before each check, so the 25 s deadline allows roughly
            // 25 checks.
            var env = new Dictionary<string, string> { ["SUPPORT_ARG"] = printerName };
            PowerShellResult result;
            JObject obj;
            try
            {
                // The script gets 10 s less than the command's registry timeout, so a script
                // timeout surfaces as COMMAND_TIMEOUT before the outer command deadline expires.
                result = await _runner.RunAsync(script, CommandRegistry.TimeoutMs("PRINT_TEST_PAGE") - 10000, env).ConfigureAwait(false);
            }
            catch (CommandException ex)
            {
                // COMMAND_TIMEOUT giữ nguyên mã — đừng nuốt nó thành PRINT_TEST_FAILED.
                if (ex.ErrorCode == "COMMAND_TIMEOUT")
                {
                    // A timeout is rethrown untouched so callers can tell "took too long" apart
                    // from "printer refused".
                    throw;
                }
                throw new CommandException("Không gửi được trang thử tới máy in '" + printerName + "': " + ex.Message, "PRINT_TEST_FAILED");
            }

            // ParseJsonObject sits outside the try, so output that is not JSON surfaces as
            // UNKNOWN_ERROR and is not relabelled as PRINT_TEST_FAILED.
            obj = ParseJsonObject(result.Stdout);
            // A missing state counts as "queued", which is reported as not printed. An empty
            // script output can never be read as success.
            string state = obj["state"]?.ToString() ?? "queued";
            // Each status field is kept only when the script produced a JSON string. A JSON null
            // becomes C# null, and the message and TestPageHint treat that as unknown.
            string jobStatus = obj["jobStatus"]?.Type == JTokenType.String ? obj["jobStatus"].ToString() : null;
            string printerStatus = obj["printerStatus"]?.Type == JTokenType.String ? obj["printerStatus"].ToString() : null;
            string portName = obj["portName"]?.Type == JTokenType.String ? obj["portName"].ToString() : null;
            // "left" covers both a job that vanished from the queue and one marked Printed or
            // Complete. Success therefore means the printer took the data, not that paper came
            // out, which is why the note asks for confirmation.
            if (state == "left")
            {
                return new JObject
                {
                    ["printed"] = true,
                    ["printer"] = printerName,
                    ["port"] = portName == null ? JValue.CreateNull() : new JValue(portName),
                    ["note"] = "Máy in đã nhận lệnh in. Nhờ khách xác nhận đã ra giấy.",
                };
            }

            // "stuck" means Windows flagged the job with an error status. Anything else that did
            // not leave the queue means the job was still waiting when the 25 s watch ended.
            string reason = state == "stuck"
                ? "Windows báo lệnh in bị lỗi (" + (jobStatus ?? "không rõ") + ")."
                : "Lệnh in vẫn nằm trong hàng đợi sau " + TestPageWatchSeconds + " giây — máy in không nhận dữ liệu.";
            // Example: state "stuck" with jobStatus "Error, Offline" gives the Windows-error
            // reason followed by the offline hint, because TestPageHint checks for offline before
            // it checks for error.
            throw new CommandException(
                "In thử tới '" + printerName + "' chưa được. " + reason + " " + TestPageHint(jobStatus, printerStatus, portName),
                "PRINT_TEST_FAILED");
        }

        /// <summary>Gợi ý cho người hỗ trợ theo trạng thái lệnh in, trạng thái máy in và cổng.</summary>
        internal static string TestPageHint(string jobStatus, string printerStatus, string portName)
        {
            // Job and printer status are combined into one lower-cased string, so a single check
            // covers both. The first matching rule wins, and paper problems are checked first.
            string status = ((jobStatus ?? string.Empty) + " " + (printerStatus ?? string.Empty)).ToLowerInvariant();
            // Any status containing "paper" matches, which also covers "paperout" without needing
            // its own check.
            if (status.Contains("paperout") || status.Contains("paper"))
            {
                return "Máy in báo hết giấy — nhờ khách lắp giấy rồi in thử lại.";
            }
            // Offline is checked before error, so a status that carries both words gets the
            // offline hint.
            if (status.Contains("offline"))
            {
                return "Máy in đang ngoại tuyến — kiểm tra nguồn, cáp USB/mạng; nếu đã bật, thử khởi động lại Print Spooler.";
            }
            // These words are matched as single lower-case words, because the combined status
            // string was lower-cased above. Example: a status of "UserIntervention" becomes
            // "userintervention" and matches.
            if (status.Contains("error") || status.Contains("blocked") || status.Contains("userintervention"))
            {
                return "Máy in đang báo lỗi — kiểm tra nắp, kẹt giấy; sau đó khởi động lại Print Spooler để xoá lệnh kẹt.";
            }
            // The USB hint applies only when no status rule matched and the port name starts with
            // USB, ignoring case.
            if (portName != null && portName.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
            {
                // Example: portName "USB001" with both statuses empty yields this hint, with
                // USB001 named in it.
                return "Máy in có thể đang tắt hoặc cổng " + portName + " không phải cổng máy đang cắm — kiểm tra nguồn, rồi dò lại máy in để chọn đúng cổng USB.";
            }
            // Reached when no status word matched and the port is not a USB port, a null port
            // included.
            return "Kiểm tra máy in đã bật và đúng cổng/địa chỉ IP, rồi khởi động lại Print Spooler để xoá lệnh kẹt.";
        }

        /// <summary>
        /// Reads the first Win32_Printer flagged Default and writes its name with no trailing
        /// newline. The timeout is a fixed 20 s, not a registry value, and runner errors are not
        /// caught.
        /// </summary>
        public async Task<string> ReadDefaultPrinterAsync()
        {
            PowerShellResult result = await _runner.RunAsync(
                "$p = Get-CimInstance Win32_Printer | Where-Object { $_.Default } | Select-Object -First 1; "
                + "if ($p) { [Console]::Out.Write($p.Name) }", 20000).ConfigureAwait(false);
            // An empty or whitespace-only output means there is no default printer, and null is
            // returned instead of an empty name.
            string name = (result.Stdout ?? string.Empty).Trim();
            return name.Length == 0 ? null : name;
        }

        /// <summary>
        /// Does not call RequireElevationAsync, because the only registry value the script touches
        /// is under HKCU. That value is written before SetDefaultPrinter runs, so it stays changed
        /// even when the read-back below then throws.
        /// </summary>
        public async Task<JObject> SetDefaultPrinterAsync(string printerName)
        {
            // Tắt "Để Windows tự quản lý máy in mặc định" (LegacyDefaultPrinterMode trong HKCU, không cần
            // quyền admin) trước, nếu không Windows tự đổi mặc định sang máy dùng gần nhất.
            const string script =
                "$name = $env:SUPPORT_ARG; "
                + "$p = Get-CimInstance Win32_Printer | Where-Object { $_.Name -eq $name } | Select-Object -First 1; "
                + "if (-not $p) { [pscustomobject]@{ found = $false } | ConvertTo-Json -Compress; return }; "
                + "$key = 'HKCU:\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows'; "
                + "$legacy = (Get-ItemProperty -Path $key -Name LegacyDefaultPrinterMode -ErrorAction SilentlyContinue).LegacyDefaultPrinterMode; "
                + "$managed = ($legacy -ne 1); "
                + "if ($managed) { Set-ItemProperty -Path $key -Name LegacyDefaultPrinterMode -Value 1 -Type DWord -ErrorAction SilentlyContinue }; "
                + "$r = Invoke-CimMethod -InputObject $p -MethodName SetDefaultPrinter; "
                + "$now = Get-CimInstance Win32_Printer | Where-Object { $_.Default } | Select-Object -First 1; "
                + "[pscustomobject]@{ found = $true; returnValue = [int]$r.ReturnValue; "
                + "current = if ($now) { $now.Name } else { $null }; windowsManagedTurnedOff = $managed } | ConvertTo-Json -Compress";
            // The name goes in as SUPPORT_ARG. RunSettingAsync relabels failures that are neither
            // timeout nor missing-admin with the SET_DEFAULT_PRINTER label and UNKNOWN_ERROR.
            JObject o = await RunSettingAsync(script, "SET_DEFAULT_PRINTER", printerName, null).ConfigureAwait(false);
            // found=false comes from the script when no Win32_Printer has exactly this name.
            // Nothing is changed in that case, including the registry setting.
            if (!(o["found"]?.Value<bool>() ?? false)) { throw PrinterMissing(printerName); }
            // Chỉ tin vào máy in mặc định đọc lại sau khi đặt.
            string current = o["current"] != null && o["current"].Type == JTokenType.String ? o["current"].ToString() : null;
            // Success is judged only by the default printer read back after the call, compared
            // without case. SetDefaultPrinter's return code appears only in the error message.
            if (current == null || !string.Equals(current, printerName, StringComparison.OrdinalIgnoreCase))
            {
                // The message carries the WMI return value, or "?" when it is absent, plus the
                // name Windows now reports as default, or a placeholder word when there is none.
                throw new CommandException(
                    "Windows chưa nhận '" + printerName + "' làm máy in mặc định (mã "
                    + (o["returnValue"]?.ToString() ?? "?")
                    + "; mặc định hiện tại: " + (current ?? "không có") + ").",
                    "UNKNOWN_ERROR");
            }
            // This is true only when the registry value was not already 1 before this run. Repeat
            // runs therefore report false.
            bool off = o["windowsManagedTurnedOff"] != null && o["windowsManagedTurnedOff"].Value<bool>();
            // changed is true on every path that reaches here, because any mismatch between the
            // read-back and the requested name threw above.
            return new JObject
            {
                ["changed"] = true,
                ["printer"] = printerName,
                ["windowsManagedTurnedOff"] = off,
                ["note"] = off
                    ? "Đã đặt mặc định và tắt “Để Windows tự quản lý máy in mặc định”, để Windows không tự đổi lại."
                    : "Đã đặt mặc định.",
            };
        }

        /// <summary>
        /// A null or empty printer name targets every printer. A name that matches nothing returns
        /// found=false before any job is touched or the Spooler is stopped.
        /// </summary>
        public async Task<JObject> ClearPrintQueueAsync(string printerName)
        {
            // The whole-machine flush stops the Spooler and deletes spool files, so elevation is
            // checked before any script runs.
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            // Xoá từng lệnh in trước. Còn lệnh không chịu xoá thì dừng Spooler, dọn thư mục
            // System32\spool\PRINTERS rồi bật lại — khi đó hàng đợi của mọi máy in đều trống.
            const string script =
                "$name = $env:SUPPORT_ARG;"
                + " if ($name) { $targets = @(Get-Printer -Name $name -ErrorAction SilentlyContinue) } else { $targets = @(Get-Printer -ErrorAction SilentlyContinue) };"
                + " if ($name -and $targets.Count -eq 0) { [pscustomobject]@{ found = $false } | ConvertTo-Json -Compress; return };"
                + " function Count-Jobs { $n = 0; foreach ($t in $targets) { $n += @(Get-PrintJob -PrinterName $t.Name -ErrorAction SilentlyContinue).Count }; return $n };"
                + " $before = Count-Jobs;"
                + " foreach ($t in $targets) { Get-PrintJob -PrinterName $t.Name -ErrorAction SilentlyContinue | Remove-PrintJob -ErrorAction SilentlyContinue };"
                + " Start-Sleep -Milliseconds 1500;"
                + " $left = Count-Jobs; $flushed = $false;"
                + " if ($left -gt 0) {"
                + "   Stop-Service -Name Spooler -Force -ErrorAction Stop;"
                + "   Get-ChildItem -Path (Join-Path $env:SystemRoot 'System32\\spool\\PRINTERS') -File -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue;"
                + "   Start-Service -Name Spooler -ErrorAction Stop;"
                + "   $flushed = $true; Start-Sleep -Milliseconds 1500; $left = Count-Jobs"
                + " };"
                + " [pscustomobject]@{ found = $true; jobsBefore = $before; jobsLeft = $left; spoolerFlushed = $flushed;"
                + " spooler = (Get-Service -Name Spooler).Status.ToString() } | ConvertTo-Json -Compress";

            // Remove-PrintJob errors are silenced, so the recount 1.5 s later decides whether the
            // spool folder flush runs. Stop-Service and Start-Service use -ErrorAction Stop, so a
            // Spooler that will not stop or start ends the script. RunSettingAsync then reports
            // SPOOLER_RESTART_FAILED for this command rather than UNKNOWN_ERROR.
            JObject o = await RunSettingAsync(script, "CLEAR_PRINT_QUEUE", printerName, null).ConfigureAwait(false);
            // A missing "found" counts as found (the default is true). The script omits "found"
            // only in the whole-machine case, when no name is given.
            if (!(o["found"]?.Value<bool>() ?? true)) { throw PrinterMissing(printerName ?? string.Empty); }
            // Missing counts default to 0 and read as an empty queue. A result without the spooler
            // field still fails below, because "Unknown" is not Running.
            int before = o["jobsBefore"]?.Value<int>() ?? 0;
            int left = o["jobsLeft"]?.Value<int>() ?? 0;
            bool flushed = o["spoolerFlushed"]?.Value<bool>() ?? false;
            string spooler = o["spooler"]?.ToString() ?? "Unknown";
            // Success needs both an empty queue and a running Spooler. A flush that leaves the
            // Spooler stopped is reported as failure even if no jobs remain.
            if (left > 0 || !string.Equals(spooler, "Running", StringComparison.OrdinalIgnoreCase))
            {
                throw new CommandException(
                    "Còn " + left + " lệnh in chưa xoá được (Print Spooler: " + spooler + "). Thử khởi động lại máy tính.",
                    "SPOOLER_RESTART_FAILED");
            }
            // jobsRemoved is the count before clearing, which equals the removed count because
            // jobsLeft had to be 0 to get here. Example: jobsBefore 3, jobsLeft 0, spoolerFlushed
            // true and spooler Running return cleared with jobsRemoved 3 and the flushed note.
            return new JObject
            {
                ["cleared"] = true,
                ["printer"] = printerName == null ? JValue.CreateNull() : new JValue(printerName),
                ["jobsRemoved"] = before,
                ["spoolerFlushed"] = flushed,
                ["note"] = before == 0
                    ? "Hàng đợi đã trống sẵn — không có lệnh in nào bị kẹt."
                    : flushed
                        ? "Đã xoá " + before + " lệnh in. Có lệnh không chịu xoá nên đã dọn thư mục spool — hàng đợi của mọi máy in đều đã trống."
                        : "Đã xoá " + before + " lệnh in bị kẹt.",
            };
        }

        /// <summary>
        /// Sets a printer's default paper size in three stages. An optional print ticket step
        /// handles media, orientation and margins. A GDI script then finds or builds the size and
        /// stores it as the user's default. Finally the physical page is read back and compared
        /// with what was applied. Ticket failures are only recorded in ticketError, so they never
        /// stop the size change, while a ticket timeout does.
        /// </summary>
        public async Task<JObject> SetPaperSizeAsync(string printerName, string paperSize, string media = null, bool reversePortrait = false, double? marginInches = null, string orientation = null)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            // Paper size parsing fails before any printer access. Elevation is still checked
            // first, so a non-admin run gets the permission error even for a bad size.
            PaperTarget target = PaperTarget.Parse(paperSize)
                ?? throw new CommandException("Khổ giấy không hỗ trợ: " + paperSize, "UNKNOWN_ERROR");

            // Loại giấy, hướng in và lề đi qua Print Ticket vì GDI không đặt được những thứ đó.
            string mediaNote = string.Empty;
            string ticketError = null;
            JToken mediaApplied = JValue.CreateNull();
            // reversedApplied and marginsApplied use the same scheme as mediaApplied below. They
            // stay JSON null when not asked for and otherwise hold the script's result.
            JToken reversedApplied = JValue.CreateNull();
            JToken marginsApplied = JValue.CreateNull();
            // Any other media value, null included, is left out of the ticket but still echoed
            // back in the result's media field.
            bool knownMedia = media == "gaps" || media == "continuous" || media == "variable";
            // An explicit orientation wins over the reversePortrait flag. reversePortrait is then
            // redefined as "some orientation was requested", and the rest of the method reads it
            // that way.
            string turn = PrintOrientation.Parse(orientation) ?? (reversePortrait ? PrintOrientation.ReversePortrait : null);
            // After this line reversePortrait means only that some orientation was requested, not
            // that the turn is ReversePortrait. The note below prints the actual turn name.
            reversePortrait = turn != null;
            // The Print Ticket step runs only when media, orientation or a positive margin was
            // asked for. A plain size change never touches the ticket.
            if (knownMedia || turn != null || (marginInches ?? 0) > 0)
            {
                // Only a known media name is passed to the ticket. Example: media "gaps", no
                // orientation and margin 0.12 become the spec "gaps||0.12" inside
                // SetPageTicketAsync.
                JObject ticket = await SetPageTicketAsync(printerName, knownMedia ? media : null, turn, marginInches).ConfigureAwait(false);
                // "error" is present only when SetPageTicketAsync's catch built the fallback
                // object. A script run that completes never writes that field.
                ticketError = ticket["error"] is JValue te && te.Type == JTokenType.String ? ticket["error"].ToString() : null;
                // For "gaps" the script picks the first option whose display name contains Gap.
                // For "variable" it first tries a name containing Continuous then Variable, and
                // otherwise falls back, as "continuous" does, to a Continuous option without
                // Variable. A chosen option also sets JobUseCurrentPrinterSettings to its OptNo
                // option when present. Any non-gaps request picks a Tear post-print action if one
                // is offered, whether or not a media option matched.
                string applied = ticket["media"] is JValue ma && ma.Type == JTokenType.String ? ticket["media"].ToString() : null;
                if (knownMedia)
                {
                    // mediaApplied stays null when no known media was requested, false when it was
                    // requested but not set, and true when set. The server can tell all three
                    // apart.
                    mediaApplied = applied != null;
                }
                if (applied != null)
                {
                    // Continuous media is described by the driver's display name for the chosen
                    // option, while gaps gets a fixed wording.
                    mediaNote = media == "gaps" ? " Loại giấy: tem có khe." : " Loại giấy: giấy liền (" + applied + ").";
                }
                if (reversePortrait)
                {
                    // The script first looks for a PageOrientation option whose name ends in the
                    // requested turn. For ReversePortrait only, it falls back to the first option
                    // of any other feature whose display name contains 180. After the merge, the
                    // first case is confirmed through the validated ticket's PageOrientation, and
                    // the second by finding the same option still chosen in the validated XML.
                    bool rev = ticket["reversed"] is JValue rv && rv.Type == JTokenType.Boolean && ticket["reversed"].Value<bool>();
                    reversedApplied = rev;
                    if (rev)
                    {
                        mediaNote += " Hướng in: " + turn + ".";
                    }
                }
                if ((marginInches ?? 0) > 0)
                {
                    // The script returns the number of margin parameters it set, 0 to 2. Any
                    // non-integer value is read as 0.
                    int marginsSet = ticket["margins"] is JValue mg && mg.Type == JTokenType.Integer ? ticket["margins"].Value<int>() : 0;
                    // Margins are matched for Top and Bottom by Job or Page margin parameter names
                    // or by display name. A string parameter gets mm when its default ends in mm
                    // and inches otherwise, and a micron parameter gets an integer. Example: 0.12
                    // in becomes "3.05 mm", "0.12 in" or 3048. A parameter of any other type is
                    // skipped and not counted.
                    marginsApplied = marginsSet;
                    if (marginsSet > 0)
                    {
                        // Example: 1 inch prints as "1.0" and 0.25 as "0.25", always with the
                        // invariant decimal point.
                        mediaNote += " Lề trên/dưới " + marginInches.Value.ToString("0.0#", CultureInfo.InvariantCulture) + " inch.";
                    }
                }
            }

            // Số mm đi qua SUPPORT_ARG2 và được đọc bằng InvariantCulture, không nối vào xâu lệnh.
            string script = string.Join(" ",
                "$spec = $env:SUPPORT_ARG2 -split '\\|'; $ci = [Globalization.CultureInfo]::InvariantCulture;",
                "$mode = $spec[0]; $tw = [double]::Parse($spec[1], $ci); $th = [double]::Parse($spec[2], $ci);",
                "$lo = [double]::Parse($spec[3], $ci); $hi = [double]::Parse($spec[4], $ci); $tol = [double]::Parse($spec[5], $ci);",
                GdiPinvoke, GdiEnumerate,
                "if ($mode -eq 'roll') { $match = $items | Where-Object { $_.w -ge $lo -and $_.w -le $hi } | Sort-Object @{ Expression = { [math]::Abs($_.w - $tw) } }, @{ Expression = { $_.h }; Descending = $true } | Select-Object -First 1 }",
                "else { $match = $items | Where-Object { ([math]::Abs($_.w - $tw) -le $tol) -and ([math]::Abs($_.h - $th) -le $tol) } | Sort-Object @{ Expression = { [math]::Abs($_.w - $tw) + [math]::Abs($_.h - $th) } } | Select-Object -First 1 };",
                GdiExtent,
                "$custom = $false; $cw = 0; $ch = 0;",
                "if (-not $match) {",
                "  $tooWide = ($maxW -gt 0) -and (($tw -gt $maxW + 0.5) -or ($tw -lt $minW - 0.5) -or (($th -gt 0) -and (($th -gt $maxH + 0.5) -or ($th -lt $minH - 0.5))));",
                "  if (($maxW -le 0) -or $tooWide) { $available = @($items | ForEach-Object { $_.label + ' (' + $_.w + 'x' + $_.h + 'mm)' } | Select-Object -First 15); [pscustomobject]@{ found = $true; matched = $false; tooWide = $tooWide; maxWidthMm = $maxW; available = $available } | ConvertTo-Json -Compress; return };",
                "  $custom = $true; $cw = $tw; $ch = $th",
                "};",
                "$hp = [IntPtr]::Zero; [void][WPaperGdi.PaperApi]::OpenPrinter($name, [ref]$hp, [IntPtr]::Zero);",
                "$sz = [WPaperGdi.PaperApi]::DocumentPropertiesW([IntPtr]::Zero, $hp, $name, [IntPtr]::Zero, [IntPtr]::Zero, 0); $dm = $M::AllocHGlobal($sz);",
                "[void][WPaperGdi.PaperApi]::DocumentPropertiesW([IntPtr]::Zero, $hp, $name, $dm, [IntPtr]::Zero, 2);",
                "if ($custom) { $id = 256; $w10 = [int]($cw * 10); if ($ch -gt 0) { $h10 = [int]($ch * 10) } else { $h10 = [int]$M::ReadInt16([IntPtr]::Add($dm, 80)) } }",
                "else { $id = [int]$match.id; $w10 = [int]($match.w * 10); $h10 = [int]($match.h * 10) };",
                // DM_PAPERSIZE(0x02) | DM_PAPERLENGTH(0x04) | DM_PAPERWIDTH(0x08)
                "$M::WriteInt16([IntPtr]::Add($dm, 78), [int16]$id); $M::WriteInt16([IntPtr]::Add($dm, 80), [int16]$h10); $M::WriteInt16([IntPtr]::Add($dm, 82), [int16]$w10);",
                "$M::WriteInt32([IntPtr]::Add($dm, 72), ($M::ReadInt32([IntPtr]::Add($dm, 72)) -bor 14));",
                // DM_IN_BUFFER | DM_OUT_BUFFER (10): để driver trộn thay đổi vào DEVMODE của nó; lỗi thì dùng bản vừa sửa.
                "$out = $M::AllocHGlobal($sz * 2); $merged = [WPaperGdi.PaperApi]::DocumentPropertiesW([IntPtr]::Zero, $hp, $name, $out, $dm, 10); if ($merged -lt 0) { $out = $dm };",
                // SetPrinter mức 9: DEVMODE mặc định của người dùng.
                "$pi = $M::AllocHGlobal([IntPtr]::Size); $M::WriteIntPtr($pi, $out);",
                "$user = $false; try { $user = [WPaperGdi.PaperApi]::SetPrinter($hp, 9, $pi, 0) } catch { };",
                "[void][WPaperGdi.PaperApi]::ClosePrinter($hp);",
                "if ($custom) { $label = ''; $ow = $cw; $oh = $h10 / 10 } else { $label = $match.label; $ow = $match.w; $oh = $match.h };",
                "[pscustomobject]@{ found = $true; matched = $true; custom = $custom; label = $label; widthMm = $ow; heightMm = $oh; userDefault = $user } | ConvertTo-Json -Compress");

            // target.Spec gives the script six pipe-separated invariant-culture fields: mode,
            // target width and height, width range low and high, and tolerance. In roll mode the
            // driver sizes within the width range are sorted by distance from the target width and
            // then by tallest, so the closest width with the longest length wins. Otherwise both
            // sides must lie within the tolerance, and the smallest summed difference wins.
            JObject result = await RunSettingAsync(
                script, "SET_PAPER_SIZE", printerName, target.Spec).ConfigureAwait(false);
            // found=false comes from GdiEnumerate when Get-Printer does not know the name. In that
            // case no buffer is opened or written.
            if (!(result["found"]?.Value<bool>() ?? false))
            {
                throw PrinterMissing(printerName);
            }
            // With no driver size matched, the script falls back to a custom size only when the
            // driver reports a maximum width above 0 and the target lies within the reported
            // extent, with 0.5 mm of slack. A requested height of 0 skips the height checks and
            // keeps the length already in the buffer. Otherwise it returns matched=false with up
            // to 15 available sizes.
            if (!(result["matched"]?.Value<bool>() ?? false))
            {
                // "tooWide" also covers a size below the driver's minimum, because the script sets
                // it for any size outside the driver's range.
                if (result["tooWide"]?.Value<bool>() ?? false)
                {
                    // maxWidthMm echoes the script's maximum width, which is the low 16 bits of
                    // the extent value divided by 10.
                    string maxWidth = result["maxWidthMm"]?.ToString() ?? "?";
                    throw new CommandException(
                        "Máy in '" + printerName + "' chỉ in được khổ rộng tối đa " + maxWidth + " mm, nên không đặt được " + target.Describe + ".",
                        "UNSUPPORTED_PRINTER");
                }
                // available holds at most 15 strings of the form "label (WxHmm)", built in the
                // script from the enumerated sizes.
                JArray available = result["available"] as JArray;
                string list = available != null && available.Count > 0
                    ? string.Join("; ", available.Select(token => token.ToString()))
                    : "driver không báo khổ giấy nào";
                throw new CommandException(
                    "Driver của '" + printerName + "' không có khổ " + target.Describe + ". Khổ driver đang có: "
                    + list + ". Có thể máy đang dùng sai driver — hãy chọn một khổ trong danh sách, hoặc cài driver của hãng.",
                    "UNSUPPORTED_PRINTER");
            }

            // widthMm and heightMm are what the script applied, not what was requested. A custom
            // size without a requested height reports the length that was already in the buffer.
            string width = result["widthMm"]?.ToString() ?? "?";
            string height = result["heightMm"]?.ToString() ?? "?";
            string label = result["label"]?.ToString();
            bool custom = result["custom"]?.Value<bool>() ?? false;
            // A driver size is described as its label followed by the size, a custom size as "tuỳ
            // chỉnh" followed by the size, and an unlabelled driver size by the size alone.
            string paperName = (custom ? "tuỳ chỉnh " : (label != null && label.Length > 0 ? label + " " : string.Empty))
                + width + " x " + height + " mm";
            // userDefault is SetPrinter's result. A size that was found but not written is
            // reported separately from a size the driver lacks.
            if (!(result["userDefault"]?.Value<bool>() ?? false))
            {
                throw new CommandException("Đã tìm thấy khổ " + paperName + " nhưng chưa đặt được cho máy in '" + printerName + "'.", "UNKNOWN_ERROR");
            }

            // Driver có thể bỏ qua khổ vừa đặt: đọc lại khổ thật của máy in và so.
            (double, double)? current = await ReadDefaultPageMmAsync(printerName).ConfigureAwait(false);
            // A null read-back means the measurement failed and skips this check, so the size is
            // then accepted on SetPrinter's result alone. Example: applied 80 x 200 matches a
            // read-back of 200.5 x 79.2 because PageMatches also tries the sides swapped.
            if (current.HasValue
                && (!PageMatches(ParseMm(result["widthMm"]), ParseMm(result["heightMm"]), current.Value.Item1, current.Value.Item2)))
            {
                throw new CommandException(
                    "Driver của '" + printerName + "' không giữ khổ " + paperName + " — máy in vẫn đang dùng khổ "
                    + current.Value.Item1.ToString("0.#", CultureInfo.InvariantCulture) + " x "
                    + current.Value.Item2.ToString("0.#", CultureInfo.InvariantCulture) + " mm.",
                    "UNSUPPORTED_PRINTER");
            }

            // lengthAuto stays null unless media is "variable". In that case it holds whatever
            // Apply returns, and only true adds the note.
            bool? lengthAuto = null;
            if (media == "variable")
            {
                // The variable-length step runs only after the size is confirmed. It uses the size
                // the script applied, not the requested size.
                lengthAuto = SeagullVariableLength.Apply(
                    printerName, ParseMm(result["widthMm"]), ParseMm(result["heightMm"]), marginInches ?? 0);
                if (lengthAuto == true)
                {
                    mediaNote += " Giấy dừng khi hết nội dung.";
                }
            }

            // paperSize echoes target.Token, the parsed form of the request, while paperName
            // describes what the driver actually took.
            return new JObject
            {
                ["changed"] = true,
                ["printer"] = printerName,
                ["paperSize"] = target.Token,
                ["paperName"] = paperName,
                ["media"] = media == null ? JValue.CreateNull() : new JValue(media),
                ["mediaApplied"] = mediaApplied,
                ["reversedApplied"] = reversedApplied,
                ["ticketError"] = ticketError == null ? JValue.CreateNull() : new JValue(ticketError),
                ["marginsApplied"] = marginsApplied,
                ["lengthAuto"] = lengthAuto == null ? JValue.CreateNull() : new JValue((bool)lengthAuto),
                ["note"] = "Đã đặt khổ " + paperName + " cho máy in '" + printerName + "'." + mediaNote,
            };
        }

        /// <summary>Đọc khổ giấy hiện tại của máy in theo mm (GetDeviceCaps).</summary>
        public Task<(double, double)?> ReadCurrentPageMmAsync(string printerName)
            => ReadDefaultPageMmAsync(printerName);

        /// <summary>Khổ giấy vật lý máy in đang dùng bằng mm, hoặc null nếu không đo được.</summary>
        private async Task<(double, double)?> ReadDefaultPageMmAsync(string printerName)
        {
            // Any CommandException, a timeout included, becomes null, so a failed measurement
            // reads as "unknown size" instead of failing the command.
            try
            {
                // GdiPhysicalPage opens a device context for the name in SUPPORT_ARG and divides
                // one device-caps value by another, then multiplies by 25.4 and rounds to 0.1 mm.
                // Example: 2480 over 300 gives 2480 / 300 × 25.4 = 210.0 mm. A context that cannot
                // be created leaves both values at 0.
                PowerShellResult result = await _runner.RunAsync(GdiPhysicalPage + " [pscustomobject]@{ w = $physW; h = $physH } | ConvertTo-Json -Compress",
                    20000, new Dictionary<string, string> { ["SUPPORT_ARG"] = printerName }).ConfigureAwait(false);
                JObject v = ParseJsonObject(result.Stdout);
                double w = ParseMm(v["w"]);
                double h = ParseMm(v["h"]);
                // The result is null unless both sides measured above 0. 0 is the script's "could
                // not measure" value.
                return w > 0 && h > 0 ? (w, h) : (((double, double)?)null);
            }
            catch (CommandException)
            {
                return null;
            }
        }

        /// <summary>Số mm an toàn: một nguồn dữ liệu lỗi không được nổ cả lệnh.</summary>
        private static double ParseMm(JToken token)
        {
            // A missing token gives 0, the same value callers read as unknown.
            if (token == null)
            {
                return 0;
            }
            // Any text that is not an invariant-culture number, such as "12,5" or "?", becomes 0.
            // Callers treat 0 as unknown.
            return double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        }

        /// <summary>Hai khổ có trùng không, cho phép lệch 1,5 mm mỗi cạnh và chấp nhận in xoay ngang.</summary>
        internal static bool PageMatches(double wantW, double wantH, double haveW, double haveH)
        {
            // A wanted side of 0 or less matches anything, so roll media with unknown length still
            // compares. Example: want 80×0 against have 79.2×297 matches.
            bool Near(double a, double b) => a <= 0 || Math.Abs(a - b) <= 1.5;
            // A match is accepted either way round. Example: want 100×150 against have 150×100.5
            // matches after swapping sides.
            return (Near(wantW, haveW) && Near(wantH, haveH)) || (Near(wantW, haveH) && Near(wantH, haveW));
        }

        /// <summary>Đặt loại giấy, hướng in và lề trên/dưới qua Print Ticket của người dùng và báo lại cái nào đã được nhận.</summary>
        private async Task<JObject> SetPageTicketAsync(string printerName, string media, string orientation, double? marginInches)
        {
            // The script reads the driver's print capabilities XML and builds a delta ticket
            // holding only the chosen feature options and margin parameter inits. It merges the
            // delta onto the user ticket, or the default ticket when there is none, stores the
            // validated result as the user ticket and commits. Prefixes of chosen names are
            // recorded and declared on the delta. When nothing was chosen it returns early and
            // leaves the queue unchanged. Output fields are media, reversed and margins.
            string script = string.Join(" ",
                "$name = $env:SUPPORT_ARG; $spec = $env:SUPPORT_ARG2 -split '\\|'; $ci = [Globalization.CultureInfo]::InvariantCulture;",
                "$want = $spec[0]; $turn = $spec[1]; $reverse = [bool]$turn; $margin = [double]::Parse($spec[2], $ci);",
                "Add-Type -AssemblyName System.Printing; Add-Type -AssemblyName ReachFramework;",
                "$q = (New-Object System.Printing.LocalPrintServer).GetPrintQueue($name);",
                "$xml = New-Object System.Xml.XmlDocument; $xml.LoadXml([System.Text.Encoding]::UTF8.GetString($q.GetPrintCapabilitiesAsXml().ToArray()).TrimStart([char]65279));",
                "$ns = New-Object System.Xml.XmlNamespaceManager($xml.NameTable); $ns.AddNamespace('psf', 'http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework');",
                "$feats = @($xml.SelectNodes('//psf:Feature', $ns)); $pars = @($xml.SelectNodes('//psf:ParameterDef', $ns));",
                "function Shown($node) { $v = $node.SelectSingleNode('psf:Property[contains(@name,''DisplayName'')]/psf:Value', $ns); if ($v) { $v.InnerText } else { '' } };",
                "function Prop($node, $key) { $v = $node.SelectSingleNode('psf:Property[@name=''' + $key + ''']/psf:Value', $ns); if ($v) { $v.InnerText } else { '' } };",
                "$prefixes = @{}; function Keep($node, $n) { $p = $n.Split(':')[0]; $prefixes[$p] = $node.GetNamespaceOfPrefix($p) };",
                "$body = ''; $mediaOk = $null; $reverseOk = $null; $marginOk = $null;",
                "function Pick($feat, $opt) { Keep $feat $feat.name; Keep $feat $opt.name; $script:body += '<psf:Feature name=''' + $feat.name + '''><psf:Option name=''' + $opt.name + ''' /></psf:Feature>' };",
                "if ($want) { $mediaOk = $false; $mediaF = $feats | Where-Object { $_.name -like '*:JobMediaType' } | Select-Object -First 1;",
                "  if ($mediaF) { $opts = @($mediaF.SelectNodes('psf:Option', $ns));",
                "    if ($want -eq 'gaps') { $opt = $opts | Where-Object { (Shown $_) -like '*Gap*' } | Select-Object -First 1 }",
                "    else { $opt = $null; if ($want -eq 'variable') { $opt = $opts | Where-Object { (Shown $_) -like '*Continuous*Variable*' } | Select-Object -First 1 };",
                "      if (-not $opt) { $opt = $opts | Where-Object { ((Shown $_) -like '*Continuous*') -and ((Shown $_) -notlike '*Variable*') } | Select-Object -First 1 } };",
                "    if ($opt) { $mediaOk = Shown $opt;",
                "      $useF = $feats | Where-Object { $_.name -like '*:JobUseCurrentPrinterSettings' } | Select-Object -First 1;",
                "      if ($useF) { $no = @($useF.SelectNodes('psf:Option', $ns)) | Where-Object { $_.name -like '*:OptNo' } | Select-Object -First 1; if ($no) { Pick $useF $no } };",
                "      Pick $mediaF $opt } };",
                "  if ($want -ne 'gaps') { $postF = $feats | Where-Object { $_.name -like '*:JobPostPrintAction' } | Select-Object -First 1;",
                "    if ($postF) { $tear = @($postF.SelectNodes('psf:Option', $ns)) | Where-Object { (Shown $_) -like '*Tear*' } | Select-Object -First 1; if ($tear) { Pick $postF $tear } } } };",
                "if ($reverse) { $reverseOk = $false; $orient = $feats | Where-Object { $_.name -like '*:PageOrientation' } | Select-Object -First 1;",
                "  if ($orient) { $rp = @($orient.SelectNodes('psf:Option', $ns)) | Where-Object { $_.name -like ('*:' + $turn) } | Select-Object -First 1; if ($rp) { Pick $orient $rp; $reverseOk = $true } } };",
                "$own180 = $null; if ($reverse -and -not $reverseOk -and $turn -eq 'ReversePortrait') { foreach ($f in $feats) { if ($f.name -like '*:PageOrientation') { continue };",
                "  $o = @($f.SelectNodes('psf:Option', $ns)) | Where-Object { (Shown $_) -match '180' } | Select-Object -First 1; if ($o) { Pick $f $o; $own180 = @($f.name, $o.name); $reverseOk = $true; break } } };",
                "$inits = ''; if ($margin -gt 0) { $marginOk = 0;",
                "  foreach ($side in @('Top', 'Bottom')) { $par = $pars | Where-Object { ($_.name -like ('*:Job' + $side + 'Margin')) -or ($_.name -like ('*:Page' + $side + 'Margin')) -or ((Shown $_) -like ($side + '*Margin*')) } | Select-Object -First 1;",
                "    if (-not $par) { continue }; $type = Prop $par 'psf:DataType'; $def = Prop $par 'psf:DefaultValue'; $unit = Prop $par 'psf:UnitType'; $value = $null;",
                "    if ($type -like '*string') { if ($def -like '*mm') { $value = ($margin * 25.4).ToString('0.00', $ci) + ' mm' } else { $value = $margin.ToString('0.00', $ci) + ' in' }; $xt = 'xsd:string' }",
                "    elseif ($unit -like '*micron*') { $value = [string][int][math]::Round($margin * 25400); $xt = 'xsd:integer' };",
                "    if ($value) { Keep $par $par.name; $inits += '<psf:ParameterInit name=''' + $par.name + '''><psf:Value xsi:type=''' + $xt + '''>' + $value + '</psf:Value></psf:ParameterInit>'; $marginOk++ } } };",
                "if (-not $body -and -not $inits) { [pscustomobject]@{ media = $mediaOk; reversed = $reverseOk; margins = $marginOk } | ConvertTo-Json -Compress; return };",
                "$decl = ''; foreach ($k in $prefixes.Keys) { if ($k -ne 'psf') { $decl += ' xmlns:' + $k + '=''' + $prefixes[$k] + '''' } };",
                "$delta = '<psf:PrintTicket version=''1'' xmlns:psf=''http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework'' xmlns:xsi=''http://www.w3.org/2001/XMLSchema-instance'' xmlns:xsd=''http://www.w3.org/2001/XMLSchema''' + $decl + '>' + $body + $inits + '</psf:PrintTicket>';",
                "$dt = New-Object System.Printing.PrintTicket((New-Object System.IO.MemoryStream(,[System.Text.Encoding]::UTF8.GetBytes($delta))));",
                "$base = $q.UserPrintTicket; if (-not $base) { $base = $q.DefaultPrintTicket };",
                "$r = $q.MergeAndValidatePrintTicket($base, $dt); $q.UserPrintTicket = $r.ValidatedPrintTicket; $q.Commit();",
                "if ($reverseOk -and -not $own180) { $reverseOk = [string]$r.ValidatedPrintTicket.PageOrientation -eq $turn };",
                "if ($reverseOk -and $own180) { $vx = New-Object System.Xml.XmlDocument; $vx.Load($r.ValidatedPrintTicket.GetXmlStream()); $vn = New-Object System.Xml.XmlNamespaceManager($vx.NameTable); $vn.AddNamespace('psf', 'http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework');",
                "  $kept = $vx.SelectSingleNode('//psf:Feature[@name=''' + $own180[0] + ''']/psf:Option', $vn); $reverseOk = [bool]($kept -and $kept.GetAttribute('name') -eq $own180[1]) };",
                "[pscustomobject]@{ media = $mediaOk; reversed = $reverseOk; margins = $marginOk } | ConvertTo-Json -Compress");

            // The spec is media|orientation|margin. An empty first field turns media off in the
            // script, and an empty second field means no turn. The margin is always present, 0
            // when not given.
            string spec = (media ?? string.Empty) + "|" + (PrintOrientation.Parse(orientation) ?? string.Empty) + "|"
                + marginInches.GetValueOrDefault().ToString("0.###", CultureInfo.InvariantCulture);
            try
            {
                // RunSettingAsync has already prefixed any failure message with the SET_PAPER_SIZE
                // label before the catch below sees it.
                return await RunSettingAsync(script, "SET_PAPER_SIZE", printerName, spec).ConfigureAwait(false);
            }
            catch (CommandException ex)
            {
                // ADMIN_PERMISSION_REQUIRED also passes through RunSettingAsync unchanged, but
                // here it is turned into the error object like any other failure. Only a timeout
                // is rethrown.
                if (ex.ErrorCode == "COMMAND_TIMEOUT")
                {
                    throw;
                }
                // A failed ticket step gives back a result object with "error" set instead of
                // throwing, so the paper size itself can still be set. Only a timeout aborts.
                return new JObject
                {
                    ["media"] = false,
                    ["reversed"] = orientation != null ? (JToken)false : JValue.CreateNull(),
                    ["margins"] = 0,
                    ["error"] = ex.Message,
                };
            }
        }

        /// <summary>
        /// Reports the current orientation from the user ticket, or the default ticket, and the
        /// orientation options the driver lists. Nothing is changed and elevation is not required.
        /// </summary>
        public async Task<JObject> ReadOrientationAsync(string printerName)
        {
            // The script keeps only the text after the last ':' of each option name. Parse below
            // then turns it into the shared orientation names.
            string script = string.Join(" ",
                "$name = $env:SUPPORT_ARG; Add-Type -AssemblyName System.Printing; Add-Type -AssemblyName ReachFramework;",
                "$q = (New-Object System.Printing.LocalPrintServer).GetPrintQueue($name);",
                "$xml = New-Object System.Xml.XmlDocument; $xml.LoadXml([System.Text.Encoding]::UTF8.GetString($q.GetPrintCapabilitiesAsXml().ToArray()).TrimStart([char]65279));",
                "$ns = New-Object System.Xml.XmlNamespaceManager($xml.NameTable); $ns.AddNamespace('psf', 'http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework');",
                "$orient = @($xml.SelectNodes('//psf:Feature', $ns)) | Where-Object { $_.name -like '*:PageOrientation' } | Select-Object -First 1;",
                "$opts = @(); if ($orient) { $opts = @(@($orient.SelectNodes('psf:Option', $ns)) | ForEach-Object { $_.name.Split(':')[-1] }) };",
                "$t = $q.UserPrintTicket; if (-not $t) { $t = $q.DefaultPrintTicket };",
                "$now = if ($t -and $t.PageOrientation) { [string]$t.PageOrientation } else { '' };",
                "[pscustomobject]@{ found = $true; current = $now; options = @($opts) } | ConvertTo-Json -Compress");

            // The script writes found=true on every path and this method never checks found. A
            // queue that cannot be opened therefore surfaces as a runner error relabelled
            // UNKNOWN_ERROR.
            JObject o = await RunSettingAsync(script, "SET_PAPER_SIZE", printerName, null).ConfigureAwait(false);
            // Driver option names are filtered through PrintOrientation.Parse and de-duplicated.
            // Options it does not know are dropped.
            JArray options = new JArray(((o["options"] as JArray) ?? new JArray())
                .Select(token => PrintOrientation.Parse(token.ToString()))
                .Where(name => name != null)
                .Distinct()
                .Select(name => (JToken)name));
            // current is null when the ticket has no orientation or Parse does not recognise it.
            string current = PrintOrientation.Parse(o["current"]?.ToString());
            return new JObject
            {
                ["current"] = current != null ? (JToken)current : JValue.CreateNull(),
                ["options"] = options,
            };
        }

        /// <summary>
        /// After elevation is confirmed, validates the orientation name before any script runs,
        /// then sets only the orientation through the ticket script. A ticket failure comes back as
        /// applied false with the error text, and only a timeout is thrown.
        /// </summary>
        public async Task<JObject> SetOrientationAsync(string printerName, string orientation)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            string name = PrintOrientation.Parse(orientation)
                ?? throw new CommandException("Hướng in không hỗ trợ: " + orientation, "UNKNOWN_ERROR");
            JObject ticket = await SetPageTicketAsync(printerName, null, name, null).ConfigureAwait(false);
            // Applied is true only when the script reports a Boolean true. A missing value or an
            // error string counts as not applied.
            bool applied = ticket["reversed"]?.Type == JTokenType.Boolean && ticket["reversed"].Value<bool>();
            return new JObject
            {
                ["orientation"] = name,
                ["applied"] = applied,
                ["error"] = ticket["error"]?.Type == JTokenType.String ? ticket["error"] : JValue.CreateNull(),
            };
        }

        /// <summary>In một tem, hoá đơn hay mũi tên hướng in mẫu qua System.Drawing, vừa khổ giấy thật của máy in.</summary>
        public async Task<JObject> PrintSampleAsync(string printerName, string kind, int across, string title = null)
        {
            // Three kinds are drawn. label draws columns of product, price and bars with the code
            // text. receipt draws a shop header, item lines and a total. orient draws an upward
            // arrow with the top text under it inside a border. Any other kind fails before a
            // script runs.
            if (kind != "label" && kind != "receipt" && kind != "orient")
            {
                throw new CommandException("Loại mẫu không hỗ trợ: " + kind, "UNKNOWN_ERROR");
            }
            // An out-of-range count falls back to 1 label across, not to the nearest bound.
            if (across < 1 || across > 3)
            {
                // Example: on a page 100 mm wide with across 3, each label column is (100 − 2 × 2)
                // / 3 = 32 mm wide and starts at x = 0, 34 and 68 mm.
                across = 1;
            }

            // The script checks the printer, adds a check digit to the fixed 12 digits, and builds
            // a 95-character bit string: 3 guard bits, six 7-bit digits, 5 middle bits, six more,
            // and 3 guard bits. Example check digit: even positions sum to 20 and odd positions to
            // 26 × 3 = 78, so 98 gives (10 − 8) mod 10 = 2. Each '1' bit is drawn as one bar.
            string script = string.Join(" ",
                "$name = $env:SUPPORT_ARG; $kind = $env:SUPPORT_ARG2; $across = [int]$env:SUPPORT_ARG3;",
                "if (-not (Get-Printer -Name $name -ErrorAction SilentlyContinue)) { [pscustomobject]@{ found = $false } | ConvertTo-Json -Compress; return };",
                "Add-Type -AssemblyName System.Drawing;",
                "$digits = '893500123456'; $sum = 0; for ($i = 0; $i -lt 12; $i++) { $d = [int][string]$digits[$i]; if ($i % 2 -eq 0) { $sum += $d } else { $sum += 3 * $d } };",
                "$code = $digits + [string]((10 - ($sum % 10)) % 10);",
                "$L = @('0001101','0011001','0010011','0111101','0100011','0110001','0101111','0111011','0110111','0001011');",
                "$G = @('0100111','0110011','0011011','0100001','0011101','0111001','0000101','0010001','0001001','0010111');",
                "$R = @('1110010','1100110','1101100','1000010','1011100','1001110','1010000','1000100','1001000','1110100');",
                "$P = @('LLLLLL','LLGLGG','LLGGLG','LLGGGL','LGLLGG','LGGLLG','LGGGLL','LGLGLG','LGLGGL','LGGLGL');",
                "$par = $P[[int][string]$code[0]]; $bits = '101';",
                "for ($i = 1; $i -le 6; $i++) { $d = [int][string]$code[$i]; if ($par[$i - 1] -eq 'L') { $bits += $L[$d] } else { $bits += $G[$d] } };",
                "$bits += '01010'; for ($i = 7; $i -le 12; $i++) { $bits += $R[[int][string]$code[$i]] }; $bits += '101';",
                GdiPhysicalPage,
                "$doc = New-Object System.Drawing.Printing.PrintDocument; $doc.PrinterSettings.PrinterName = $name; $doc.DocumentName = 'In mau - Ho tro tu xa';",
                "$doc.PrintController = New-Object System.Drawing.Printing.StandardPrintController;",
                "$doc.DefaultPageSettings.Margins = New-Object System.Drawing.Printing.Margins(0, 0, 0, 0);",
                "$state = @{ kind = $kind; across = $across; bits = $bits; code = $code; physW = $physW; physH = $physH };",
                "$doc.add_PrintPage({ param($sender, $e)",
                "  $g = $e.Graphics; $g.PageUnit = [System.Drawing.GraphicsUnit]::Millimeter;",
                "  $g.TextRenderingHint = [System.Drawing.Text.TextRenderingHint]::SingleBitPerPixelGridFit;",
                "  $ps = $e.PageSettings.PaperSize; $W = $ps.Width * 0.254; $H = $ps.Height * 0.254; if ($state.physW -gt 0 -and $state.physH -gt 0) { $W = $state.physW; $H = $state.physH } elseif ($e.PageSettings.Landscape) { $t = $W; $W = $H; $H = $t };",
                "  $black = [System.Drawing.Brushes]::Black; $fmtC = New-Object System.Drawing.StringFormat; $fmtC.Alignment = [System.Drawing.StringAlignment]::Center;",
                "  if ($state.kind -eq 'orient') {",
                "    $s = [Math]::Min($W, $H); $cx = $W / 2; $top = [Math]::Max(1, $H * 0.06); $ah = $s * 0.42; $aw = $s * 0.34;",
                "    $pts = [System.Drawing.PointF[]]@((New-Object System.Drawing.PointF([single]$cx, [single]$top)), (New-Object System.Drawing.PointF([single]($cx - $aw / 2), [single]($top + $ah * 0.55))), (New-Object System.Drawing.PointF([single]($cx - $aw / 5), [single]($top + $ah * 0.55))), (New-Object System.Drawing.PointF([single]($cx - $aw / 5), [single]($top + $ah))), (New-Object System.Drawing.PointF([single]($cx + $aw / 5), [single]($top + $ah))), (New-Object System.Drawing.PointF([single]($cx + $aw / 5), [single]($top + $ah * 0.55))), (New-Object System.Drawing.PointF([single]($cx + $aw / 2), [single]($top + $ah * 0.55))));",
                "    $g.FillPolygon($black, $pts);",
                "    $fs = [Math]::Max(6, [Math]::Min(14, $s * 0.32)); $fO = New-Object System.Drawing.Font('Arial', $fs, [System.Drawing.FontStyle]::Bold, [System.Drawing.GraphicsUnit]::Point);",
                "    $fH = New-Object System.Drawing.Font('Arial', [Math]::Max(5, $fs * 0.55), [System.Drawing.FontStyle]::Regular, [System.Drawing.GraphicsUnit]::Point);",
                "    $g.DrawString($env:SAMPLE_TOP, $fO, $black, (New-Object System.Drawing.RectangleF(0, ($top + $ah + 1), $W, ($H * 0.25))), $fmtC);",
                "    $g.DrawString($env:SAMPLE_TOP_HINT, $fH, $black, (New-Object System.Drawing.RectangleF(0, ($top + $ah + 1 + $fs * 0.5), $W, ($H * 0.3))), $fmtC);",
                "    $g.DrawRectangle([System.Drawing.Pens]::Black, [single]0.5, [single]0.5, [single]($W - 1), [single]($H - 1))",
                "  } elseif ($state.kind -eq 'label') {",
                "    $n = $state.across; $gap = 2; $lw = ($W - $gap * ($n - 1)) / $n;",
                "    for ($k = 0; $k -lt $n; $k++) {",
                "      $x0 = $k * ($lw + $gap); $pad = [Math]::Max(1, $lw * 0.05); $fs = [Math]::Max(5, [Math]::Min(9, $H * 0.28));",
                "      $f1 = New-Object System.Drawing.Font('Arial', $fs, [System.Drawing.FontStyle]::Bold, [System.Drawing.GraphicsUnit]::Point);",
                "      $f2 = New-Object System.Drawing.Font('Arial', [Math]::Max(4, $fs - 2), [System.Drawing.FontStyle]::Regular, [System.Drawing.GraphicsUnit]::Point);",
                "      $g.DrawString($env:SAMPLE_PRODUCT, $f2, $black, (New-Object System.Drawing.RectangleF(($x0 + $pad), 0.8, ($lw - 2 * $pad), ($H * 0.22))), $fmtC);",
                "      $g.DrawString($env:SAMPLE_PRICE, $f1, $black, (New-Object System.Drawing.RectangleF(($x0 + $pad), ($H * 0.2), ($lw - 2 * $pad), ($H * 0.25))), $fmtC);",
                "      $bw = $lw - 2 * $pad; $mod = $bw / 95; $by = $H * 0.48; $bh = $H * 0.33;",
                "      for ($i = 0; $i -lt 95; $i++) { if ($state.bits[$i] -eq '1') { $g.FillRectangle($black, [single]($x0 + $pad + $i * $mod), [single]$by, [single]($mod + 0.02), [single]$bh) } };",
                "      $g.DrawString($state.code, $f2, $black, (New-Object System.Drawing.RectangleF(($x0 + $pad), ($by + $bh), $bw, ($H * 0.2))), $fmtC)",
                "    }",
                "  } else {",
                "    $pad = 3; $y = 2; $cw = $W - 2 * $pad;",
                "    $fT = New-Object System.Drawing.Font('Arial', 11, [System.Drawing.FontStyle]::Bold, [System.Drawing.GraphicsUnit]::Point);",
                "    $fN = New-Object System.Drawing.Font('Arial', 8, [System.Drawing.FontStyle]::Regular, [System.Drawing.GraphicsUnit]::Point);",
                "    $fB = New-Object System.Drawing.Font('Arial', 9, [System.Drawing.FontStyle]::Bold, [System.Drawing.GraphicsUnit]::Point);",
                "    $fmtR = New-Object System.Drawing.StringFormat; $fmtR.Alignment = [System.Drawing.StringAlignment]::Far;",
                "    $g.DrawString($env:SAMPLE_SHOP, $fT, $black, (New-Object System.Drawing.RectangleF($pad, $y, $cw, 7)), $fmtC); $y += 7;",
                "    $g.DrawString($env:SAMPLE_TITLE, $fN, $black, (New-Object System.Drawing.RectangleF($pad, $y, $cw, 5)), $fmtC); $y += 5;",
                "    $g.DrawString((Get-Date).ToString('dd/MM/yyyy HH:mm'), $fN, $black, (New-Object System.Drawing.RectangleF($pad, $y, $cw, 5)), $fmtC); $y += 7;",
                "    $g.DrawLine([System.Drawing.Pens]::Black, [single]$pad, [single]$y, [single]($W - $pad), [single]$y); $y += 2;",
                "    foreach ($line in ($env:SAMPLE_LINES -split '\\|')) { $parts = $line -split '~';",
                "      $g.DrawString($parts[0], $fN, $black, (New-Object System.Drawing.RectangleF($pad, $y, ($cw * 0.65), 5)));",
                "      $g.DrawString($parts[1], $fN, $black, (New-Object System.Drawing.RectangleF(($pad + $cw * 0.6), $y, ($cw * 0.4), 5)), $fmtR); $y += 5 };",
                "    $g.DrawLine([System.Drawing.Pens]::Black, [single]$pad, [single]$y, [single]($W - $pad), [single]$y); $y += 2;",
                "    $g.DrawString($env:SAMPLE_TOTAL_LABEL, $fB, $black, (New-Object System.Drawing.RectangleF($pad, $y, ($cw * 0.6), 6)));",
                "    $g.DrawString($env:SAMPLE_TOTAL, $fB, $black, (New-Object System.Drawing.RectangleF(($pad + $cw * 0.5), $y, ($cw * 0.5), 6)), $fmtR); $y += 9;",
                "    $g.DrawString($env:SAMPLE_THANKS, $fN, $black, (New-Object System.Drawing.RectangleF($pad, $y, $cw, 5)), $fmtC)",
                "  };",
                "  $e.HasMorePages = $false });",
                "$doc.Print();",
                "$pz = $doc.DefaultPageSettings.PaperSize; $rw = [math]::Round($pz.Width * 0.254, 1); $rh = [math]::Round($pz.Height * 0.254, 1); if ($physW -gt 0) { $rw = $physW; $rh = $physH };",
                "[pscustomobject]@{ found = $true; printed = $true; widthMm = $rw; heightMm = $rh } | ConvertTo-Json -Compress");

            // The sample texts reach the PrintPage handler as SAMPLE_* variables read through
            // $env: when each page is drawn. SAMPLE_LINES separates lines with '|' and item from
            // price with '~'. A given title replaces only the receipt title.
            var env = new Dictionary<string, string>
            {
                ["SUPPORT_ARG"] = printerName,
                ["SUPPORT_ARG2"] = kind,
                ["SUPPORT_ARG3"] = across.ToString(CultureInfo.InvariantCulture),
                ["SAMPLE_PRODUCT"] = CoreText.T("sample.product", "Sữa tươi Vinamilk 180ml"),
                ["SAMPLE_PRICE"] = CoreText.T("sample.price", "12.000đ"),
                ["SAMPLE_SHOP"] = CoreText.T("sample.shop", "CỬA HÀNG MẪU"),
                ["SAMPLE_TITLE"] = title ?? CoreText.T("sample.title", "HÓA ĐƠN IN THỬ"),
                ["SAMPLE_LINES"] = CoreText.T("sample.lines", "Sữa tươi 180ml x2~24.000|Bánh mì~15.000|Nước suối 500ml~8.000"),
                ["SAMPLE_TOTAL_LABEL"] = CoreText.T("sample.total-label", "TỔNG CỘNG"),
                ["SAMPLE_TOTAL"] = CoreText.T("sample.total", "47.000đ"),
                ["SAMPLE_THANKS"] = CoreText.T("sample.thanks", "Cảm ơn quý khách!"),
                ["SAMPLE_TOP"] = CoreText.T("sample.top", "ĐẦU TEM"),
                ["SAMPLE_TOP_HINT"] = CoreText.T("sample.top-hint", "Mũi tên chỉ lên đầu tem"),
            };

            JObject result;
            try
            {
                // The script gets 5 s less than the PRINT_SAMPLE timeout, for the same reason as
                // the test page.
                PowerShellResult run = await _runner.RunAsync(script, CommandRegistry.TimeoutMs("PRINT_SAMPLE") - 5000, env).ConfigureAwait(false);
                result = ParseJsonObject(run.Stdout);
            }
            catch (CommandException ex)
            {
                if (ex.ErrorCode == "COMMAND_TIMEOUT")
                {
                    throw;
                }
                // WindowsReason keeps only the first useful line of the PowerShell error, cut to
                // 240 characters.
                throw new CommandException("In mẫu chưa được: " + WindowsReason(ex.Message), "PRINT_TEST_FAILED");
            }
            if (!(result["found"]?.Value<bool>() ?? false))
            {
                throw PrinterMissing(printerName);
            }
            // widthMm and heightMm echo the measured physical page when both sides measured above
            // 0. Otherwise they are the driver paper size in hundredths of an inch times 0.254,
            // rounded to 0.1 mm.
            return new JObject
            {
                ["printed"] = true,
                ["printer"] = printerName,
                ["kind"] = kind,
                ["across"] = across,
                ["widthMm"] = result["widthMm"],
                ["heightMm"] = result["heightMm"],
                ["note"] = (kind == "label" ? "Đã in tem mẫu" : "Đã in hóa đơn mẫu") + " trên máy in '" + printerName + "'.",
            };
        }

        /// <summary>
        /// If the old name is gone and the new one exists, the rename counts as already done and
        /// returns changed false without an error. Repeating the command after a success therefore
        /// does not fail.
        /// </summary>
        public async Task<JObject> RenamePrinterAsync(string printerName, string newName)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            // The checks run in this order: already renamed, source missing, target taken. A
            // request where both names exist reports taken.
            string script = string.Join(" ",
                "$old = $env:SUPPORT_ARG; $new = $env:SUPPORT_ARG2;",
                "$hasOld = [bool](Get-Printer -Name $old -ErrorAction SilentlyContinue); $hasNew = [bool](Get-Printer -Name $new -ErrorAction SilentlyContinue);",
                "if (-not $hasOld -and $hasNew) { [pscustomobject]@{ found = $true; renamed = $false; already = $true } | ConvertTo-Json -Compress; return };",
                "if (-not $hasOld) { [pscustomobject]@{ found = $false } | ConvertTo-Json -Compress; return };",
                "if ($hasNew) { [pscustomobject]@{ found = $true; renamed = $false; taken = $true } | ConvertTo-Json -Compress; return };",
                "Rename-Printer -Name $old -NewName $new -ErrorAction Stop;",
                "[pscustomobject]@{ found = $true; renamed = $true } | ConvertTo-Json -Compress");
            JObject o = await RunSettingAsync(script, "RENAME_PRINTER", printerName, newName).ConfigureAwait(false);
            if (!(o["found"]?.Value<bool>() ?? false))
            {
                throw PrinterMissing(printerName);
            }
            if (o["taken"]?.Value<bool>() ?? false)
            {
                // A name that is already taken maps to UNKNOWN_ERROR. The existing printer with
                // that name is left untouched.
                throw new CommandException("Đã có máy in tên '" + newName + "' trên máy, không đổi tên được.", "UNKNOWN_ERROR");
            }
            // changed is false in the already-renamed case, while printer and the note still name
            // newName.
            return new JObject
            {
                ["changed"] = o["renamed"]?.Value<bool>() ?? false,
                ["printer"] = newName,
                ["previousName"] = printerName,
                ["note"] = "Máy in giờ có tên '" + newName + "'.",
            };
        }

        /// <summary>
        /// Adds a second queue on the source's driver and port. If a queue with the new name
        /// already exists, changed comes back false and that queue's driver and port are not
        /// checked.
        /// </summary>
        public async Task<JObject> DuplicatePrinterAsync(string printerName, string newName)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            string script = string.Join(" ",
                "$src = Get-Printer -Name $env:SUPPORT_ARG -ErrorAction SilentlyContinue; $new = $env:SUPPORT_ARG2;",
                "if (-not $src) { [pscustomobject]@{ found = $false } | ConvertTo-Json -Compress; return };",
                "if (Get-Printer -Name $new -ErrorAction SilentlyContinue) { [pscustomobject]@{ found = $true; added = $false; already = $true } | ConvertTo-Json -Compress; return };",
                "Add-Printer -Name $new -DriverName $src.DriverName -PortName $src.PortName -ErrorAction Stop;",
                "[pscustomobject]@{ found = $true; added = $true; driver = $src.DriverName; port = $src.PortName } | ConvertTo-Json -Compress");
            JObject o = await RunSettingAsync(script, "DUPLICATE_PRINTER", printerName, newName).ConfigureAwait(false);
            if (!(o["found"]?.Value<bool>() ?? false))
            {
                throw PrinterMissing(printerName);
            }
            return new JObject
            {
                ["changed"] = o["added"]?.Value<bool>() ?? false,
                ["printer"] = newName,
                ["source"] = printerName,
                ["note"] = "Đã có máy in '" + newName + "' dùng chung thiết bị với '" + printerName + "'.",
            };
        }

        /// <summary>Tạo lối tắt trình duyệt ở chế độ in thẳng (kiosk-printing) ra đúng máy in, trên màn hình của khách.</summary>
        public async Task<JObject> CreatePrintShortcutAsync(string printerName, string shop)
        {
            // The shop code is checked before anything else, because it becomes a host label in
            // the URL. Null means no shop and is allowed.
            if (shop != null && !IsShopCode(shop))
            {
                throw new CommandException("Tên gian hàng không hợp lệ.", "UNKNOWN_ERROR");
            }
            // The probe checks the printer and reads the https handler's ProgId from the per-user
            // association. It then looks for each browser first under the App Paths keys, HKCU
            // before HKLM, and then in fixed install folders, returning the first path that
            // exists.
            string probe = string.Join(" ",
                "$has = [bool](Get-Printer -Name $env:SUPPORT_ARG -ErrorAction SilentlyContinue);",
                "$prog = (Get-ItemProperty -Path 'HKCU:\\Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\https\\UserChoice' -ErrorAction SilentlyContinue).ProgId;",
                "function AppPath($n, $alt) { foreach ($h in 'HKCU:', 'HKLM:') { $p = (Get-ItemProperty -Path ($h + '\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\' + $n) -ErrorAction SilentlyContinue).'(default)'; if ($p -and (Test-Path -LiteralPath $p)) { return $p } };",
                "foreach ($c in $alt) { if ($c -and (Test-Path -LiteralPath $c)) { return $c } }; return $null };",
                "$chrome = AppPath 'chrome.exe' @(([IO.Path]::Combine([string]$env:ProgramFiles, 'Google\\Chrome\\Application\\chrome.exe')), ([IO.Path]::Combine([string]${env:ProgramFiles(x86)}, 'Google\\Chrome\\Application\\chrome.exe')), ([IO.Path]::Combine([string]$env:LOCALAPPDATA, 'Google\\Chrome\\Application\\chrome.exe')));",
                "$edge = AppPath 'msedge.exe' @(([IO.Path]::Combine([string]${env:ProgramFiles(x86)}, 'Microsoft\\Edge\\Application\\msedge.exe')), ([IO.Path]::Combine([string]$env:ProgramFiles, 'Microsoft\\Edge\\Application\\msedge.exe')));",
                "[pscustomobject]@{ found = $has; progId = $prog; chrome = $chrome; edge = $edge } | ConvertTo-Json -Compress");
            // The probe runs through RunSettingAsync with the command's timeout minus 5 s, while
            // the shortcut step below gets half of that registry timeout.
            JObject probeResult = await RunSettingAsync(probe, "CREATE_PRINT_SHORTCUT", printerName, null).ConfigureAwait(false);
            if (!(probeResult["found"]?.Value<bool>() ?? false))
            {
                throw PrinterMissing(printerName);
            }
            // progId defaults to empty, which never starts with MSEdge, so a missing association
            // goes straight to the chrome check.
            string progId = probeResult["progId"]?.Value<string>() ?? "";
            string chrome = probeResult["chrome"]?.Value<string>();
            string edge = probeResult["edge"]?.Value<string>();

            string browser;
            string exe;
            // Edge is used when it is the https handler and installed. Otherwise Chrome is used if
            // found. Edge is the last resort, and the empty check below catches "neither found".
            if (progId.StartsWith("MSEdge", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(edge))
            {
                browser = "edge";
                exe = edge;
            }
            else if (!string.IsNullOrEmpty(chrome))
            {
                browser = "chrome";
                exe = chrome;
            }
            else
            {
                browser = "edge";
                exe = edge;
            }
            if (string.IsNullOrEmpty(exe))
            {
                throw new CommandException("Máy chưa có trình duyệt Chrome hoặc Edge.", "UNKNOWN_ERROR");
            }

            // Each browser gets its own profile folder, because the seeded preferences must not be
            // shared between different browsers.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SupportHub", "ban-hang-in-nhanh-" + browser);
            // Preferences are written before the shortcut is created, so the first launch already
            // prints straight to the target printer.
            SeedPrintPreferences(profile, printerName);
            // With a shop code, the code becomes the first host label of the sale page address.
            // Without one, a fixed start page is used.
            string url = shop != null ? "https://" + shop + ".kiotviet.vn/sale/#/" : "https://www.kiotviet.vn/";
            string quote = "\"";
            // The profile path is quoted so spaces in it survive, and --user-data-dir points the
            // browser at the same folder SeedPrintPreferences just wrote into. The URL is not
            // quoted, and IsShopCode keeps it free of spaces.
            string arguments = "--user-data-dir=" + quote + profile + quote + " --kiosk-printing --no-first-run --no-default-browser-check " + url;
            // The link has a fixed name on the current user's desktop, so a later run reuses the
            // same file path.
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), PrintShortcutName + ".lnk");

            string script = string.Join(" ",
                "$s = (New-Object -ComObject WScript.Shell).CreateShortcut($env:SUPPORT_ARG);",
                "$s.TargetPath = $env:SUPPORT_ARG2; $s.Arguments = $env:SUPPORT_ARG3;",
                "$s.WorkingDirectory = (Split-Path -Parent $env:SUPPORT_ARG2); $s.IconLocation = ($env:SUPPORT_ARG2 + ',0');",
                "$s.Description = $env:SUPPORT_ARG4; $s.Save();",
                "[pscustomobject]@{ made = (Test-Path -LiteralPath $env:SUPPORT_ARG) } | ConvertTo-Json -Compress");
            JObject made;
            try
            {
                // Half the command timeout is given to this step, since the probe script already
                // used part of the budget.
                PowerShellResult result = await _runner.RunAsync(script, CommandRegistry.TimeoutMs("CREATE_PRINT_SHORTCUT") / 2,
                    new Dictionary<string, string>
                    {
                        ["SUPPORT_ARG"] = link,
                        ["SUPPORT_ARG2"] = exe,
                        ["SUPPORT_ARG3"] = arguments,
                        ["SUPPORT_ARG4"] = "Bán hàng, in thẳng ra máy in " + printerName,
                    }).ConfigureAwait(false);
                made = ParseJsonObject(result.Stdout);
            }
            catch (CommandException ex)
            {
                if (ex.ErrorCode == "COMMAND_TIMEOUT")
                {
                    throw;
                }
                // Every runner error except a timeout, ADMIN_PERMISSION_REQUIRED included, becomes
                // UNKNOWN_ERROR here.
                throw new CommandException("Tạo biểu tượng chưa được: " + ex.Message, "UNKNOWN_ERROR");
            }
            // The shortcut counts as made only if the .lnk file exists after Save(). A silent COM
            // failure is caught this way.
            if (!(made["made"]?.Value<bool>() ?? false))
            {
                throw new CommandException("Tạo biểu tượng trên màn hình chưa được.", "UNKNOWN_ERROR");
            }
            return new JObject
            {
                ["changed"] = true,
                ["printer"] = printerName,
                ["browser"] = browser,
                ["shortcut"] = PrintShortcutName,
                ["shop"] = shop,
                ["note"] = "Đã tạo biểu tượng '" + PrintShortcutName + "' trên màn hình, in thẳng ra '" + printerName + "'.",
            };
        }

        /// <summary>Mã gian hàng: 2–63 ký tự a-z, 0-9 hoặc '-' (không đứng đầu).</summary>
        public static bool IsShopCode(string shop)
        {
            // 2 to 63 characters, lowercase a–z, digits and '-', with '-' not first. Example:
            // "shop-1" passes, while "-shop", "Shop" and "a" fail.
            if (string.IsNullOrEmpty(shop) || shop.Length < 2 || shop.Length > 63)
            {
                return false;
            }
            for (int i = 0; i < shop.Length; i++)
            {
                char c = shop[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || (c == '-' && i > 0);
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Ghi sẵn máy in đích vào cài đặt in của hồ sơ trình duyệt, để in thẳng không hỏi.</summary>
        internal static void SeedPrintPreferences(string profileDir, string printerName)
        {
            // The Preferences file sits in the profile's Default subfolder, and CreateDirectory
            // also creates the profile folder when it is missing.
            string defaultDir = Path.Combine(profileDir, "Default");
            Directory.CreateDirectory(defaultDir);
            string path = Path.Combine(defaultDir, "Preferences");
            JObject prefs;
            try
            {
                // Unreadable or malformed preferences are replaced with an empty object, so the
                // seed still works. Other browser settings in that file are lost.
                prefs = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            }
            catch (Exception)
            {
                prefs = new JObject();
            }
            // appState names the printer as the only recent destination with a local origin. It
            // also turns off headers and footers, sets scaling to 100 and keeps CSS backgrounds.
            // marginsType 1 and scalingType 0 are written as given.
            var appState = new JObject
            {
                ["version"] = 2,
                ["recentDestinations"] = new JArray
                {
                    new JObject { ["id"] = printerName, ["origin"] = "local", ["account"] = "" },
                },
                ["isHeaderFooterEnabled"] = false,
                ["marginsType"] = 1,
                ["scaling"] = "100",
                ["scalingType"] = 0,
                ["isCssBackgroundEnabled"] = true,
            };
            // Existing printing and sticky-settings objects are kept and only appState inside them
            // is replaced, so their other keys survive. A value at either key that is not an
            // object is replaced by a new empty object.
            JObject printing = prefs["printing"] as JObject ?? new JObject();
            JObject sticky = printing["print_preview_sticky_settings"] as JObject ?? new JObject();
            // appState is stored as a JSON string inside the JSON, not as a nested object.
            sticky["appState"] = appState.ToString(Formatting.None);
            printing["print_preview_sticky_settings"] = sticky;
            prefs["printing"] = printing;
            // The file is written as UTF-8 without a BOM.
            File.WriteAllText(path, prefs.ToString(Formatting.None), new UTF8Encoding(false));
        }

        /// <summary>
        /// Lists the driver's paper sizes without duplicates, classifies and sorts them through
        /// PaperTarget, and reports the driver's size range. Elevation is not required and nothing
        /// is changed.
        /// </summary>
        public async Task<JObject> ListPaperSizesAsync(string printerName)
        {
            // The script drops duplicates by a "WxH" key in mm, so two names for the same
            // dimensions keep only the first label. Example: two entries of 210 x 297 leave one
            // row.
            string script = string.Join(" ",
                GdiPinvoke, GdiEnumerate, GdiExtent,
                "$seen = @{}; $out = @();",
                "foreach ($s in $items) { $key = [string]$s.w + 'x' + [string]$s.h; if ($seen.ContainsKey($key)) { continue }; $seen[$key] = $true; $out += [pscustomobject]@{ label = $s.label; w = $s.w; h = $s.h } };",
                "[pscustomobject]@{ found = $true; sizes = $out; maxW = $maxW; maxH = $maxH; minW = $minW; minH = $minH } | ConvertTo-Json -Compress");
            JObject o = await RunSettingAsync(script, "LIST_PAPER_SIZES", printerName, null).ConfigureAwait(false);
            if (!(o["found"]?.Value<bool>() ?? false))
            {
                throw PrinterMissing(printerName);
            }

            JToken sizes = o["sizes"];
            // A single size may come back as one object instead of an array, and both shapes are
            // accepted.
            IEnumerable<JToken> rows = sizes is JArray list
                ? (IEnumerable<JToken>)list
                : sizes is JObject single ? new JToken[] { single } : Array.Empty<JToken>();
            // Kind names are compared ordinally, so only exact lower-case kind strings get ranks 0
            // to 2.
            var kindOrder = new Dictionary<string, int>(StringComparer.Ordinal) { { "label", 0 }, { "roll", 1 }, { "sheet", 2 } };
            var ordered = new List<(int, double, JObject)>();
            foreach (JToken token in rows)
            {
                if (!(token is JObject row))
                {
                    continue;
                }
                double w = row["w"]?.Value<double>() ?? 0;
                double h = row["h"]?.Value<double>() ?? 0;
                // Rows with a zero or negative side are skipped here too, although the script
                // already filters them.
                if (w <= 0 || h <= 0)
                {
                    continue;
                }
                string label = row["label"]?.Value<string>() ?? string.Empty;
                string kind = PaperTarget.KindFor(w, h);
                // Kinds are ranked label, roll, sheet, then anything else, and by area within each
                // kind. Example: a 50×30 label (area 1500) comes before a 58×3276 roll.
                ordered.Add((kindOrder.TryGetValue(kind, out int rank) ? rank : 3, w * h, new JObject
                {
                    ["label"] = label,
                    ["widthMm"] = Math.Round(w, 1),
                    ["heightMm"] = Math.Round(h, 1),
                    ["token"] = PaperTarget.TokenFor(w, h, label),
                    ["kind"] = kind,
                }));
            }
            // List.Sort is not stable, so two sizes with the same kind and the same area may come
            // out in either order.
            ordered.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
            var result = new JArray();
            foreach ((int, double, JObject) entry in ordered)
            {
                result.Add(entry.Item3);
            }

            var extent = new JObject();
            // Each script variable is renamed to its JSON field here. The extent is packed width
            // in the low 16 bits and height in the high 16 bits, each in tenths of mm. Example:
            // 196608800 has low half 800 and high half 3000, giving maxW 80 mm and maxH 300 mm.
            foreach ((string, string) field in new[] { ("maxW", "maxWidthMm"), ("maxH", "maxHeightMm"), ("minW", "minWidthMm"), ("minH", "minHeightMm") })
            {
                JToken value = o[field.Item1];
                // Only numeric extent values above 0 are reported. A driver that reports no extent
                // gives supportsCustom=false.
                double mm = value != null && (value.Type == JTokenType.Float || value.Type == JTokenType.Integer) ? value.Value<double>() : 0;
                if (mm > 0)
                {
                    extent[field.Item2] = Math.Round(mm, 1);
                }
            }
            // printerKind is derived by PaperTarget from the already sorted list, and
            // supportsCustom depends only on whether a maximum width above 0 was reported.
            return new JObject
            {
                ["printer"] = printerName,
                ["printerKind"] = PaperTarget.PrinterKind(result),
                ["sizes"] = result,
                ["extent"] = extent,
                ["supportsCustom"] = extent["maxWidthMm"] != null,
            };
        }

        /// <summary>
        /// Clears the Windows WorkOffline flag and resumes a paused queue, then reads the state
        /// back after 0.8 s. The result separates what was changed from whether the device now
        /// answers.
        /// </summary>
        public async Task<JObject> SetPrinterOnlineAsync(string printerName)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            // wasPaused is decided by "Paused" appearing in Get-Printer's status text. The Resume
            // result is discarded, so a resume that had no effect shows only in the final status.
            string script = string.Join(" ",
                "$name = $env:SUPPORT_ARG;",
                "$p = Get-CimInstance Win32_Printer | Where-Object { $_.Name -eq $name } | Select-Object -First 1;",
                "if (-not $p) { [pscustomobject]@{ found = $false } | ConvertTo-Json -Compress; return };",
                "$wasOffline = [bool]$p.WorkOffline;",
                "$wasPaused = ([string](Get-Printer -Name $name).PrinterStatus) -match 'Paused';",
                "if ($wasOffline) { Set-CimInstance -InputObject $p -Property @{ WorkOffline = $false } -ErrorAction Stop };",
                "if ($wasPaused) { Invoke-CimMethod -InputObject $p -MethodName Resume | Out-Null };",
                "Start-Sleep -Milliseconds 800;",
                "$after = Get-CimInstance Win32_Printer | Where-Object { $_.Name -eq $name } | Select-Object -First 1;",
                "[pscustomobject]@{ found = $true; wasOffline = $wasOffline; wasPaused = $wasPaused;",
                "workOffline = [bool]$after.WorkOffline; status = [string](Get-Printer -Name $name).PrinterStatus } | ConvertTo-Json -Compress");
            JObject o = await RunSettingAsync(script, "SET_PRINTER_ONLINE", printerName, null).ConfigureAwait(false);
            if (!(o["found"]?.Value<bool>() ?? false))
            {
                throw PrinterMissing(printerName);
            }
            // WorkOffline still set after the change is a hard failure. A printer that is merely
            // offline at the device level only changes the note.
            if (o["workOffline"]?.Value<bool>() ?? false)
            {
                throw new CommandException("Windows vẫn giữ '" + printerName + "' ở chế độ dùng ngoại tuyến.", "UNKNOWN_ERROR");
            }
            bool wasOffline = o["wasOffline"]?.Value<bool>() ?? false;
            bool wasPaused = o["wasPaused"]?.Value<bool>() ?? false;
            string status = o["status"]?.ToString() ?? "Unknown";
            // Example: a status of "Offline" sets stillOffline even when nothing was changed, and
            // that note is chosen before the other two.
            bool stillOffline = status.IndexOf("Offline", StringComparison.OrdinalIgnoreCase) >= 0;
            string note;
            if (stillOffline)
            {
                note = "Đã bỏ chế độ ngoại tuyến của Windows, nhưng máy in vẫn không trả lời — nhờ khách kiểm tra nguồn và cáp (hoặc mạng) của máy in.";
            }
            else if (wasOffline | wasPaused)
            {
                note = "Đã bật lại máy in" + (wasPaused ? " (đang bị tạm dừng)" : string.Empty) + ".";
            }
            else
            {
                note = "Máy in vốn không ở chế độ ngoại tuyến hay tạm dừng — không cần đổi gì.";
            }
            return new JObject
            {
                ["changed"] = wasOffline | wasPaused,
                ["printer"] = printerName,
                ["wasOffline"] = wasOffline,
                ["wasPaused"] = wasPaused,
                ["printerStatus"] = status,
                ["deviceStillOffline"] = stillOffline,
                ["note"] = note,
            };
        }

        /// <summary>
        /// Shared wrapper for setting scripts. SUPPORT_ARG and SUPPORT_ARG2 are added only when
        /// their argument is not null, so a script sees a missing variable instead of an empty one.
        /// Relabelled failures get SPOOLER_RESTART_FAILED for CLEAR_PRINT_QUEUE and UNKNOWN_ERROR
        /// for every other command.
        /// </summary>
        private async Task<JObject> RunSettingAsync(string script, string command, string arg, string arg2)
        {
            var env = new Dictionary<string, string>();
            if (arg != null)
            {
                env["SUPPORT_ARG"] = arg;
            }
            if (arg2 != null)
            {
                env["SUPPORT_ARG2"] = arg2;
            }
            try
            {
                // Every setting script gets 5 s less than its registry timeout. Timeout and
                // missing-admin errors keep their codes, and all other errors are relabelled.
                PowerShellResult result = await _runner.RunAsync(script, CommandRegistry.TimeoutMs(command) - 5000, env).ConfigureAwait(false);
                // A JSON parse failure here is itself a CommandException with UNKNOWN_ERROR, so it
                // is caught and relabelled with the command's label too.
                return ParseJsonObject(result.Stdout);
            }
            catch (CommandException ex)
            {
                if (ex.ErrorCode == "COMMAND_TIMEOUT" || ex.ErrorCode == "ADMIN_PERMISSION_REQUIRED")
                {
                    throw;
                }
                throw new CommandException(
                    CommandRegistry.LabelFor(command) + " chưa được: " + ex.Message,
                    command == "CLEAR_PRINT_QUEUE" ? "SPOOLER_RESTART_FAILED" : "UNKNOWN_ERROR");
            }
        }

        /// <summary>
        /// Builds the PRINTER_NOT_FOUND exception without throwing it, so callers write throw
        /// PrinterMissing(...).
        /// </summary>
        private static CommandException PrinterMissing(string printerName)
        {
            return new CommandException("Không tìm thấy máy in '" + printerName + "' trên máy.", "PRINTER_NOT_FOUND");
        }

        /// <summary>
        /// Builds a findings object from three independent probes: Spooler state through sc.exe,
        /// the printer list, and a count of working USB-class devices. Every field starts as false
        /// or null, so a probe that failed leaves its fields at those values.
        /// </summary>
        public async Task<JObject> DiagnosePrinterAsync(string printerName)
        {
            var findings = new JObject
            {
                ["printerDetected"] = false,
                ["usbDetected"] = false,
                ["driverInstalled"] = false,
                ["queueExists"] = false,
                ["spoolerRunning"] = false,
                ["offline"] = JValue.CreateNull(),
                ["driverName"] = JValue.CreateNull(),
            };
            try
            {
                // Each probe is caught on its own, so one failing source leaves the defaults set
                // above instead of aborting the diagnosis.
                PowerShellResult spooler = await _runner.RunAsync("(sc.exe query spooler | Out-String)", 10000).ConfigureAwait(false);
                // sc.exe output is matched on the exact upper-case word RUNNING, with ordinal
                // comparison.
                findings["spoolerRunning"] = spooler.Stdout.IndexOf("RUNNING", StringComparison.Ordinal) >= 0;
            }
            catch (CommandException)
            {
            }
            try
            {
                // PrinterStatus is turned into a string in the script, so the offline check below
                // can search its text.
                PowerShellResult list = await _runner.RunAsync("Get-Printer | Select-Object Name, DriverName, @{ n = 'PrinterStatus'; e = { [string]$_.PrinterStatus } } | ConvertTo-Json -Compress", 15000).ConfigureAwait(false);
                JArray printers = ParseJsonArray(list.Stdout);
                // FindPrinter matches names without case and returns null for a null or empty
                // name. A given name that matches nothing therefore leaves every printer field at
                // its default, even when other printers exist.
                JObject match = FindPrinter(printers, printerName);
                // With no name given, any printer counts as detected, and the first one with a
                // driver is picked as the example.
                if (match != null || ((printerName == null || printerName.Length == 0) && printers.Count > 0))
                {
                    findings["printerDetected"] = true;
                    findings["queueExists"] = true;
                    JObject chosen = match ?? FirstWithDriver(printers) ?? FirstObject(printers);
                    string driver = StringField(chosen, "DriverName");
                    findings["driverInstalled"] = driver != null && driver.Length > 0;
                    findings["driverName"] = driver == null || driver.Length == 0 ? JValue.CreateNull() : new JValue(driver);
                    string status = StringField(match ?? chosen, "PrinterStatus");
                    // offline is true only when the status text contains "offline" in any case. A
                    // status that is missing or not a string gives false.
                    findings["offline"] = status != null && status.IndexOf("offline", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch (CommandException)
            {
            }
            try
            {
                // Only devices of class USB with status OK are counted, so the flag says a working
                // USB device exists, not which printer is attached.
                PowerShellResult usb = await _runner.RunAsync("(Get-PnpDevice -Class USB -Status OK | Measure-Object).Count", 10000).ConfigureAwait(false);
                // Output that is not an integer counts as no USB devices.
                findings["usbDetected"] = int.TryParse((usb.Stdout ?? string.Empty).Trim(), out int count) && count > 0;
            }
            catch (CommandException)
            {
            }
            return findings;
        }

        /// <summary>
        /// Installs from a vendor package URL. The fetch delegate downloads into the work folder's
        /// archive path with the expected hash and size, then reports the archive's real length and
        /// the optional INF name, with no driver name.
        /// </summary>
        public Task<JObject> InstallPrinterDriverFromPackageAsync(string model, string packageUrl, string sha256, long sizeBytes, CancellationToken cancellationToken, string infName = null)
        {
            return InstallAsync(model, async (archive, token) =>
            {
                // The package is hash- and size-checked while it is fetched, and before anything
                // is extracted or run.
                await VendorPackage.FetchVerifiedAsync(packageUrl, sha256, sizeBytes, archive, token).ConfigureAwait(false);
                return new PackageDownload(archive, sha256, new FileInfo(archive).Length, null, infName);
            }, cancellationToken);
        }

        /// <summary>
        /// Installs from a server-hosted package, building the download URL from the API base,
        /// package id and download token.
        /// </summary>
        public Task<JObject> InstallPrinterDriverFromServerAsync(string model, int packageId, string downloadToken, string apiBaseUrl, CancellationToken cancellationToken)
        {
            string url = DriverPackageUrl.Build(apiBaseUrl, packageId, downloadToken);
            if (url == null)
            {
                // A null URL means the id or token failed validation. This throws before elevation
                // is checked or anything is downloaded.
                throw new CommandException("Mã gói hoặc mã tải không hợp lệ — không dựng được đường dẫn tải.", "DRIVER_DOWNLOAD_FAILED");
            }
            // Here the PackageDownload comes straight from FetchFromServerAsync, so its names and
            // byte count are whatever that call reports.
            return InstallAsync(model, (archive, token) => VendorPackage.FetchFromServerAsync(url, archive, token), cancellationToken);
        }

        /// <summary>Tải, giải nén gói driver rồi cài: có .inf thì qua pnputil, không thì chạy bộ cài của hãng (im lặng nếu được).</summary>
        private async Task<JObject> InstallAsync(string model, Func<string, CancellationToken, Task<PackageDownload>> fetch, CancellationToken cancellationToken)
        {
            // Elevation is required before the work folder is created, so a non-admin run leaves
            // nothing on disk.
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            // Each install gets its own temp folder with an 8-hex-character suffix, so concurrent
            // installs never share files. The finally block removes the folder whatever the
            // outcome.
            string work = Path.Combine(Path.GetTempPath(), "SupportHub-driver-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(work);
            try
            {
                string archive = Path.Combine(work, "package.zip");
                // A failed or cancelled fetch propagates from here, and the finally block still
                // removes the work folder.
                PackageDownload source = await fetch(archive, cancellationToken).ConfigureAwait(false);
                string unpacked = Path.Combine(work, "unpacked");
                VendorPackage.Extract(archive, unpacked);
                // Files are listed from every subfolder, so an INF or installer nested inside the
                // archive is still found.
                string[] files = Directory.GetFiles(unpacked, "*", SearchOption.AllDirectories);
                // An INF matching the OS bitness takes priority over any vendor .exe in the same
                // package.
                string inf = DriverInf.Choose(files, source.InfName, Environment.Is64BitOperatingSystem);
                if (inf != null)
                {
                    return await InstallInfAsync(model, source, inf, cancellationToken).ConfigureAwait(false);
                }

                string installer = VendorPackage.PickInstaller(files);
                if (installer == null)
                {
                    throw new CommandException("Trong gói không có tệp .inf lẫn bộ cài .exe nào để cài.", "DRIVER_INSTALL_FAILED");
                }
                string installerName = Path.GetFileName(installer);
                InstallerKind kind = VendorInstaller.Detect(installer);
                string logPath = Path.Combine(work, "vendor-install.log");
                IReadOnlyList<string> silent = VendorInstaller.SilentArguments(kind, logPath);
                // An installer kind with no silent arguments gives an empty list. That means one
                // interactive run with a 120 s wait instead of a 90 s silent attempt, with no
                // store snapshot or fallback.
                bool silentAttempted = silent.Count > 0;
                string silentArguments = silentAttempted ? string.Join(" ", silent) : "";
                // The store snapshot is taken only when a silent run is attempted, because only
                // that path compares before and after. Interactive runs are reported on exit
                // status alone.
                HashSet<string> before = silentAttempted
                    ? await DriverStoreNamesAsync().ConfigureAwait(false)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // A timed-out wait returns Finished false and leaves the installer process
                // running.
                InstallerRun run = await RunVendorInstallerAsync(
                    installer, silentAttempted ? silent : new List<string>(), silentAttempted ? 90000 : 120000, cancellationToken).ConfigureAwait(false);
                var added = new JArray();
                bool verifiedInStore = false;
                if (silentAttempted && run.Finished)
                {
                    foreach (string name in await DriverStoreNamesAsync().ConfigureAwait(false))
                    {
                        // At most 12 new driver names are reported, which keeps the result small
                        // when an installer adds a whole family of drivers.
                        if (!before.Contains(name) && added.Count < 12)
                        {
                            added.Add(name);
                        }
                    }
                    // An Inno Setup run with exit code 0 counts as verified even if no new driver
                    // name appears in the store. Any other silent run that adds nothing triggers
                    // the interactive retry below.
                    verifiedInStore = added.Count > 0 || (kind == InstallerKind.InnoSetup && run.ExitCode == 0);
                }
                // The interactive fallback runs only when the silent run finished. A silent run
                // that timed out is still going, and starting a second copy would race it.
                bool fellBack = silentAttempted && run.Finished && !verifiedInStore;
                if (fellBack)
                {
                    // The interactive retry waits at most 60 s, and its result replaces the silent
                    // one. installed and exitCode then describe the retry.
                    run = await RunVendorInstallerAsync(installer, new List<string>(), 60000, cancellationToken).ConfigureAwait(false);
                }
                // The log is copied out before the finally block deletes the work folder.
                // Otherwise it would be lost.
                string logFile = KeepInstallerLog(logPath, installerName);

                // Notes are chosen in priority order: an unfinished silent run, an unfinished
                // interactive run, a fallback, a verified silent install, then a plain finish.
                string note;
                if (!run.Finished && silentAttempted)
                {
                    note = "Bộ cài đang chạy im lặng nhưng chưa xong sau 90 giây. Nhờ khách chờ một lát rồi gửi lại lệnh thêm máy in — đừng chạy lại ngay.";
                }
                else if (!run.Finished)
                {
                    note = "Bộ cài của hãng đang mở trên màn hình khách — nhờ khách bấm tiếp cho tới khi xong, rồi gửi lại lệnh thêm máy in.";
                }
                else if (fellBack)
                {
                    note = "Bộ cài chạy im lặng nhưng không thấy driver nào mới, nên đã mở lại ở dạng có giao diện — nhờ khách bấm tiếp nếu còn cửa sổ.";
                }
                else if (silentAttempted && verifiedInStore)
                {
                    note = "Đã cài im lặng, không cần khách bấm gì.";
                }
                else
                {
                    note = "Đã chạy xong bộ cài của hãng.";
                }

                // installed only means the process exited within the wait, so it is true even for
                // a non-zero exit code, which is reported separately as exitCode.
                var outcome = new JObject
                {
                    ["installed"] = run.Finished,
                    ["needsCustomerAction"] = !run.Finished,
                    ["model"] = model,
                    ["driverName"] = source.DriverName == null ? JValue.CreateNull() : new JValue(source.DriverName),
                    ["infName"] = source.InfName == null ? JValue.CreateNull() : new JValue(source.InfName),
                    ["archiveBytes"] = source.Bytes,
                    ["installer"] = installerName,
                    ["installerKind"] = VendorInstaller.Name(kind),
                    ["silentAttempted"] = silentAttempted,
                    ["silentArguments"] = silentArguments,
                    ["fallback"] = fellBack ? "interactive" : null,
                    ["logFile"] = logFile,
                    ["note"] = note,
                };
                // exitCode is added only when the process finished, because an unfinished run
                // carries -1.
                if (run.Finished)
                {
                    outcome["exitCode"] = run.ExitCode;
                }
                if (silentAttempted)
                {
                    outcome["verifiedInStore"] = verifiedInStore;
                    outcome["newDrivers"] = added;
                }
                return outcome;
            }
            finally
            {
                // The work folder is handed to DiscardTree on every exit path, including
                // exceptions and the early INF return.
                VendorPackage.DiscardTree(work);
            }
        }

        /// <summary>
        /// Installs an INF through pnputil and judges the result by exit code and by a before/after
        /// driver store comparison. A finished run with an unaccepted exit code throws
        /// DRIVER_INSTALL_FAILED. An unfinished run is returned with installed false instead of
        /// throwing.
        /// </summary>
        private async Task<JObject> InstallInfAsync(string model, PackageDownload source, string infPath, CancellationToken cancellationToken)
        {
            // The snapshot is taken before pnputil runs, so only names present after the run and
            // not before are listed as new.
            HashSet<string> before = await DriverStoreNamesAsync().ConfigureAwait(false);
            // pnputil's own exit code comes back through a marker line in stdout, not through the
            // runner. The wrapping script always exits normally, so a non-zero pnputil result must
            // be read from ParsePnputilExit.
            InstallerRun run = await RunPnputilAsync(infPath, 100000, cancellationToken).ConfigureAwait(false);
            // pnputil returns 3010 or 1641 when the driver is installed but needs a restart. Both
            // count as success here, and the result asks the customer for a reboot.
            bool rebootRequired = run.ExitCode == 3010 || run.ExitCode == 1641;
            // Example: exit 3010 gives installed true, rebootRequired true and needsCustomerAction
            // true, while a finished run with exit 5 throws below.
            bool installed = run.Finished && (run.ExitCode == 0 || rebootRequired);
            var added = new JArray();
            bool verifiedInStore = false;
            if (installed)
            {
                foreach (string name in await DriverStoreNamesAsync().ConfigureAwait(false))
                {
                    if (!before.Contains(name) && added.Count < 12)
                    {
                        added.Add(name);
                    }
                }
                verifiedInStore = added.Count > 0;
            }

            string note;
            if (!run.Finished)
            {
                // A run that passes 100 s is returned, not thrown, with installed false and no
                // exitCode field.
                note = "Windows cài driver lâu hơn 100 giây nên đã dừng chờ. Nhờ khách chờ một lát rồi gửi lại lệnh thêm máy in — đừng chạy lại ngay.";
            }
            else
            {
                if (!installed)
                {
                    // run.Output is the pnputil summary from SummarizePnputil, at most 600
                    // characters plus an ellipsis. The fallback text is used only when it is null.
                    throw new CommandException(
                        "Windows không cài được driver từ gói này (mã " + run.ExitCode + "): " + (run.Output ?? "pnputil không in ra thông báo nào"),
                        "DRIVER_INSTALL_FAILED");
                }
                if (rebootRequired)
                {
                    note = "Đã cài driver xong, nhưng Windows yêu cầu khởi động lại máy mới dùng được — nhờ khách khởi động lại rồi gửi lại lệnh thêm máy in.";
                }
                else if (verifiedInStore)
                {
                    note = "Đã cài driver bằng chính Windows, không cần khách bấm gì.";
                }
                else
                {
                    note = "Windows báo đã cài xong. Không thấy driver mới trong kho — có thể máy đã có sẵn driver này từ trước.";
                }
            }

            string infName = Path.GetFileName(infPath);
            // driverName and infName come from the download source, while installer names the INF
            // file actually chosen from the package.
            var outcome = new JObject
            {
                ["installed"] = installed,
                ["needsCustomerAction"] = !installed || rebootRequired,
                ["model"] = model,
                ["driverName"] = source.DriverName == null ? JValue.CreateNull() : new JValue(source.DriverName),
                ["infName"] = source.InfName == null ? JValue.CreateNull() : new JValue(source.InfName),
                ["archiveBytes"] = source.Bytes,
                ["installer"] = infName,
                ["installerKind"] = "inf",
                ["silentAttempted"] = true,
                ["silentArguments"] = "/add-driver " + infName + " /install",
                ["fallback"] = null,
                ["verifiedInStore"] = verifiedInStore,
                ["newDrivers"] = added,
                ["rebootRequired"] = rebootRequired,
                ["logFile"] = null,
                ["note"] = note,
            };
            if (run.Finished)
            {
                outcome["exitCode"] = run.ExitCode;
            }
            return outcome;
        }

        /// <summary>
        /// Runs pnputil /add-driver /install on the INF inside a DriverPublisherTrust scope. It
        /// returns Finished with the parsed exit code and a text summary, or Finished false with -1
        /// on timeout.
        /// </summary>
        private async Task<InstallerRun> RunPnputilAsync(string infPath, int waitMs, CancellationToken cancellationToken)
        {
            PowerShellResult result;
            // The trust scope stays open for the whole pnputil run and is disposed right after it.
            // Publisher notes are collected before the run, so they are recorded even if the run
            // times out.
            using (DriverPublisherTrust trust = DriverPublisherTrust.For(infPath))
            {
                foreach (string note in trust.Notes)
                {
                    PublisherNotes.Add(note);
                }
                try
                {
                    // The INF path goes in through an environment variable, so spaces or quotes in
                    // the path never need escaping in the script text.
                    result = await _runner.RunAsync(
                        "$out = & pnputil.exe /add-driver $env:SUPPORT_ARG /install 2>&1 | Out-String\n"
                        + "Write-Output ('" + PnputilMarker + "' + $LASTEXITCODE)\n"
                        + "Write-Output $out",
                        waitMs, new Dictionary<string, string> { ["SUPPORT_ARG"] = infPath }).ConfigureAwait(false);
                }
                catch (CommandException ex) when (ex.ErrorCode == "COMMAND_TIMEOUT")
                {
                    // Only COMMAND_TIMEOUT is caught. Other runner errors leave the using block
                    // and reach the caller after the trust scope is disposed.
                    return new InstallerRun(false, -1);
                }
            }
            // The exit code is -1 when the marker line is missing or cannot be parsed. Callers
            // then treat the install as failed, not as successful.
            return new InstallerRun(true, ParsePnputilExit(result.Stdout), SummarizePnputil(result));
        }

        /// <summary>
        /// Scans the output lines for the first one that starts with the marker and parses the rest
        /// as an integer. Example: "PNPUTIL_EXIT=3010" gives 3010, and a marker with nothing after
        /// it gives -1.
        /// </summary>
        private static int ParsePnputilExit(string stdout)
        {
            if (stdout == null)
            {
                return -1;
            }
            foreach (string raw in stdout.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith(PnputilMarker, StringComparison.Ordinal))
                {
                    return int.TryParse(line.Substring(PnputilMarker.Length).Trim(), out int code) ? code : -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Joins the non-empty output lines other than the marker line, then stderr, with single
        /// spaces.
        /// </summary>
        private static string SummarizePnputil(PowerShellResult result)
        {
            var parts = new List<string>();
            foreach (string raw in (result.Stdout ?? string.Empty).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length != 0 && !line.StartsWith(PnputilMarker, StringComparison.Ordinal))
                {
                    parts.Add(line);
                }
            }
            string stderr = (result.Stderr ?? string.Empty).Trim();
            if (stderr.Length > 0)
            {
                parts.Add(stderr);
            }
            string text = string.Join(" ", parts).Trim();
            // The summary is capped at 600 characters plus an ellipsis, so a long pnputil dump
            // cannot flood the error message.
            return text.Length > 600 ? text.Substring(0, 600) + "…" : text;
        }

        /// <summary>
        /// Starts the installer with UseShellExecute and the given arguments, waits up to waitMs,
        /// and reports Finished with the exit code.
        /// </summary>
        private async Task<InstallerRun> RunVendorInstallerAsync(string installer, IReadOnlyList<string> arguments, int waitMs, CancellationToken cancellationToken)
        {
            var start = new ProcessStartInfo { FileName = installer, UseShellExecute = true };
            if (arguments.Count > 0)
            {
                start.Arguments = string.Join(" ", arguments);
            }
            using Process process = Process.Start(start);
            // Process.Start can return null when no new process was started. That case is reported
            // as DRIVER_INSTALL_FAILED.
            if (process == null)
            {
                throw new CommandException("Không mở được bộ cài của hãng trên máy này.", "DRIVER_INSTALL_FAILED");
            }
            // WaitForExit runs on a pool thread so the caller is not blocked. The token only stops
            // the wait from starting: once waiting, a cancel has no effect until waitMs runs out,
            // and the installer process is left running either way.
            bool exited = await Task.Run(() => process.WaitForExit(waitMs), cancellationToken).ConfigureAwait(false);
            if (!exited)
            {
                return new InstallerRun(false, -1);
            }
            try
            {
                // If reading ExitCode throws InvalidOperationException, the run still counts as
                // finished and -1 is reported as the code.
                return new InstallerRun(true, process.ExitCode);
            }
            catch (InvalidOperationException)
            {
                return new InstallerRun(true, -1);
            }
        }

        /// <summary>
        /// Returns installed printer driver names in a case-insensitive set. A failed query gives
        /// an empty set instead of an error.
        /// </summary>
        private async Task<HashSet<string>> DriverStoreNamesAsync()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                PowerShellResult result = await _runner.RunAsync(
                    "(Get-PrinterDriver -ErrorAction SilentlyContinue | Select-Object -ExpandProperty Name) -join [char]10", 20000).ConfigureAwait(false);
                foreach (string raw in (result.Stdout ?? string.Empty).Split('\n'))
                {
                    string name = raw.Trim();
                    if (name.Length > 0)
                    {
                        names.Add(name);
                    }
                }
            }
            catch (CommandException)
            {
            }
            return names;
        }

        /// <summary>
        /// Copies the silent-install log out of the work folder into the machine-wide data folder
        /// and returns the copy's path. A missing log or any copy error returns null. Example:
        /// setup.exe gives a file named with the timestamp, a hyphen and "setup.log".
        /// </summary>
        private static string KeepInstallerLog(string logPath, string installerName)
        {
            try
            {
                if (!File.Exists(logPath))
                {
                    return null;
                }
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SupportHub", "driver-install-logs");
                Directory.CreateDirectory(dir);
                // A UTC second-resolution timestamp keeps logs from separate runs apart. Two runs
                // of the same installer within one second overwrite each other, because Copy is
                // called with overwrite set to true.
                string kept = Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Path.GetFileNameWithoutExtension(installerName) + ".log");
                File.Copy(logPath, kept, true);
                return kept;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns InstallDriverScript output into a result. installed is true in every case, and
        /// alreadyPresent is added only when some line reads "present", ignoring case and
        /// surrounding spaces.
        /// </summary>
        internal static JObject InstallDriverOutcome(string model, string stdout)
        {
            bool present = (stdout ?? string.Empty).Split('\n')
                .Any(line => string.Equals(line.Trim(), "present", StringComparison.OrdinalIgnoreCase));
            var outcome = new JObject { ["installed"] = true, ["model"] = model };
            if (present)
            {
                outcome["alreadyPresent"] = true;
            }
            return outcome;
        }

        /// <summary>
        /// Installs a local INF file through pnputil with no cancellation. The path must exist and
        /// end in .inf before pnputil runs.
        /// </summary>
        public async Task<JObject> InstallDriverInfAsync(string infPath)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            // A null infPath makes File.Exists return false, so it also fails here as
            // DRIVER_NOT_FOUND.
            if (!File.Exists(infPath) || !infPath.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
            {
                throw new CommandException("Không thấy tệp driver " + infPath + ".", "DRIVER_NOT_FOUND");
            }
            InstallerRun run = await RunPnputilAsync(infPath, 100000, CancellationToken.None).ConfigureAwait(false);
            if (!run.Finished)
            {
                throw new CommandException("Windows cài driver lâu hơn 100 giây. Chờ một lát rồi bấm Quét lại.", "COMMAND_TIMEOUT");
            }
            bool rebootRequired = run.ExitCode == 3010 || run.ExitCode == 1641;
            // Exit code 259 is accepted here in addition to 0 and the reboot codes.
            // InstallInfAsync does not accept it.
            if (run.ExitCode != 0 && !rebootRequired && run.ExitCode != 259)
            {
                throw new CommandException(
                    "Windows không cài được driver này (mã " + run.ExitCode + "): " + (run.Output ?? "pnputil không báo gì"),
                    "DRIVER_INSTALL_FAILED");
            }
            return new JObject
            {
                ["installed"] = true,
                ["inf"] = Path.GetFileName(infPath),
                ["exitCode"] = run.ExitCode,
                ["rebootRequired"] = rebootRequired,
            };
        }

        /// <summary>
        /// Adds a printer port for a COM name when it is missing, and leaves an existing port as it
        /// is.
        /// </summary>
        public async Task EnsureComPortAsync(string portName)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            // Only COM1 to COM999 with a trailing colon are accepted, for example "COM3:".
            if (!Regex.IsMatch(portName ?? string.Empty, "^COM\\d{1,3}:$"))
            {
                throw new CommandException("Tên cổng COM không hợp lệ: " + portName, "PORT_NOT_FOUND");
            }
            // Runner errors are not caught here and reach the caller with their own codes.
            await _runner.RunAsync(
                "if (-not (Get-PrinterPort -Name $env:SUPPORT_ARG -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name $env:SUPPORT_ARG -ErrorAction Stop }",
                30000, new Dictionary<string, string> { ["SUPPORT_ARG"] = portName }).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes a queue by name. A name that Get-Printer cannot find gives PRINTER_NOT_FOUND,
        /// and other failures come back labelled through StandaloneSettingAsync with UNKNOWN_ERROR.
        /// </summary>
        public async Task<JObject> RemovePrinterAsync(string printerName)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            JObject o = await StandaloneSettingAsync(
                "if (-not (Get-Printer -Name $env:SUPPORT_ARG -ErrorAction SilentlyContinue)) { [pscustomobject]@{ found = $false } | ConvertTo-Json -Compress; return }; "
                + "Remove-Printer -Name $env:SUPPORT_ARG -ErrorAction Stop; [pscustomobject]@{ found = $true; removed = $true } | ConvertTo-Json -Compress",
                "Gỡ máy in", printerName, null).ConfigureAwait(false);
            if (!(o["found"]?.Value<bool>() ?? false))
            {
                throw PrinterMissing(printerName);
            }
            return new JObject { ["removed"] = true, ["printer"] = printerName };
        }

        /// <summary>
        /// Makes sure the driver exists, then points the printer at it. The driver check runs
        /// before the printer is looked up, so a missing driver is reported even when the printer
        /// is missing too.
        /// </summary>
        public async Task<JObject> ChangePrinterDriverAsync(string printerName, string driverName)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            // The Add-PrinterDriver attempt may fail quietly. The assert that follows gives the
            // real error, with a list of the drivers that are installed.
            await EnsurePrinterDriverAsync(driverName).ConfigureAwait(false);
            await AssertDriverInstalledAsync(driverName).ConfigureAwait(false);
            JObject o = await StandaloneSettingAsync(
                "if (-not (Get-Printer -Name $env:SUPPORT_ARG -ErrorAction SilentlyContinue)) { [pscustomobject]@{ found = $false } | ConvertTo-Json -Compress; return }; "
                + "Set-Printer -Name $env:SUPPORT_ARG -DriverName $env:SUPPORT_ARG2 -ErrorAction Stop; [pscustomobject]@{ found = $true; changed = $true } | ConvertTo-Json -Compress",
                "Đổi driver máy in", printerName, driverName).ConfigureAwait(false);
            if (!(o["found"]?.Value<bool>() ?? false))
            {
                throw PrinterMissing(printerName);
            }
            return new JObject { ["changed"] = true, ["printer"] = printerName, ["driver"] = driverName };
        }

        /// <summary>Gom một lần mọi dữ kiện về hàng đợi, thiết bị USB, driver, cổng và Spooler để chấm sức khoẻ máy in.</summary>
        public async Task<HealthFacts> ReadPrinterHealthAsync(bool rescan)
        {
            // A rescan runs pnputil /scan-devices before the health script, and its errors are
            // ignored.
            if (rescan)
            {
                await RescanHardwareAsync().ConfigureAwait(false);
            }
            // The health script runs with a fixed 60 s timeout, and its failure is not caught
            // here.
            PowerShellResult result = await _runner.RunAsync(PrinterDoctor.Script, 60000).ConfigureAwait(false);
            HealthFacts facts = HealthFacts.Parse(ParseJsonObject(result.Stdout));
            // COM ports are keyed by port name, so a later device with the same port overwrites an
            // earlier one.
            foreach (SerialDevice device in await ListSerialDevicesAsync().ConfigureAwait(false))
            {
                if (device.ComPort != null && !device.NeedsDriver)
                {
                    // Only serial devices that have a COM port and a working driver are recorded.
                    facts.ComPorts[device.ComPort] = device.Usb;
                }
            }
            // Each network key is cut just after its last '.', and a prefix that is already listed
            // is not added again.
            foreach (var network in PosPrinterScan.LocalNetworks(2))
            {
                string prefix = network.Key.Substring(0, network.Key.LastIndexOf('.') + 1);
                if (!facts.LocalPrefixes.Contains(prefix))
                {
                    facts.LocalPrefixes.Add(prefix);
                }
            }
            return facts;
        }

        /// <summary>
        /// Lists IPv4 neighbour addresses whose state is neither Unreachable nor Permanent. @()
        /// inside -InputObject keeps the output an array even for one host, and non-string entries
        /// are dropped. Any failure returns an empty list.
        /// </summary>
        public async Task<List<string>> ReadArpHostsAsync()
        {
            try
            {
                PowerShellResult result = await _runner.RunAsync(
                    "ConvertTo-Json -Compress -InputObject @(Get-NetNeighbor -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.State -ne 'Unreachable' -and $_.State -ne 'Permanent' } | ForEach-Object { [string]$_.IPAddress })",
                    20000).ConfigureAwait(false);
                return ParseJsonArray(result.Stdout)
                    .Where(t => t.Type == JTokenType.String)
                    .Select(t => t.Value<string>())
                    .ToList();
            }
            catch (CommandException)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Picks one hardware adapter that is up and has an IPv4 address, preferring 802.3 media
        /// over wireless. It returns null when none qualifies, when the index or address is
        /// unusable, or on any runner error.
        /// </summary>
        public async Task<WiredAdapter> ReadWiredAdapterAsync()
        {
            try
            {
                // '{}' is printed when no adapter matches. That parses to an empty object, whose
                // index reads as 0 and leads to null.
                string script = string.Join(" ",
                    "$c = Get-NetIPConfiguration -ErrorAction SilentlyContinue | Where-Object { $_.NetAdapter.Status -eq 'Up' -and $_.NetAdapter.HardwareInterface -and $_.IPv4Address -and ($_.NetAdapter.MediaType -eq '802.3' -or $_.NetAdapter.MediaType -eq 'Native 802.11') } | Sort-Object { if ($_.NetAdapter.MediaType -eq '802.3') { 0 } else { 1 } } | Select-Object -First 1;",
                    "if (-not $c) { '{}'; return };",
                    "$a = @($c.IPv4Address)[0];",
                    "[pscustomobject]@{ index = [int]$c.InterfaceIndex; name = [string]$c.InterfaceAlias; ip = [string]$a.IPAddress; prefix = [int]$a.PrefixLength;",
                    "dhcp = [string](Get-NetIPInterface -InterfaceIndex $c.InterfaceIndex -AddressFamily IPv4).Dhcp } | ConvertTo-Json -Compress");
                PowerShellResult result = await _runner.RunAsync(script, 30000).ConfigureAwait(false);
                JObject o = ParseJsonObject(result.Stdout);
                int index = o["index"]?.Type == JTokenType.Integer ? o["index"].Value<int>() : 0;
                string ip = NetworkAddress.Normalize(o["ip"]?.ToString());
                if (index <= 0 || ip == null)
                {
                    return null;
                }
                // The prefix defaults to 24 when it is not an integer, and dhcp is true only for
                // "Enabled", ignoring case.
                return new WiredAdapter(
                    index,
                    o["name"]?.ToString() ?? string.Empty,
                    ip,
                    o["prefix"]?.Type == JTokenType.Integer ? o["prefix"].Value<int>() : 24,
                    string.Equals(o["dhcp"]?.ToString(), "Enabled", StringComparison.OrdinalIgnoreCase));
            }
            catch (CommandException)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds the address with -SkipAsSource in the ActiveStore only, so it is not written to the
        /// persistent store. prefixLength is clamped to 8–30 and spliced into the script as text.
        /// Example: 32 becomes 30 and 4 becomes 8.
        /// </summary>
        public async Task AddTemporaryAddressAsync(int interfaceIndex, string address, int prefixLength)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            await StandaloneSettingAsync(
                "$i = [int]$env:SUPPORT_ARG; $ip = $env:SUPPORT_ARG2; if (-not (Get-NetIPAddress -InterfaceIndex $i -IPAddress $ip -ErrorAction SilentlyContinue)) { New-NetIPAddress -InterfaceIndex $i -IPAddress $ip -PrefixLength "
                + Math.Max(8, Math.Min(30, prefixLength)).ToString()
                + " -SkipAsSource $true -PolicyStore ActiveStore -ErrorAction Stop | Out-Null }; [pscustomobject]@{ added = $true } | ConvertTo-Json -Compress",
                "Thêm địa chỉ mạng tạm", interfaceIndex.ToString(), address).ConfigureAwait(false);
        }

        /// <summary>
        /// Undoes AddTemporaryAddressAsync. It does not call RequireElevationAsync itself.
        /// </summary>
        public async Task RemoveTemporaryAddressAsync(int interfaceIndex, string address)
        {
            try
            {
                // Removal errors are ignored, so cleanup can run even when the address is already
                // gone.
                await _runner.RunAsync(
                    "Remove-NetIPAddress -InterfaceIndex ([int]$env:SUPPORT_ARG) -IPAddress $env:SUPPORT_ARG2 -Confirm:$false -ErrorAction SilentlyContinue",
                    30000, new Dictionary<string, string> { ["SUPPORT_ARG"] = interfaceIndex.ToString(), ["SUPPORT_ARG2"] = address }).ConfigureAwait(false);
            }
            catch (CommandException)
            {
            }
        }

        /// <summary>
        /// Tests a TCP connect within timeoutMs, 2 s by default. Any exception, such as a refused
        /// connection or an unknown host, gives false.
        /// </summary>
        public static async Task<bool> CanConnectAsync(string host, int port, int timeoutMs = 2000)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    Task connect = client.ConnectAsync(host, port);
                    // On timeout the pending connect is abandoned. Disposing the client closes its
                    // socket.
                    if (await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false) != connect)
                    {
                        return false;
                    }
                    await connect.ConfigureAwait(false);
                    return client.Connected;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets the Spooler to start automatically, starts it, waits 0.8 s and checks the status.
        /// Anything but Running throws SPOOLER_RESTART_FAILED with the status text.
        /// </summary>
        public async Task StartSpoolerAsync()
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            JObject o = await StandaloneSettingAsync(
                "Set-Service -Name Spooler -StartupType Automatic -ErrorAction Stop; Start-Service -Name Spooler -ErrorAction Stop; Start-Sleep -Milliseconds 800; "
                + "[pscustomobject]@{ status = [string](Get-Service -Name Spooler).Status } | ConvertTo-Json -Compress",
                "Bật dịch vụ in", "Spooler", null).ConfigureAwait(false);
            if (!string.Equals(o["status"]?.ToString(), "Running", StringComparison.OrdinalIgnoreCase))
            {
                throw new CommandException("Dịch vụ in vẫn chưa chạy (" + o["status"]?.ToString() + "). Thử khởi động lại máy tính.", "SPOOLER_RESTART_FAILED");
            }
        }

        /// <summary>
        /// Runs RestartDeviceScript for the PnP instance id in SUPPORT_ARG. Failures that are
        /// neither timeout nor missing-admin come back through StandaloneSettingAsync as
        /// UNKNOWN_ERROR.
        /// </summary>
        public async Task RestartDeviceAsync(string instanceId)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            await StandaloneSettingAsync(RestartDeviceScript, "Khởi động lại thiết bị USB", instanceId, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Normalises the address, derives a port name from it, makes sure a TCP/IP port with that
        /// name exists, then moves the printer onto it through ChangePrinterPortAsync.
        /// </summary>
        public async Task MovePrinterToAddressAsync(string printerName, string address)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            string normalized = NetworkAddress.Normalize(address)
                ?? throw new CommandException("Địa chỉ IP không hợp lệ: " + address, "PORT_NOT_FOUND");
            string port = NetworkAddress.PortNameFor(normalized);
            await EnsureTcpPortAsync(port, normalized).ConfigureAwait(false);
            await ChangePrinterPortAsync(printerName, port).ConfigureAwait(false);
        }

        /// <summary>
        /// Works like RunSettingAsync, but with a fixed 60 s timeout and a caller-supplied label.
        /// SUPPORT_ARG is added to the dictionary in every case, and the error text is shortened
        /// through WindowsReason.
        /// </summary>
        private async Task<JObject> StandaloneSettingAsync(string script, string label, string arg, string arg2)
        {
            var env = new Dictionary<string, string> { ["SUPPORT_ARG"] = arg };
            if (arg2 != null)
            {
                env["SUPPORT_ARG2"] = arg2;
            }
            try
            {
                PowerShellResult result = await _runner.RunAsync(script, 60000, env).ConfigureAwait(false);
                return ParseJsonObject(result.Stdout);
            }
            catch (CommandException ex)
            {
                if (ex.ErrorCode == "COMMAND_TIMEOUT" || ex.ErrorCode == "ADMIN_PERMISSION_REQUIRED")
                {
                    throw;
                }
                throw new CommandException(label + " chưa được: " + WindowsReason(ex.Message), "UNKNOWN_ERROR");
            }
        }

        /// <summary>
        /// Runs the SerialPorts script and classifies its rows. Any runner failure gives an empty
        /// list.
        /// </summary>
        public async Task<List<SerialDevice>> ListSerialDevicesAsync()
        {
            try
            {
                PowerShellResult result = await _runner.RunAsync(
                    SerialPorts.Script,
                    25000).ConfigureAwait(false);
                return SerialPorts.Classify(ParseJsonArray(result.Stdout));
            }
            catch (CommandException)
            {
                return new List<SerialDevice>();
            }
        }

        /// <summary>
        /// Collects hardware ids, compatible ids and the parent id for present USBPRINT and LPTENUM
        /// devices. A failed parent lookup leaves Parent null for that device only, and any runner
        /// failure gives an empty case-insensitive map.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> ReadPrinterHardwareIdsAsync()
        {
            try
            {
                PowerShellResult result = await _runner.RunAsync(
                    "Get-PnpDevice -PresentOnly | Where-Object { $_.InstanceId -like 'USBPRINT*' -or $_.InstanceId -like 'LPTENUM*' } | ForEach-Object { $parent = $null; try { $parent = (Get-PnpDeviceProperty -InstanceId $_.InstanceId -KeyName DEVPKEY_Device_Parent -ErrorAction Stop).Data } catch { }; [pscustomobject]@{ InstanceId = $_.InstanceId; HardwareID = $_.HardwareID; CompatibleID = $_.CompatibleID; Parent = $parent } } | ConvertTo-Json -Compress -Depth 3",
                    25000).ConfigureAwait(false);
                return StandaloneSetup.HardwareIdsByInstance(ParseJsonArray(result.Stdout));
            }
            catch (CommandException)
            {
                return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Adds a driver by name. An "already exists" error counts as success. Other errors are
        /// split into DRIVER_NOT_FOUND and DRIVER_INSTALL_FAILED by the wording of the message, and
        /// a timeout keeps its code.
        /// </summary>
        public async Task<JObject> InstallPrinterDriverAsync(string model)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            try
            {
                PowerShellResult result = await _runner.RunAsync(
                    InstallDriverScript, CommandRegistry.TimeoutMs("INSTALL_PRINTER_DRIVER") - 10000,
                    new Dictionary<string, string> { ["SUPPORT_ARG"] = model }).ConfigureAwait(false);
                return InstallDriverOutcome(model, result.Stdout);
            }
            catch (CommandException ex)
            {
                if (ex.ErrorCode == "COMMAND_TIMEOUT")
                {
                    throw;
                }
                if (LooksAlreadyPresent(ex.Message))
                {
                    return new JObject { ["installed"] = true, ["model"] = model, ["alreadyPresent"] = true };
                }
                bool missing = LooksMissing(ex.Message);
                string reason = WindowsReason(ex.Message);
                throw new CommandException(
                    (missing ? "Không tìm thấy gói driver '" + model + "' trong kho driver của Windows." : "Cài driver máy in '" + model + "' thất bại.")
                    + (reason.Length > 0 ? " Windows báo: " + reason : string.Empty),
                    missing ? "DRIVER_NOT_FOUND" : "DRIVER_INSTALL_FAILED");
            }
        }

        /// <summary>Rút câu lỗi có ích đầu tiên của PowerShell, bỏ phần vị trí dòng và tên lệnh.</summary>
        public static string WindowsReason(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return string.Empty;
            }
            // Example: "Lệnh thất bại (x): Add-Printer : The port is in use" followed by an "At
            // line:" line gives "The port is in use".
            string text = message;
            int cut = text.IndexOf("): ", StringComparison.Ordinal);
            if (text.StartsWith("Lệnh thất bại", StringComparison.Ordinal) && cut >= 0)
            {
                text = text.Substring(cut + 3);
            }
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Location lines starting with "At line:" and caret lines starting with '+' are
                // skipped, as are blank lines.
                if (line.Length == 0 || line.StartsWith("At line:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("+", StringComparison.Ordinal))
                {
                    continue;
                }
                int colon = line.IndexOf(" : ", StringComparison.Ordinal);
                // A "Command : " prefix is dropped only when it is under 40 characters and has no
                // space, so ordinary sentences that contain " : " are kept whole.
                if (colon > 0 && colon < 40 && line.Substring(0, colon).IndexOf(' ') < 0)
                {
                    line = line.Substring(colon + 3).Trim();
                }
                // Only the first remaining line is returned, cut to 240 characters plus an
                // ellipsis.
                return line.Length > 240 ? line.Substring(0, 240) + "…" : line;
            }
            return string.Empty;
        }

        private async Task<bool> EnsureTcpPortAsync(string portName, string address)
        {
            try
            {
                await _runner.RunAsync("Get-PrinterPort -Name $env:SUPPORT_ARG -ErrorAction Stop | Out-Null", 10000,
                    new Dictionary<string, string> { ["SUPPORT_ARG"] = portName }).ConfigureAwait(false);
                // Returns false when the port already exists, and true only when it was created
                // here.
                return false;
            }
            catch (CommandException)
            {
            }
            try
            {
                // A creation failure becomes PORT_NOT_FOUND with the address in the message. The
                // lookup failure that led here is discarded.
                await _runner.RunAsync("Add-PrinterPort -Name $env:SUPPORT_ARG -PrinterHostAddress $env:SUPPORT_ARG2 -ErrorAction Stop", 20000,
                    new Dictionary<string, string> { ["SUPPORT_ARG"] = portName, ["SUPPORT_ARG2"] = address }).ConfigureAwait(false);
                return true;
            }
            catch (CommandException ex)
            {
                throw new CommandException("Không tạo được cổng in cho địa chỉ " + address + ": " + ex.Message, "PORT_NOT_FOUND");
            }
        }

        /// <summary>
        /// Adds a queue on an existing or newly created port. A blank portAddress skips port
        /// creation, and an address that does not normalise throws before anything changes. With a
        /// driver name, the driver is added if needed and must then exist. Without one, Add-Printer
        /// runs with no -DriverName.
        /// </summary>
        public async Task<JObject> AddPrinterAsync(string printerName, string portName, string driverName, string portAddress = null)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            bool portCreated = false;
            if (portAddress != null && portAddress.Trim().Length > 0)
            {
                string address = NetworkAddress.Normalize(portAddress);
                if (address == null)
                {
                    throw new CommandException("Địa chỉ máy in phải là địa chỉ IPv4, ví dụ 192.168.1.42.", "PORT_NOT_FOUND");
                }
                portCreated = await EnsureTcpPortAsync(portName, address).ConfigureAwait(false);
            }
            // A port is required even when one was just created, so a failed creation is caught
            // before Add-Printer runs.
            await AssertPortExistsAsync(portName).ConfigureAwait(false);

            var environment = new Dictionary<string, string> { ["SUPPORT_ARG"] = printerName, ["SUPPORT_ARG2"] = portName };
            string script;
            if (driverName != null && driverName.Length > 0)
            {
                await EnsurePrinterDriverAsync(driverName).ConfigureAwait(false);
                await AssertDriverInstalledAsync(driverName).ConfigureAwait(false);
                environment["SUPPORT_ARG3"] = driverName;
                script = "Add-Printer -Name $env:SUPPORT_ARG -PortName $env:SUPPORT_ARG2 -DriverName $env:SUPPORT_ARG3 -ErrorAction Stop";
            }
            else
            {
                script = "Add-Printer -Name $env:SUPPORT_ARG -PortName $env:SUPPORT_ARG2 -ErrorAction Stop";
            }
            try
            {
                await _runner.RunAsync(script, CommandRegistry.TimeoutMs("ADD_PRINTER") - 10000, environment).ConfigureAwait(false);
                return new JObject
                {
                    ["added"] = true,
                    ["printer"] = printerName,
                    ["port"] = portName,
                    ["portCreated"] = portCreated,
                    ["driver"] = driverName == null ? JValue.CreateNull() : new JValue(driverName),
                };
            }
            catch (CommandException ex)
            {
                if (ex.ErrorCode == "COMMAND_TIMEOUT")
                {
                    throw;
                }
                // An "already exists" error counts as success, so repeated requests stay
                // idempotent.
                if (LooksAlreadyPresent(ex.Message))
                {
                    // The already-present reply omits portCreated and driver, unlike the success
                    // reply above.
                    return new JObject { ["added"] = true, ["alreadyPresent"] = true, ["printer"] = printerName, ["port"] = portName };
                }
                throw new CommandException("Không thêm được máy in '" + printerName + "': " + ex.Message, "UNKNOWN_ERROR");
            }
        }

        /// <summary>
        /// Accepts only absolute http or https URLs whose host NetworkAddress.Normalize accepts.
        /// Anything else fails with PORT_NOT_FOUND before a script runs.
        /// </summary>
        public async Task<JObject> AddIppPrinterAsync(string printerName, string ippUrl)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            if (!Uri.TryCreate(ippUrl, UriKind.Absolute, out Uri uri)
                || (uri.Scheme != "http" && uri.Scheme != "https")
                || NetworkAddress.Normalize(uri.Host) == null)
            {
                throw new CommandException("Địa chỉ IPP không hợp lệ: " + ippUrl, "PORT_NOT_FOUND");
            }
            var env = new Dictionary<string, string> { ["SUPPORT_ARG"] = printerName, ["SUPPORT_ARG2"] = ippUrl };
            try
            {
                // A queue that already has the name is kept as it is, and its driver and port are
                // read back either way.
                PowerShellResult result = await _runner.RunAsync(
                    "if (-not (Get-Printer -Name $env:SUPPORT_ARG -ErrorAction SilentlyContinue)) { Add-Printer -Name $env:SUPPORT_ARG -IppURL $env:SUPPORT_ARG2 -ErrorAction Stop }; "
                    + "$p = Get-Printer -Name $env:SUPPORT_ARG -ErrorAction Stop; [pscustomobject]@{ driver = [string]$p.DriverName; port = [string]$p.PortName } | ConvertTo-Json -Compress",
                    CommandRegistry.TimeoutMs("ADD_PRINTER") - 10000, env).ConfigureAwait(false);
                JObject o = ParseJsonObject(result.Stdout);
                return new JObject
                {
                    ["added"] = true,
                    ["printer"] = printerName,
                    ["driver"] = o["driver"]?.ToString() ?? string.Empty,
                    ["port"] = o["port"]?.ToString() ?? string.Empty,
                };
            }
            catch (CommandException ex)
            {
                if (ex.ErrorCode == "COMMAND_TIMEOUT")
                {
                    throw;
                }
                throw new CommandException("Không thêm được máy in '" + printerName + "' qua IPP: " + ex.Message, "UNKNOWN_ERROR");
            }
        }

        /// <summary>
        /// Looks up the current port first. A printer that is not found, or has an empty port name,
        /// gives PRINTER_NOT_FOUND.
        /// </summary>
        public async Task<JObject> ChangePrinterPortAsync(string printerName, string portName)
        {
            await _runner.RequireElevationAsync().ConfigureAwait(false);
            string previous = await GetPrinterPortNameAsync(printerName).ConfigureAwait(false);
            if (previous == null)
            {
                throw new CommandException("Không tìm thấy máy in '" + printerName + "' trên máy.", "PRINTER_NOT_FOUND");
            }
            // The port name is compared with case sensitivity, so a change in case only still
            // calls Set-Printer.
            if (string.Equals(previous, portName, StringComparison.Ordinal))
            {
                return new JObject { ["changed"] = false, ["alreadyOnPort"] = true, ["printer"] = printerName, ["port"] = portName };
            }
            // The target port must already exist, because this method never creates it.
            await AssertPortExistsAsync(portName).ConfigureAwait(false);
            try
            {
                await _runner.RunAsync("Set-Printer -Name $env:SUPPORT_ARG -PortName $env:SUPPORT_ARG2 -ErrorAction Stop",
                    CommandRegistry.TimeoutMs("CHANGE_PRINTER_PORT") - 10000,
                    new Dictionary<string, string> { ["SUPPORT_ARG"] = printerName, ["SUPPORT_ARG2"] = portName }).ConfigureAwait(false);
                return new JObject { ["changed"] = true, ["printer"] = printerName, ["previousPort"] = previous, ["port"] = portName };
            }
            catch (CommandException ex)
            {
                if (ex.ErrorCode == "COMMAND_TIMEOUT")
                {
                    throw;
                }
                throw new CommandException("Không đổi được cổng cho máy in '" + printerName + "': " + ex.Message, "UNKNOWN_ERROR");
            }
        }

        /// <summary>Dò máy in hoá đơn qua cổng COM (lệnh trạng thái ESC/POS) và trên mạng LAN cùng lúc.</summary>
        public async Task<JObject> DiscoverPosPrintersAsync(CancellationToken cancellationToken = default)
        {
            // tookMs covers both scans together and is measured in UTC.
            DateTime started = DateTime.UtcNow;
            // The COM scan runs on the pool while the LAN scan runs in parallel. A COM failure
            // gives an empty list and never cancels the LAN result.
            Task<JArray> comTask = Task.Run<JArray>(async () =>
            {
                try
                {
                    // The 60 s COM probe passes the cancellation token to the runner, and any
                    // CommandException turns into an empty list.
                    PowerShellResult result = await _runner.RunAsync(PosPrinterScan.ComProbeScript, 60000, null, cancellationToken).ConfigureAwait(false);
                    return PosPrinterScan.ReadComRows(ParseJsonArray(result.Stdout));
                }
                catch (CommandException)
                {
                    return new JArray();
                }
            });
            Task<JObject> lanTask = PosPrinterScan.ScanNetworkAsync(cancellationToken);
            // WhenAll finishes when both scans are done. An exception from the LAN scan propagates
            // from here, while COM errors were already turned into an empty list.
            await Task.WhenAll(comTask, lanTask).ConfigureAwait(false);
            JObject lan = await lanTask.ConfigureAwait(false);
            JArray com = await comTask.ConfigureAwait(false);
            // lan and subnets are copied from the LAN scan's printers and subnets fields as they
            // are.
            return new JObject
            {
                ["com"] = com,
                ["lan"] = lan["printers"],
                ["subnets"] = lan["subnets"],
                ["tookMs"] = (int)(DateTime.UtcNow - started).TotalMilliseconds,
            };
        }

        /// <summary>
        /// Rescans hardware, then runs six lookups in parallel: USB devices, network printers, the
        /// driver store, existing queues, printer ports and a 3 s WS-Discovery probe. It merges
        /// them into one candidate list of USB devices not yet installed, network printers, and LAN
        /// finds that PrinterInventory turns into candidates. Existing queues and ports feed the
        /// filters and the free USB port lists.
        /// </summary>
        public async Task<JObject> DiscoverPrintersAsync()
        {
            // The rescan finishes before any of the parallel lookups starts.
            await RescanHardwareAsync().ConfigureAwait(false);
            Task<JArray> usbTask = DiscoverUsbDevicesAsync();
            Task<JArray> networkTask = DiscoverNetworkPrintersAsync();
            Task<JArray> storeTask = DiscoverDriverStoreAsync();
            Task<JObject> existingTask = DetectPrintersAsync();
            Task<JArray> portsTask = DiscoverPrinterPortsAsync();
            Task<List<WsDiscovery.Found>> lanTask = WsDiscovery.DiscoverAsync(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
            await Task.WhenAll(usbTask, networkTask, storeTask, existingTask, portsTask, lanTask).ConfigureAwait(false);

            JArray usb = await usbTask.ConfigureAwait(false);
            JArray network = await networkTask.ConfigureAwait(false);
            JArray store = await storeTask.ConfigureAwait(false);
            JObject existing = await existingTask.ConfigureAwait(false);
            JArray ports = await portsTask.ConfigureAwait(false);
            // Candidate names are lower-cased before this set is checked below.
            var installed = PrinterInventory.InstalledQueueNames(existing["printers"]);

            var candidates = new JArray();
            var byName = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            // USB devices are merged by name. A later duplicate only fills in a port when the
            // first entry had none.
            foreach (JToken token in usb)
            {
                if (!(token is JObject device))
                {
                    continue;
                }
                // FriendlyName is preferred and InstanceId is the fallback, both trimmed. A device
                // with neither is skipped.
                string name = FirstNonEmpty(StringField(device, "FriendlyName"), StringField(device, "InstanceId"));
                // Devices whose name already matches an installed queue are skipped, compared in
                // lower case.
                if (name == null || installed.Contains(name.ToLowerInvariant()))
                {
                    continue;
                }
                string instanceId = StringField(device, "InstanceId");
                // Example: an instance id ending in "&USB001" gives port USB001. An id without
                // such an ending leaves the port null and needsPort true.
                string port = UsbPortFromInstanceId(instanceId);
                if (byName.TryGetValue(name, out JObject seen))
                {
                    if (port != null && seen["portName"]?.Type != JTokenType.String)
                    {
                        seen["portName"] = port;
                        seen["needsPort"] = false;
                        seen["instanceId"] = instanceId == null ? JValue.CreateNull() : new JValue(instanceId);
                    }
                    continue;
                }
                string status = StringField(device, "Status");
                var candidate = new JObject
                {
                    ["source"] = "usb",
                    ["name"] = name,
                    ["instanceId"] = instanceId == null ? JValue.CreateNull() : new JValue(instanceId),
                    ["status"] = status == null ? JValue.CreateNull() : new JValue(status),
                    ["portName"] = port == null ? JValue.CreateNull() : new JValue(port),
                    ["needsPort"] = port == null,
                    ["driverMatches"] = DriverMatcher.ToJson(DriverMatcher.Match(name, instanceId ?? string.Empty, store)),
                };
                // byName ignores case, so two devices whose names differ only in case merge into
                // one candidate.
                byName[name] = candidate;
                candidates.Add(candidate);
            }

            foreach (JToken token in network)
            {
                if (!(token is JObject printer))
                {
                    continue;
                }
                // Network printers with a blank name are skipped.
                string name = (StringField(printer, "Name") ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                string driver = StringField(printer, "DriverName") ?? string.Empty;
                string port = StringField(printer, "PortName");
                string share = StringField(printer, "ShareName");
                var candidate = new JObject
                {
                    ["source"] = "network",
                    ["name"] = name,
                    ["portName"] = port == null ? JValue.CreateNull() : new JValue(port),
                    ["shareName"] = share == null ? JValue.CreateNull() : new JValue(share),
                };
                // A network printer that already has a driver is always listed, even if it is
                // installed. Its driver is reported as already bound.
                if (driver.Length > 0)
                {
                    candidate["driverMatches"] = new JArray();
                    candidate["driverAlreadyBound"] = driver;
                    candidates.Add(candidate);
                }
                else if (!installed.Contains(name.ToLowerInvariant()))
                {
                    candidate["needsPort"] = false;
                    candidate["driverMatches"] = DriverMatcher.ToJson(DriverMatcher.Match(name, string.Empty, store));
                    candidates.Add(candidate);
                }
            }

            // LanCandidate returns null for finds it does not turn into a candidate, and those are
            // dropped.
            foreach (WsDiscovery.Found found in await lanTask.ConfigureAwait(false))
            {
                JObject candidate = PrinterInventory.LanCandidate(found, existing["printers"], ports, store);
                if (candidate != null)
                {
                    candidates.Add(candidate);
                }
            }

            // The driverStore list is capped at 200 names, while driverStoreSize counts every
            // entry the store lookup returned.
            return new JObject
            {
                ["usb"] = usb,
                ["network"] = network,
                ["candidates"] = candidates,
                ["driverStoreSize"] = store.Count,
                ["driverStore"] = new JArray(store.OfType<JObject>()
                    .Select(driver => StringField(driver, "Name"))
                    .Where(name => name != null)
                    .Take(200)),
                ["usbPortsFree"] = new JArray(PrinterInventory.FreeUsbPorts(ports, existing["printers"])),
                ["usbPortsFreeDetail"] = PrinterInventory.FreeUsbPortDetails(ports, existing["printers"]),
            };
        }

        /// <summary>
        /// Runs pnputil /scan-devices with a 20 s limit and ignores any failure.
        /// </summary>
        private async Task RescanHardwareAsync()
        {
            try
            {
                await _runner.RunAsync("pnputil /scan-devices | Out-Null", 20000).ConfigureAwait(false);
            }
            catch (CommandException)
            {
            }
        }

        /// <summary>
        /// Lists every printer port with name and description. A failure gives an empty array.
        /// </summary>
        private async Task<JArray> DiscoverPrinterPortsAsync()
        {
            try
            {
                PowerShellResult result = await _runner.RunAsync("Get-PrinterPort | Select-Object Name, Description | ConvertTo-Json -Compress", 20000).ConfigureAwait(false);
                return ParseJsonArray(result.Stdout);
            }
            catch (CommandException)
            {
                return new JArray();
            }
        }

        /// <summary>
        /// Takes every present PnP device and keeps those that PrinterInventory.IsLikelyPrinter
        /// accepts from class, friendly name and instance id. A failure gives an empty array.
        /// </summary>
        private async Task<JArray> DiscoverUsbDevicesAsync()
        {
            try
            {
                PowerShellResult result = await _runner.RunAsync(
                    "Get-PnpDevice -PresentOnly | Select-Object FriendlyName, InstanceId, Class, Status | ConvertTo-Json -Compress", 25000).ConfigureAwait(false);
                var devices = new JArray();
                foreach (JToken token in ParseJsonArray(result.Stdout))
                {
                    if (token is JObject device
                        && PrinterInventory.IsLikelyPrinter(StringField(device, "Class"), StringField(device, "FriendlyName"), StringField(device, "InstanceId")))
                    {
                        devices.Add(device);
                    }
                }
                return devices;
            }
            catch (CommandException)
            {
                return new JArray();
            }
        }

        /// <summary>
        /// Lists Win32_Printer entries with the Network flag set. A failure gives an empty array.
        /// </summary>
        private async Task<JArray> DiscoverNetworkPrintersAsync()
        {
            try
            {
                PowerShellResult result = await _runner.RunAsync(
                    "Get-CimInstance Win32_Printer | Where-Object { $_.Network } | Select-Object Name, DriverName, PortName, ShareName | ConvertTo-Json -Compress", 25000).ConfigureAwait(false);
                return ParseJsonArray(result.Stdout);
            }
            catch (CommandException)
            {
                return new JArray();
            }
        }

        /// <summary>
        /// Lists installed printer drivers with manufacturer and environment, skipping entries
        /// without a non-empty string name.
        /// </summary>
        private async Task<JArray> DiscoverDriverStoreAsync()
        {
            try
            {
                PowerShellResult result = await _runner.RunAsync(
                    "Get-PrinterDriver | Select-Object Name, Manufacturer, PrinterEnvironment | ConvertTo-Json -Compress", 20000).ConfigureAwait(false);
                var drivers = new JArray();
                foreach (JToken token in ParseJsonArray(result.Stdout))
                {
                    if (token is JObject driver)
                    {
                        string name = StringField(driver, "Name");
                        if (name != null && name.Length > 0)
                        {
                            drivers.Add(driver);
                        }
                    }
                }
                return drivers;
            }
            catch (CommandException)
            {
                return new JArray();
            }
        }

        /// <summary>Ngày Windows lần đầu cài từng máy in USB, theo cổng USBxxx.</summary>
        public async Task<Dictionary<string, DateTime>> ReadUsbPrinterInstallDatesAsync()
        {
            // Keys are compared without case, and a failed query leaves the map empty.
            var dates = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The script writes each first-install date as a round-trip UTC string and skips
                // devices that have none.
                PowerShellResult result = await _runner.RunAsync(
                    "ConvertTo-Json -Compress -InputObject @(Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.InstanceId -like 'USBPRINT\\*' } | ForEach-Object { $d = (Get-PnpDeviceProperty -InstanceId $_.InstanceId -KeyName DEVPKEY_Device_FirstInstallDate -ErrorAction SilentlyContinue).Data; if ($d) { [pscustomobject]@{ id = $_.InstanceId; first = ([datetime]$d).ToUniversalTime().ToString('o') } } })",
                    20000).ConfigureAwait(false);
                foreach (JObject row in ParseJsonArray(result.Stdout).OfType<JObject>())
                {
                    string port = UsbPortFromInstanceId(row["id"]?.ToString());
                    if (port == null)
                    {
                        continue;
                    }
                    if (DateTime.TryParse(row["first"]?.ToString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime first))
                    {
                        // Keys are upper-cased, so lookups match the port names returned by
                        // UsbPortFromInstanceId.
                        dates[port.ToUpperInvariant()] = first;
                    }
                }
            }
            catch (CommandException)
            {
            }
            return dates;
        }

        /// <summary>
        /// Returns null for a null or empty id, or when the id does not end in the USB port
        /// pattern. Example: an id ending in "\USB1234" gives null, because only 1 to 3 digits may
        /// follow USB.
        /// </summary>
        internal static string UsbPortFromInstanceId(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                return null;
            }
            // The port must be USB plus 1 to 3 digits at the end of the id, after the start, '&'
            // or '\'. Example: "USBPRINT\\X\\7&1A&0&USB001" gives "USB001".
            Match match = Regex.Match(instanceId, "(?:^|[&\\\\])(USB\\d{1,3})$", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
        }

        /// <summary>
        /// Returns the first value with non-whitespace content, trimmed, or null when there is
        /// none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (value != null && value.Trim().Length > 0)
                {
                    return value.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Only JObject entries with a string Name are compared, and the match ignores case.
        /// </summary>
        private static JObject FindPrinter(JArray printers, string printerName)
        {
            if (printerName == null || printerName.Length == 0)
            {
                return null;
            }
            foreach (JToken token in printers)
            {
                if (token is JObject printer)
                {
                    string name = StringField(printer, "Name");
                    if (name != null && string.Equals(name, printerName, StringComparison.OrdinalIgnoreCase))
                    {
                        return printer;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first printer whose DriverName is a non-empty string, or null.
        /// </summary>
        private static JObject FirstWithDriver(JArray printers)
        {
            foreach (JToken token in printers)
            {
                if (token is JObject printer)
                {
                    string driver = StringField(printer, "DriverName");
                    if (driver != null && driver.Length > 0)
                    {
                        return printer;
                    }
                }
            }
            return null;
        }

        private static JObject FirstObject(JArray printers)
        {
            foreach (JToken token in printers)
            {
                if (token is JObject printer)
                {
                    return printer;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a field only when it is a JSON string. Numbers, booleans and nulls give null, so
        /// callers never get the text of a number.
        /// </summary>
        private static string StringField(JObject source, string name)
        {
            if (source == null)
            {
                return null;
            }
            JToken value = source[name];
            if (value == null || value.Type != JTokenType.String)
            {
                return null;
            }
            return value.Value<string>();
        }

        /// <summary>
        /// Matches "already exists" in English or its Vietnamese wording, ignoring case. Null or
        /// empty text gives false.
        /// </summary>
        internal static bool LooksAlreadyPresent(string detail)
        {
            if (string.IsNullOrEmpty(detail))
            {
                return false;
            }
            return detail.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0
                || detail.IndexOf("đã tồn tại", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches common not-found wordings in English or Vietnamese, ignoring case, and is used
        /// to choose DRIVER_NOT_FOUND.
        /// </summary>
        internal static bool LooksMissing(string detail)
        {
            if (string.IsNullOrEmpty(detail))
            {
                return false;
            }
            return detail.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0
                || detail.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0
                || detail.IndexOf("cannot find", StringComparison.OrdinalIgnoreCase) >= 0
                || detail.IndexOf("no such", StringComparison.OrdinalIgnoreCase) >= 0
                || detail.IndexOf("không tìm thấy", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Any lookup failure, a timeout included, becomes PORT_NOT_FOUND.
        /// </summary>
        private async Task AssertPortExistsAsync(string portName)
        {
            try
            {
                await _runner.RunAsync("Get-PrinterPort -Name $env:SUPPORT_ARG -ErrorAction Stop | Out-Null", 10000,
                    new Dictionary<string, string> { ["SUPPORT_ARG"] = portName }).ConfigureAwait(false);
            }
            catch (CommandException)
            {
                throw new CommandException("Máy này không có cổng '" + portName + "'. Hãy cắm máy in vào đúng cổng rồi thử lại.", "PORT_NOT_FOUND");
            }
        }

        /// <summary>
        /// Adds the driver if it is missing and ignores every failure, leaving the report to
        /// AssertDriverInstalledAsync.
        /// </summary>
        private async Task EnsurePrinterDriverAsync(string driverName)
        {
            try
            {
                await _runner.RunAsync(
                    "if (-not (Get-PrinterDriver -Name $env:SUPPORT_ARG -ErrorAction SilentlyContinue)) { Add-PrinterDriver -Name $env:SUPPORT_ARG -ErrorAction Stop }",
                    60000, new Dictionary<string, string> { ["SUPPORT_ARG"] = driverName }).ConfigureAwait(false);
            }
            catch (CommandException)
            {
            }
        }

        /// <summary>
        /// On failure, lists up to 12 installed driver names in the DRIVER_NOT_FOUND message, or
        /// none when that list cannot be read.
        /// </summary>
        private async Task AssertDriverInstalledAsync(string driverName)
        {
            try
            {
                await _runner.RunAsync("Get-PrinterDriver -Name $env:SUPPORT_ARG -ErrorAction Stop | Out-Null", 10000,
                    new Dictionary<string, string> { ["SUPPORT_ARG"] = driverName }).ConfigureAwait(false);
            }
            catch (CommandException)
            {
                string available = await ListDriverStoreNamesAsync().ConfigureAwait(false);
                throw new CommandException(
                    "Chưa cài driver '" + driverName + "' trên máy."
                    + (available.Length > 0 ? " Trong kho driver đang có: " + available : "")
                    + " Hãy cài driver trước, hoặc chọn một driver có trong danh sách trên.",
                    "DRIVER_NOT_FOUND");
            }
        }

        /// <summary>
        /// Returns up to 12 names joined with "; ", cut to 300 characters plus an ellipsis. An
        /// empty result or any failure gives an empty string.
        /// </summary>
        private async Task<string> ListDriverStoreNamesAsync()
        {
            try
            {
                PowerShellResult result = await _runner.RunAsync(
                    "(Get-PrinterDriver -ErrorAction SilentlyContinue | Select-Object -First 12 -ExpandProperty Name) -join '; '", 15000).ConfigureAwait(false);
                string names = (result.Stdout ?? string.Empty).Trim();
                if (names.Length == 0)
                {
                    return string.Empty;
                }
                // The driver list is capped at 12 names and 300 characters for the error message.
                return names.Length <= 300 ? names : names.Substring(0, 300) + "…";
            }
            catch (CommandException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the trimmed port name, or null when the lookup fails or the name is empty.
        /// </summary>
        private async Task<string> GetPrinterPortNameAsync(string printerName)
        {
            try
            {
                PowerShellResult result = await _runner.RunAsync("(Get-Printer -Name $env:SUPPORT_ARG -ErrorAction Stop).PortName", 10000,
                    new Dictionary<string, string> { ["SUPPORT_ARG"] = printerName }).ConfigureAwait(false);
                string port = (result.Stdout ?? string.Empty).Trim();
                // An empty port name or any error counts as printer not found.
                return port.Length == 0 ? null : port;
            }
            catch (CommandException)
            {
                return null;
            }
        }

        /// <summary>
        /// Example: two objects in an array give the first object. A bare number or an empty array
        /// gives an empty object.
        /// </summary>
        internal static JObject ParseJsonObject(string stdout)
        {
            string text = (stdout ?? "").Trim();
            if (text.Length == 0)
            {
                return new JObject();
            }
            try
            {
                JToken token = JToken.Parse(text);
                if (token is JObject obj)
                {
                    return obj;
                }
                // ConvertTo-Json gives an array when a script emits several objects. The first one
                // is used.
                if (token is JArray array && array.Count > 0 && array[0] is JObject first)
                {
                    return first;
                }
                return new JObject();
            }
            catch (JsonException)
            {
                // Output that is not JSON is a hard error. Empty output is an empty object
                // instead.
                throw new CommandException("Máy trả về dữ liệu không đọc được.", "UNKNOWN_ERROR");
            }
        }

        /// <summary>
        /// A bare scalar such as 5 gives an empty array, and empty output gives an empty array too.
        /// </summary>
        internal static JArray ParseJsonArray(string stdout)
        {
            string text = (stdout ?? "").Trim();
            if (text.Length == 0)
            {
                return new JArray();
            }
            try
            {
                JToken token = JToken.Parse(text);
                if (token is JArray array)
                {
                    return array;
                }
                if (token is JObject obj)
                {
                    // A single result comes back as a bare object and is wrapped, so callers
                    // always get an array.
                    return new JArray(obj);
                }
                return new JArray();
            }
            catch (JsonException)
            {
                throw new CommandException("Máy trả về dữ liệu không đọc được.", "UNKNOWN_ERROR");
            }
        }

        /// <summary>
        /// Result of one installer or pnputil run. Finished false means the wait ran out, ExitCode
        /// is -1 when no code was available, and Output carries the pnputil summary, which is null
        /// for vendor installers.
        /// </summary>
        private sealed class InstallerRun
        {
            public InstallerRun(bool finished, int exitCode, string output = null)
            {
                Finished = finished;
                ExitCode = exitCode;
                Output = output;
            }

            public bool Finished { get; }

            public int ExitCode { get; }

            public string Output { get; }
        }
    }
}
