/*
 * Checks LocalDriverScan.Scan against a folder tree that each test writes from scratch, asserting
 * which printer models, installer programs and INF count it reports. The constructor creates a
 * uniquely named temporary folder and Dispose deletes it. xUnit builds a new instance per test, so
 * cases never see each other's files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    public class LocalDriverScanTests : IDisposable
    {
        // One INF shipped in both architecture folders, as vendor packages do.
        private const string Inf =
            "[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=Printer\r\nProvider=%Acme%\r\n\r\n" +
            "[Manufacturer]\r\n%Acme%=Acme,NTx86,NTamd64\r\n\r\n" +
            "[Acme.NTx86]\r\n\"Acme LP-40\" = LP40.GPD, USBPRINT\\AcmeLP-40ABCD\r\n\r\n" +
            "[Acme.NTamd64]\r\n\"Acme LP-40\" = LP40.GPD, USBPRINT\\AcmeLP-40ABCD\r\n\r\n" +
            "[Strings]\r\nAcme=\"Acme\"\r\n";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "LocalDriverScanTests-" + Guid.NewGuid().ToString("N"));

        public LocalDriverScanTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Writes the text as ASCII below _folder, creating any missing parent folders, and returns
        /// the full path so it can be compared with what Scan reports.
        /// </summary>
        private string Write(string relative, string content)
        {
            var path = Path.Combine(_folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content, Encoding.ASCII);
            return path;
        }

        /// <summary>
        /// The same INF sits in both architecture folders, yet only one model is expected: the x64
        /// copy on a 64-bit machine and the x86 copy otherwise. InfFiles is 3, the two copies plus
        /// network.inf, whose Net class adds no model. Only the EXE carrying setup-data text counts
        /// as an installer; a plain MZ file does not.
        /// </summary>
        [Theory]
        [InlineData(true, "x64")]
        [InlineData(false, "x86")]
        public void Scan_KeepsEachModelOnce_FromThisMachinesArchitecture_AndFindsInstallers(bool is64Bit, string archFolder)
        {
            Write(Path.Combine("x86", "acme.inf"), Inf);
            Write(Path.Combine("x64", "acme.inf"), Inf);
            Write("network.inf", "[Version]\r\nClass=Net\r\n");
            var setup = Write("AcmeSetup.exe", "MZ....Inno Setup Setup Data (6.2.0)....");
            Write("tool.exe", "MZ....");

            var found = LocalDriverScan.Scan(_folder, is64Bit);

            var model = Assert.Single(found.Models);
            Assert.Equal("Acme LP-40", model.Name);
            Assert.Equal(Path.Combine(_folder, archFolder, "acme.inf"), model.InfPath);
            Assert.Equal(new[] { setup }, found.Installers);
            Assert.Equal(3, found.InfFiles);
        }

        /// <summary>
        /// The unmarked setup.exe under Windows is offered only when no INF supplies a model. With
        /// acme.inf present, the installer list is empty.
        /// </summary>
        [Theory]
        [InlineData(false, new[] { "setup.exe" })]
        [InlineData(true, new string[0])]
        public void Scan_OffersAnUnknownProgram_OnlyWhenTheFolderHasNoModel(bool withInf, string[] expected)
        {
            if (withInf) Write("acme.inf", Inf);
            Write(Path.Combine("Windows", "setup.exe"), "MZ....");

            var found = LocalDriverScan.Scan(_folder, true);

            Assert.Equal(expected, found.Installers.Select(Path.GetFileName));
        }

        /// <summary>
        /// A null path and a path that was never created both give an empty result.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("gone")]
        public void Scan_WithNoFolder_IsEmpty(string? folder)
        {
            var found = LocalDriverScan.Scan(folder == null ? null : Path.Combine(_folder, folder), true);

            Assert.Empty(found.Models);
            Assert.Empty(found.Installers);
            Assert.Equal(0, found.InfFiles);
        }
    }
}
