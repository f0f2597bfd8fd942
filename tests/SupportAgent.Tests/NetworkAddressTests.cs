/*
 * Checks NetworkAddress. Normalize must return canonical dotted-decimal IPv4 or null, and IsValid
 * must agree with it. A port named by PortNameFor must be read back by PrinterDoctor.NetworkTarget
 * as the same address.
 */
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    public class NetworkAddressTests
    {
        /// <summary>
        /// Leading zeros and surrounding whitespace are dropped, so the first row gives
        /// 192.168.1.87. An octet over 255, only three octets, or a signed octet each give null.
        /// </summary>
        [Theory]
        [InlineData(" 192.168.001.087\r\n", "192.168.1.87")]
        [InlineData("10.0.0.256", null)]
        [InlineData("10.0.0", null)]
        [InlineData("10.0.0.+1", null)]
        [InlineData(null, null)]
        public void Normalize_GivesDottedDecimalIPv4OrNull(string? input, string? expected)
        {
            Assert.Equal(expected, NetworkAddress.Normalize(input));
            Assert.Equal(expected != null, NetworkAddress.IsValid(input));
        }

        [Fact]
        public void PortNameFor_IsReadBackAsTheAddress()
        {
            // The port MovePrinterToAddress creates must lead the doctor and the setup flow (which
            // reads "IP_…" ports) back to the same address.
            string port = NetworkAddress.PortNameFor("10.0.0.42");
            var printer = new InstalledPrinter("Quầy", "XP-80", port, 0, new[] { "Quầy" }, null, null);

            Assert.Equal("IP_10.0.0.42", port);
            // With empty health facts, the target is expected to be the port's address paired with
            // 9100.
            Assert.Equal(("10.0.0.42", 9100), PrinterDoctor.NetworkTarget(printer, HealthFacts.Parse(new JObject())));
        }
    }
}
