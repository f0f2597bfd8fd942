/*
 * Implements IAgentPrinterMachine by forwarding most calls, with arguments unchanged, to the
 * CommandHandlers instance given at construction; the rest go to the static helpers
 * LocalDriverScan, PosPrinterScan, DriverCloud and PosNetSet. The only state is that handler
 * object and the catalogue base URL, which is reused for lookups, download grants and installs
 * from the server. Every call that takes a token here passes CancellationToken.None, so none of
 * these operations can be cancelled through this class. LookupAsync yields the CloudMatch values
 * that FetchAndInstallAsync later consumes. AnswersAsync, FetchAndInstallAsync,
 * RunVendorInstallerAsync, LocalAddresses and TakePublisherNotes add logic of their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core.AgentPrinterSetup
{
    /// <summary>The real setup machine, delegating to the agent's own command handlers.</summary>
    public sealed class AgentPrinterMachine : IAgentPrinterMachine
    {
        /// <summary>
        /// The agent's command handlers; nearly every member delegates to this object, and
        /// TakePublisherNotes reads and then empties its PublisherNotes list.
        /// </summary>
        readonly CommandHandlers _handlers;
        /// <summary>
        /// Base address of the driver catalogue, passed to DriverCloud for lookups and grants and
        /// to the handler for installs from the server.
        /// </summary>
        readonly string _catalogBaseUrl;

        /// <summary>
        /// Neither argument is checked; a null handler object only fails when a forwarded member
        /// first dereferences it, while the static-helper members keep working.
        /// </summary>
        public AgentPrinterMachine(CommandHandlers handlers, string catalogBaseUrl)
        {
            _handlers = handlers;
            _catalogBaseUrl = catalogBaseUrl;
        }

        /// <summary>
        /// The shape of the returned JObject is decided by CommandHandlers, not here.
        /// </summary>
        public Task<JObject> DiscoverPrintersAsync()
        {
            return _handlers.DiscoverPrintersAsync();
        }

        public Task<List<SerialDevice>> ListSerialDevicesAsync()
        {
            return _handlers.ListSerialDevicesAsync();
        }

        public Task<JObject> DetectPrintersAsync()
        {
            return _handlers.DetectPrintersAsync();
        }

        public LocalDrivers? ScanLocalDrivers(string folder)
        {
            // The scan is told whether the operating system is 64-bit; a null result is passed
            // back to the caller as it is.
            return LocalDriverScan.Scan(folder, Environment.Is64BitOperatingSystem);
        }

        public Task<Dictionary<string, List<string>>> ReadPrinterHardwareIdsAsync()
        {
            return _handlers.ReadPrinterHardwareIdsAsync();
        }

        /// <summary>
        /// The rescan flag is handed through untouched; this class does not decide when a rescan is
        /// worth its cost.
        /// </summary>
        public Task<HealthFacts> ReadPrinterHealthAsync(bool rescan)
        {
            return _handlers.ReadPrinterHealthAsync(rescan);
        }

        public async Task<LanScanResult> FindLanPrintersAsync()
        {
            // If reading the ARP table throws, the exception propagates and no LAN scan is
            // started.
            var arp = await _handlers.ReadArpHostsAsync().ConfigureAwait(false);
            // ARP hosts are read first so the scan starts from addresses the machine has already
            // seen.
            return await PosPrinterScan.FindLanPrintersAsync(arp, CancellationToken.None)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A null result from PosPrinterScan is returned unchanged to the caller.
        /// </summary>
        public Task<LanFound?> ProbeHostAsync(string address)
        {
            return PosPrinterScan.ProbeHostAsync(address, CancellationToken.None);
        }

        public Task<List<string>> OpenOnAsync(IEnumerable<string> hosts)
        {
            // Port 9100 on each host, at most 128 probes at once with a 400 ms wait each.
            return PosPrinterScan.OpenOnAsync(hosts, PosPrinterScan.RawPort,
                CancellationToken.None, 128, PosPrinterScan.ConnectTimeoutMs);
        }

        /// <summary>Sweeps the local network for a printer a device did not name.</summary>
        public Task<JObject> ScanNetworkAsync()
        {
            // With CancellationToken.None the sweep runs until PosPrinterScan itself finishes.
            return PosPrinterScan.ScanNetworkAsync(CancellationToken.None);
        }

        public Task<PaperState?> ReadPaperStateAsync(string address)
        {
            // No timeout or token is supplied here, so how long this waits is set entirely inside
            // PosPrinterScan.
            return PosPrinterScan.ReadPaperStateAsync(address);
        }

        public Task<bool> CanConnectAsync(string host, int port)
        {
            // Two seconds, longer than the 800 ms used in AnswersAsync, since this check decides a
            // connection.
            return CommandHandlers.CanConnectAsync(host, port, 2000);
        }

        /// <summary>
        /// Worst case for a silent host is the 800 ms connect attempt followed by an 800 ms ping,
        /// about 1.6 seconds in total.
        /// </summary>
        public async Task<bool> AnswersAsync(string address)
        {
            // The printing port first; failing that, an answer to a ping counts.
            if (await CommandHandlers.CanConnectAsync(address, PosPrinterScan.RawPort, 800).ConfigureAwait(false))
            {
                // An open printing port settles the question, so no ping is sent in that case.
                return true;
            }
            try
            {
                // The Ping object is disposed as soon as the reply or the exception arrives.
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(address, 800)
                        .ConfigureAwait(false);
                    // Any status other than Success, a timeout included, is reported as false.
                    return reply.Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                // A ping that throws is treated as no answer, so the caller receives false instead
                // of an exception.
                return false;
            }
        }

        public Task<List<string>> ReadArpHostsAsync()
        {
            return _handlers.ReadArpHostsAsync();
        }

        public Task<WiredAdapter?> ReadWiredAdapterAsync()
        {
            return _handlers.ReadWiredAdapterAsync();
        }

        public List<string> LocalAddresses(int max)
        {
            var found = new List<string>();
            // LocalNetworks returns key/value pairs, and max is passed to it unchanged; only the
            // keys are kept, in the order they are enumerated.
            foreach (var kv in PosPrinterScan.LocalNetworks(max))
            {
                found.Add(kv.Key);
            }
            // When no local network is found, the result is an empty list rather than null.
            return found;
        }

        public Task<Dictionary<string, CloudMatch>> LookupAsync(IReadOnlyList<CloudQuery> queries)
        {
            // The catalogue URL held by this instance is combined with the caller's queries, and
            // the returned dictionary is passed back untouched.
            return DriverCloud.LookupAsync(_catalogBaseUrl, queries, CancellationToken.None);
        }

        public async Task<JObject> FetchAndInstallAsync(CloudMatch match)
        {
            // A match carrying its own download is installed from that URL and checked against its
            // hash; no grant is needed.
            if (match.Download != null)
            {
                // The match's display name, URL, hash, size and INF name all go to the handler,
                // which does the download and the hash check.
                return await _handlers.InstallPrinterDriverFromPackageAsync(
                    match.DisplayName, match.Download.Url, match.Download.Sha256,
                    match.SizeBytes, CancellationToken.None, match.Download.InfName)
                    .ConfigureAwait(false);
            }
            // Otherwise the package comes from the catalogue server, with a grant for it.
            var grant = await DriverCloud.GrantAsync(_catalogBaseUrl, match.PackageId,
                CancellationToken.None).ConfigureAwait(false);
            // The grant is fetched before the install starts; if GrantAsync throws, nothing is
            // installed and the exception reaches the caller.
            return await _handlers.InstallPrinterDriverFromServerAsync(match.DisplayName,
                match.PackageId, grant, _catalogBaseUrl,
                CancellationToken.None).ConfigureAwait(false);
        }

        public Task<JObject> InstallDriverInfAsync(string infPath)
        {
            return _handlers.InstallDriverInfAsync(infPath);
        }

        public Task EnsureComPortAsync(string portName)
        {
            return _handlers.EnsureComPortAsync(portName);
        }

        public Task<JObject> AddPrinterAsync(string printerName, string portName,
            string driverName, string portAddress)
        {
            // The four strings are passed in the same order the caller gave them, so a swapped
            // port name and port address would not be caught here.
            return _handlers.AddPrinterAsync(printerName, portName, driverName, portAddress);
        }

        public Task<JObject> ListPaperSizesAsync(string printer)
        {
            return _handlers.ListPaperSizesAsync(printer);
        }

        public Task SetPaperSizeAsync(string printer, string? token, string? media,
            double? marginInches, string? orientation)
        {
            // The extra true is passed on every call; callers of this method cannot change it.
            return _handlers.SetPaperSizeAsync(printer, token, media, true, marginInches,
                orientation);
        }

        public Task PrintSampleAsync(string printer, string kind, int across)
        {
            return _handlers.PrintSampleAsync(printer, kind, across);
        }

        public Task PrintTestPageAsync(string printer)
        {
            return _handlers.PrintTestPageAsync(printer);
        }

        public Task<(double widthMm, double heightMm)?> ReadCurrentPageMmAsync(string printer)
        {
            // A null tuple from the handler, meaning no page size was read, reaches the caller
            // unchanged.
            return _handlers.ReadCurrentPageMmAsync(printer);
        }

        public Task<string> ReadDefaultPrinterAsync()
        {
            return _handlers.ReadDefaultPrinterAsync();
        }

        public Task SetDefaultPrinterAsync(string printer)
        {
            return _handlers.SetDefaultPrinterAsync(printer);
        }

        public Task RenamePrinterAsync(string printer, string newName)
        {
            return _handlers.RenamePrinterAsync(printer, newName);
        }

        public Task DuplicatePrinterAsync(string printer, string newName)
        {
            return _handlers.DuplicatePrinterAsync(printer, newName);
        }

        public Task<JObject> ReadOrientationAsync(string printer)
        {
            return _handlers.ReadOrientationAsync(printer);
        }

        public Task<JObject> SetOrientationAsync(string printer, string orientation)
        {
            return _handlers.SetOrientationAsync(printer, orientation);
        }

        public Task StartSpoolerAsync()
        {
            return _handlers.StartSpoolerAsync();
        }

        public Task RestartSpoolerAsync()
        {
            return _handlers.RestartSpoolerAsync();
        }

        public Task RestartDeviceAsync(string instanceId)
        {
            return _handlers.RestartDeviceAsync(instanceId);
        }

        public Task ChangePrinterPortAsync(string printer, string port)
        {
            return _handlers.ChangePrinterPortAsync(printer, port);
        }

        public Task MovePrinterToAddressAsync(string printer, string address)
        {
            return _handlers.MovePrinterToAddressAsync(printer, address);
        }

        public Task SetPrinterOnlineAsync(string printer)
        {
            return _handlers.SetPrinterOnlineAsync(printer);
        }

        public Task ClearPrintQueueAsync(string printer)
        {
            return _handlers.ClearPrintQueueAsync(printer);
        }

        public Task ChangePrinterDriverAsync(string printer, string driver)
        {
            return _handlers.ChangePrinterDriverAsync(printer, driver);
        }

        public Task RemovePrinterAsync(string printer)
        {
            return _handlers.RemovePrinterAsync(printer);
        }

        public Task AddTemporaryAddressAsync(int interfaceIndex, string address)
        {
            // The temporary address is always added with a 24-bit prefix.
            return _handlers.AddTemporaryAddressAsync(interfaceIndex, address, 24);
        }

        public Task RemoveTemporaryAddressAsync(int interfaceIndex, string address)
        {
            return _handlers.RemoveTemporaryAddressAsync(interfaceIndex, address);
        }

        public Task<bool> SendSetIpAsync(string printer, string newAddress)
        {
            // The fixed 3000 is always passed to PosNetSet, and its boolean result is returned as
            // it is.
            return PosNetSet.SendSetIpAsync(printer, newAddress, 3000);
        }

        public async Task<int> RunVendorInstallerAsync(string path)
        {
            if (!File.Exists(path))
            {
                // A missing file fails with code DRIVER_INSTALL_FAILED before any process is
                // started.
                throw new CommandException("Không thấy bộ cài: " + path, "DRIVER_INSTALL_FAILED");
            }
            // UseShellExecute lets the installer request elevation through the shell; a null
            // process means nothing was started.
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                });
            // When the shell starts no new process, the same error code is raised, because there
            // is no exit code to wait for.
            if (process == null)
            {
                throw new CommandException("Không mở được bộ cài.", "DRIVER_INSTALL_FAILED");
            }
            // WaitForExit blocks, so it runs on a pool thread rather than the caller's.
            await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
            // The exit code is returned unchanged; no value is treated as a failure here, so
            // judging success is up to the caller.
            return process.ExitCode;
        }

        /// <summary>Returns the publisher notes gathered so far and clears them.</summary>
        public List<string> TakePublisherNotes()
        {
            // Copied before clearing, so the caller keeps the notes while the next run starts
            // empty.
            var taken = new List<string>(_handlers.PublisherNotes);
            // After this call a second call returns an empty list until the handler gathers new
            // notes.
            _handlers.PublisherNotes.Clear();
            return taken;
        }
    }
}
