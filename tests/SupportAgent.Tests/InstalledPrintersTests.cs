/*
 * Checks how InstalledPrinters turns printer rows, built by Row with Name, DriverName, PortName,
 * Shared and PrinterStatus, into printers. It also checks the Vietnamese wording for a port name
 * and for a status bitmask.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    public class InstalledPrintersTests
    {
        private static JObject Row(string name, string driver, string port, int status) =>
            new JObject { ["Name"] = name, ["DriverName"] = driver, ["PortName"] = port, ["Shared"] = false, ["PrinterStatus"] = status };

        [Fact]
        public void From_JoinsADualPair_KeepsOtherQueuesApart_AndDropsVirtualOnes()
        {
            // The rows include a virtual PDF queue on PORTPROMPT:, a row with a null name, and two
            // queues sharing driver and port whose names differ in case.
            var rows = new JArray(
                Row("Quầy - In tem", "Xprinter XP-365B", "USB001", 0x10),
                Row("Microsoft Print to PDF", "Microsoft Print To PDF", "PORTPROMPT:", 0),
                Row("Bếp", "XP-80C", "IP_192.168.1.20", 0),
                new JObject { ["Name"] = null, ["PortName"] = "USB009" },
                Row("quầy - In hóa đơn", "Xprinter XP-365B", "USB001", 0x80),
                Row("Kho - In tem", "Xprinter XP-365B", "USB002", 0));

            var printers = InstalledPrinters.From(rows);

            // The PDF and nameless rows are gone. The two USB001 queues become one printer named
            // after the part before " - ", while Kho's lone queue on USB002 keeps its full name.
            Assert.Equal(new[] { "Quầy", "Bếp", "Kho - In tem" }, printers.Select(p => p.Name));
            var pair = printers[0];
            Assert.True(pair.IsDualPair);
            Assert.Equal(new[] { "Quầy - In tem", "quầy - In hóa đơn" }, pair.Queues);
            Assert.Equal(("Quầy - In tem", "quầy - In hóa đơn"), (pair.LabelQueue, pair.ReceiptQueue));
            Assert.Equal(("Xprinter XP-365B", "USB001"), (pair.Driver, pair.Port));
            // Flags of either queue count for the one printer.
            Assert.Equal("ngoại tuyến, hết giấy", pair.StatusText);
            Assert.False(printers[2].IsDualPair);
            Assert.Equal("Kho - In tem", printers[2].MainQueue);
            // Null rows give an empty list.
            Assert.Empty(InstalledPrinters.From(null));
        }

        [Theory]
        [InlineData("USB001", "USB001 (cáp USB)")]
        [InlineData("com3:", "COM3 (cáp COM)")]
        [InlineData("IP_192.168.1.20_1", "IP 192.168.1.20 (mạng LAN)")]
        [InlineData("192.168.1.20", "IP 192.168.1.20 (mạng LAN)")]
        [InlineData("IP_printer01", "printer01 (mạng LAN)")]
        [InlineData("WSD-5f1c2a9e-0b7d-4c1e-9a55-1d2e3f4a5b6c", "WSD (mạng LAN)")]
        [InlineData("FILE:", "FILE: (in ra tệp)")]
        [InlineData("LPT1:", "LPT1:")]
        [InlineData("", "không rõ cổng")]
        public void PortText_NamesThePortAndHowItIsReached(string port, string expected)
        {
            // USB and COM names are upper-cased without the colon, and IP_ and a trailing _1 are
            // removed. A bare address is recognised, a WSD id is shortened, an unknown LPT1:
            // passes through as is, and empty gets its own wording.
            Assert.Equal(expected, InstalledPrinters.PortText(port));
        }

        [Theory]
        [InlineData(0, "sẵn sàng")]
        [InlineData(0x10 | 0x400000 | 0x400, "đang mở nắp, hết giấy, đang in")]
        [InlineData(0x02000000, "mã trạng thái 33554432")]
        public void StatusText_WordsTheFlags_MostPressingFirst(int status, string expected)
        {
            // Flags are ordered by urgency, not bit value: 0x400000 comes before 0x10, which comes
            // before 0x400. A flag with no wording falls back to its decimal value, 0x02000000 =
            // 33554432.
            Assert.Equal(expected, InstalledPrinters.StatusText(status));
        }
    }
}
