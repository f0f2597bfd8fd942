/*
 * Tests that a compact JSON health report, parsed by HealthFacts.Parse, leads
 * PrinterDoctor.Diagnose to the expected finding codes and targets for each installed printer. A
 * test can add its own probe results to the parsed facts (reachability, LAN printers) before
 * diagnosing. Parse is also checked against the shapes ConvertTo-Json produces: a lone row as a
 * bare object, numbers as strings, and null or missing lists. A name-to-radio map passed to Parse
 * lets Bluetooth queues be matched to paired serial ports.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    public class PrinterHealthTests
    {
        // One line of what PrinterDoctor.Script prints (ConvertTo-Json -Compress) on a shop PC.
        private const string Report =
            "{\"queues\":[{\"name\":\"Bếp\",\"port\":\"USB001\",\"driver\":\"XP-80\",\"status\":0,\"workOffline\":false,\"jobs\":3,\"jobErrors\":1,\"oldestJobMinutes\":7},"
            + "{\"name\":\"Quầy\",\"port\":\"IP_192.168.1.50\",\"driver\":\"EPSON TM-T82 Receipt\",\"status\":128,\"workOffline\":true,\"jobs\":0,\"jobErrors\":0,\"oldestJobMinutes\":0}],"
            + "\"devices\":[{\"id\":\"USBPRINT\\\\XP-80\\\\7&1A2B3C&0&USB001\",\"name\":\"XP-80\",\"present\":true,\"problem\":10}],"
            + "\"usbProblems\":[],\"drivers\":[\"XP-80\"],"
            + "\"ports\":[{\"name\":\"USB001\",\"host\":\"\",\"number\":0,\"wsdHost\":null,\"wsdNumber\":0},"
            + "{\"name\":\"IP_192.168.1.50\",\"host\":\"192.168.1.50\",\"number\":9100,\"wsdHost\":null,\"wsdNumber\":0}],"
            + "\"btPorts\":[],\"spooler\":{\"status\":\"Running\",\"startType\":\"Automatic\"}}";

        /// <summary>
        /// Builds an installed printer whose only alias is its own queue name, with zero and null
        /// for every other field.
        /// </summary>
        private static InstalledPrinter Printer(string name, string driver, string port) =>
            new InstalledPrinter(name, driver, port, 0, new[] { name }, null, null);

        /// <summary>
        /// A null map becomes an empty dictionary, so Parse always receives a map.
        /// </summary>
        private static HealthFacts Parse(string json, Dictionary<string, string> bluetoothQueues = null) =>
            HealthFacts.Parse(JObject.Parse(json), bluetoothQueues ?? new Dictionary<string, string>());

        /// <summary>
        /// Keeps only the finding codes, in the order Diagnose returns them.
        /// </summary>
        private static string[] Codes(InstalledPrinter printer, HealthFacts facts) =>
            PrinterDoctor.Diagnose(printer, facts).Select(f => f.Code).ToArray();

        [Fact]
        public void Diagnose_ReadsTheHealthReport()
        {
            HealthFacts facts = Parse(Report);
            // The setup flow adds what its own probes found after Parse.
            facts.Reachable[PrinterDoctor.Key("192.168.1.50", 9100)] = false;
            facts.Lan = new List<LanPrinter> { new LanPrinter("192.168.1.77", "EPSON TM-T82") };

            List<Finding> kitchen = PrinterDoctor.Diagnose(Printer("Bếp", "XP-80", "USB001"), facts);
            // The order of codes is checked too, so the device error must come before the stuck
            // jobs.
            Assert.Equal(new[] { "usb-device-error", "jobs-stuck" }, kitchen.Select(f => f.Code));
            // The target of the device finding is the device id from the devices list, with its
            // JSON escapes resolved to single backslashes.
            Assert.Equal(@"USBPRINT\XP-80\7&1A2B3C&0&USB001", kitchen[0].Target);

            List<Finding> counter = PrinterDoctor.Diagnose(Printer("Quầy", "EPSON TM-T82 Receipt", "IP_192.168.1.50"), facts);
            // driver-missing comes from the EPSON driver not being in the drivers list, and
            // offline-flag comes from workOffline being true.
            Assert.Equal(new[] { "lan-moved", "driver-missing", "offline-flag" }, counter.Select(f => f.Code));
            Assert.Equal("192.168.1.77", counter[0].Target);
        }

        [Fact]
        public void Parse_TakesLoneRowsQuotedNumbersAndNullLists()
        {
            // A lone queue as a bare object, numbers as strings, a lone driver as a bare string,
            // a null device list and no btPorts at all.
            HealthFacts facts = Parse(
                "{\"queues\":{\"name\":\"Kho\",\"port\":\"WSD-1\",\"driver\":\"Tem\",\"status\":\"16\",\"workOffline\":false,\"jobs\":\"2\",\"jobErrors\":0,\"oldestJobMinutes\":\"1\"},"
                + "\"devices\":null,\"usbProblems\":\"USB lạ\",\"drivers\":\"Tem\","
                + "\"ports\":{\"name\":\"WSD-1\",\"host\":\"\",\"number\":0,\"wsdHost\":\"192.168.1.60\",\"wsdNumber\":3911},"
                + "\"spooler\":{\"status\":\"Running\",\"startType\":\"Manual\"}}");
            // The driver is "TEM" while the report lists "Tem", yet driver-missing is not
            // reported, so the driver match ignores case.
            InstalledPrinter store = Printer("Kho", "TEM", "WSD-1");

            // paper-out is the only finding, which comes from status "16" being read as a number
            // despite the quotes.
            Assert.Equal(new[] { "paper-out" }, Codes(store, facts));
            // The quoted "2" is read as the integer 2.
            Assert.Equal(2, facts.Queues.Single().Jobs);
            Assert.Equal("USB lạ", facts.UsbProblems.Single());
            Assert.Empty(facts.Devices);
            // An empty PrinterHostAddress is no host; the WSD address is the way to the printer.
            Assert.Null(facts.Ports["wsd-1"].Host);
            // With no host on the port, ReachTarget falls back to the port's wsdHost and
            // wsdNumber.
            Assert.Equal(("192.168.1.60", 3911), PrinterDoctor.ReachTarget(store, facts));
        }

        [Theory]
        [InlineData("Running", "Automatic", false)]
        [InlineData("Stopped", "Automatic", true)]
        [InlineData("Running", "Disabled", true)]
        public void Parse_ReadsSpoolerState(string status, string startType, bool reported)
        {
            // The report holds only the spooler object, so every list is missing and only the
            // spooler state can produce findings.
            HealthFacts facts = Parse("{\"spooler\":{\"status\":\"" + status + "\",\"startType\":\"" + startType + "\"}}");

            // Of the three rows, only Running with Automatic start produces no spooler-stopped.
            Assert.Equal(reported, Codes(Printer("Bếp", "XP-80", "IP_10.0.0.9"), facts).Contains("spooler-stopped"));
        }

        [Fact]
        public void Parse_LinksBluetoothPortsAndQueues()
        {
            // Windows re-paired the printer on COM7; the queue still points at COM5, and only the
            // remembered queue-to-radio map says the queue is this radio's.
            HealthFacts facts = Parse(
                "{\"btPorts\":[{\"id\":\"BTHENUM\\\\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\\\\7&2F1E&0&DC0D30A1B2C3_C00000000\",\"name\":\"Standard Serial over Bluetooth link (COM7)\"}],"
                + "\"spooler\":{\"status\":\"Running\",\"startType\":\"Automatic\"}}",
                new Dictionary<string, string> { ["Máy BT"] = "DC0D30A1B2C3" });

            // The queue's port is COM5, but the map ties the queue to the radio named in the
            // btPorts entry. That entry now reports COM7, so Single also checks that no other
            // finding appears.
            Finding moved = PrinterDoctor.Diagnose(Printer("Máy BT", "POS-58", "COM5:"), facts).Single();
            Assert.Equal("bt-moved", moved.Code);
            // The target uses the queue port form with a trailing colon, not the bare COM7 from
            // the device name.
            Assert.Equal("COM7:", moved.Target);
        }
    }
}
