using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// Turns the Get-Printer rows of DetectPrintersAsync into the printers the customer sees, and
    /// words a queue's port and status for them.
    /// </summary>
    public static class InstalledPrinters
    {
        // "IP_10.0.0.42", "IP_10.0.0.42_1" or a bare "10.0.0.42": a Standard TCP/IP port.
        // The suffix PrintSetup.DualQueueNames puts on the label queue of a pair.
        private const string LabelSuffix = " - In tem";

        private static readonly Regex IpPort = new Regex(@"^(?:IP_)?(\d{1,3}(?:\.\d{1,3}){3})(?:_\d+)?$", RegexOptions.IgnoreCase);
        private static readonly Regex UsbPort = new Regex(@"^USB\d+$", RegexOptions.IgnoreCase);
        private static readonly Regex ComPort = new Regex(@"^COM\d+:?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Win32 PRINTER_STATUS bits, most pressing first, so the status line leads with what
        /// stops printing.
        /// </summary>
        private static readonly (int Bit, string Key, string Text)[] StatusBits =
        {
            (0x00000080, "core.status-offline", "ngoại tuyến"),
            (0x00000002, "core.status-error", "báo lỗi"),
            (0x00400000, "core.status-door-open", "đang mở nắp"),
            (0x00000008, "core.status-paper-jam", "kẹt giấy"),
            (0x00000010, "core.status-paper-out", "hết giấy"),
            (0x00000040, "core.status-paper-problem", "lỗi giấy"),
            (0x00040000, "core.status-no-toner", "hết mực"),
            (0x00100000, "core.status-user-intervention", "cần người xử lý tại máy"),
            (0x00200000, "core.status-out-of-memory", "hết bộ nhớ"),
            (0x00000800, "core.status-output-bin-full", "khay giấy ra đầy"),
            (0x00001000, "core.status-not-available", "không sẵn sàng"),
            (0x00080000, "core.status-page-punt", "không in được trang hiện tại"),
            (0x00000001, "core.status-paused", "đang tạm dừng"),
            (0x00000004, "core.status-pending-deletion", "đang bị xoá"),
            (0x00000020, "core.status-manual-feed", "chờ nạp giấy bằng tay"),
            (0x00020000, "core.status-toner-low", "sắp hết mực"),
            (0x00800000, "core.status-server-unknown", "không rõ tình trạng máy chủ in"),
            (0x01000000, "core.status-power-save", "đang tiết kiệm điện"),
            (0x00010000, "core.status-warming-up", "đang làm nóng"),
            (0x00008000, "core.status-initializing", "đang khởi động"),
            (0x00000400, "core.status-printing", "đang in"),
            (0x00004000, "core.status-processing", "đang xử lý"),
            (0x00000200, "core.status-busy", "đang bận"),
            (0x00002000, "core.status-waiting", "đang chờ"),
            (0x00000100, "core.status-io-active", "đang nhận dữ liệu"),
        };

        /// <summary>
        /// One printer per queue, except that the two queues of a dual pair made by the setup
        /// ("X - In tem" and "X - In hóa đơn") become one printer named X. Virtual queues (PDF,
        /// XPS, OneNote, Fax) are left out: they are no printer to set up or fix, and leaving them
        /// out is what lets a PC with no real printer reach the "nothing found" screen.
        /// </summary>
        public static List<InstalledPrinter> From(JToken printers)
        {
            var rows = new List<(string Name, string Driver, string Port, int Status)>();
            foreach (var row in (printers as JArray ?? new JArray()).OfType<JObject>())
            {
                // The name is kept as Windows spells it, because later commands address the queue by it.
                var name = Text(row["Name"]);
                // PrintSetup.ShouldTakeDefault is true for a blank or virtual queue name.
                if (PrintSetup.ShouldTakeDefault(name)) continue;
                var status = row["PrinterStatus"]?.Type == JTokenType.Integer ? row["PrinterStatus"].Value<int>() : 0;
                rows.Add((name, Text(row["DriverName"]), Text(row["PortName"]), status));
            }

            var byName = new Dictionary<string, (string Name, string Driver, string Port, int Status)>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                if (!byName.ContainsKey(row.Name)) byName[row.Name] = row;
            }

            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<InstalledPrinter>();
            foreach (var row in rows)
            {
                if (!taken.Add(row.Name)) continue;
                var (labelName, receiptName) = PrintSetup.DualQueueNames(row.Name);
                var isHalf = string.Equals(row.Name, labelName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(row.Name, receiptName, StringComparison.OrdinalIgnoreCase);
                // A half whose partner is gone stays a printer of its own, with no label or
                // receipt role.
                if (isHalf && byName.TryGetValue(labelName, out var label) && byName.TryGetValue(receiptName, out var receipt))
                {
                    taken.Add(label.Name);
                    taken.Add(receipt.Name);
                    // Both queues print to the same printer through the same driver and port, so
                    // the label queue speaks for the pair and either queue's flags count.
                    var baseName = label.Name.Substring(0, label.Name.Length - LabelSuffix.Length);
                    result.Add(new InstalledPrinter(baseName, label.Driver, label.Port, label.Status | receipt.Status,
                        new List<string> { label.Name, receipt.Name }, label.Name, receipt.Name));
                    continue;
                }
                result.Add(new InstalledPrinter(row.Name, row.Driver, row.Port, row.Status, new List<string> { row.Name }, null, null));
            }
            return result;
        }

        /// <summary>
        /// The port as the customer knows it: the port name, then how the printer is reached. The
        /// text is read after "cổng " in the setup's messages, so it starts with the name.
        /// </summary>
        public static string PortText(string port)
        {
            var name = (port ?? string.Empty).Trim();
            if (name.Length == 0) return CoreText.T("core.port-unknown", "không rõ cổng");
            if (UsbPort.IsMatch(name)) return CoreText.F("core.port-usb", "{0} (cáp USB)", name.ToUpperInvariant());
            if (ComPort.IsMatch(name)) return CoreText.F("core.port-com", "{0} (cáp COM)", name.TrimEnd(':').ToUpperInvariant());
            var ip = IpPort.Match(name);
            if (ip.Success) return CoreText.F("core.port-ip", "IP {0} (mạng LAN)", ip.Groups[1].Value);
            if (name.StartsWith("IP_", StringComparison.OrdinalIgnoreCase)) return CoreText.F("core.port-host", "{0} (mạng LAN)", name.Substring(3));
            if (name.StartsWith("WSD-", StringComparison.OrdinalIgnoreCase)) return CoreText.T("core.port-wsd", "WSD (mạng LAN)");
            if (name.Equals("FILE:", StringComparison.OrdinalIgnoreCase) || name.Equals("PORTPROMPT:", StringComparison.OrdinalIgnoreCase))
                return CoreText.F("core.port-file", "{0} (in ra tệp)", name.ToUpperInvariant());
            return name;
        }

        /// <summary>
        /// The queue's Win32 status flags in words, joined by commas; 0 reads as ready. A value
        /// made only of bits outside the Win32 list shows as its number.
        /// </summary>
        public static string StatusText(int status)
        {
            if (status == 0) return CoreText.T("core.status-ready", "sẵn sàng");
            var known = StatusBits.Where(b => (status & b.Bit) != 0).Select(b => CoreText.T(b.Key, b.Text)).ToList();
            return known.Count > 0
                ? string.Join(", ", known)
                : CoreText.F("core.status-code", "mã trạng thái {0}", status);
        }

        private static string Text(JToken value) =>
            value != null && value.Type == JTokenType.String ? (string)value : string.Empty;
    }
}
