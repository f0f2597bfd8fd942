using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    /// <summary>
    /// The core's command calls with no command of their own, through the real PowerShellRunner on
    /// the stand-in (stubs/powershell) over a fresh copy of its sample state, set up as
    /// PrinterCommandsTests does.
    /// </summary>
    [Collection("PowerShell stand-in")]
    public sealed class CoreLibraryCommandsTests : IDisposable
    {
        private readonly PrintStandIn _standIn = new PrintStandIn();
        private readonly CommandHandlers _handlers;

        public CoreLibraryCommandsTests()
        {
            _handlers = new CommandHandlers(new PowerShellRunner());
        }

        public void Dispose() => _standIn.Dispose();

        [Fact]
        public async Task FreshUsbPrinter_IsAskedForPaperUntilItsQueueIsRemembered()
        {
            Dictionary<string, DateTime> installed = await _handlers.ReadUsbPrinterInstallDatesAsync();
            // USB002's device carries no first-install date.
            Assert.Equal(new[] { "USB001" }, installed.Keys);
            Assert.Equal(new DateTime(2024, 11, 2, 3, 15, 0, DateTimeKind.Utc), installed["usb001"]);

            List<InstalledPrinter> printers = InstalledPrinters.From((await _handlers.DetectPrintersAsync())["printers"]);
            var choices = new DualUseChoices(Path.Combine(_standIn.Folder, "CaiMayIn", "cach-dung.json"));
            DateTime now = new DateTime(2024, 11, 2, 10, 0, 0, DateTimeKind.Utc);
            string[] Asked() => printers.Where(p => DualUseChoices.PaperUnsetAndFresh(p, choices.All(), installed, now)).Select(p => p.Name).ToArray();

            // The LAN label printer has no install date, the office printer no paper to set.
            Assert.Equal(new[] { "XP-80C" }, Asked());
            choices.Add(printers[0].Queues);
            Assert.Empty(Asked());
        }

        [Theory]
        [InlineData("TSC TE200", "http://127.0.0.60:631/ipp/print", null)]
        [InlineData("Tem kho", "https://127.0.0.60/ipp/print", "UNKNOWN_ERROR")]
        [InlineData("Tem kho", "http://tem-kho.local/ipp/print", "PORT_NOT_FOUND")]
        [InlineData("Tem kho", "ipp://127.0.0.60/ipp/print", "PORT_NOT_FOUND")]
        public async Task AddIppPrinter_KeepsAQueueThatIsThere_AndTakesOnlyAnHttpUrlToAnIPv4Host(string name, string url, string? error)
        {
            if (error == null)
            {
                JObject added = await _handlers.AddIppPrinterAsync(name, url);
                Assert.Equal("{\"added\":true,\"printer\":\"TSC TE200\",\"driver\":\"TSC TE200\",\"port\":\"IP_127.0.0.60\"}",
                    added.ToString(Newtonsoft.Json.Formatting.None));
            }
            else
            {
                // The stand-in has no IPP printer to ask, so a new queue fails as an unreachable one would.
                CommandException failed = await Assert.ThrowsAsync<CommandException>(() => _handlers.AddIppPrinterAsync(name, url));
                Assert.Equal(error, failed.ErrorCode);
                Assert.Contains(error == "PORT_NOT_FOUND" ? url : "Add-Printer", failed.Message);
            }
            Assert.Equal(3, JObject.Parse(File.ReadAllText(_standIn.State))["printers"].Count());
        }
    }
}
