using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    // Printer queues whose use has already been chosen, remembered per machine in
    // ProgramData so the question is asked only once.
    public sealed class DualUseChoices
    {
        // How recently a printer must have been installed to still count as new.
        public static readonly TimeSpan FreshInstall =TimeSpan.FromHours(24);
        /// <summary>
        /// JSON array of queue names, compared case-insensitively.
        /// </summary>
        private readonly string _path;

        public DualUseChoices(string path)
        {
            _path =path;
        }

        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SupportHubAI", "CaiMayIn", "cach-dung.json");

        /// <summary>
        /// A missing, unreadable or malformed file reads as an empty set, and blank entries are
        /// dropped.
        /// </summary>
        public HashSet<string> All()
        {
            try
            {
                if (!File.Exists(_path)) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                return new HashSet<string>(JArray.Parse(File.ReadAllText(_path))
                    .Select(t =>t.ToString())
                    .Where(s=>s.Length > 0),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception) { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Read-merge-write: names are trimmed and blanks are skipped. The file keeps at most 256
        /// names, namely the first 256 in case-insensitive order. Past that limit, a newly added
        /// name that sorts late is silently dropped. Write errors are swallowed.
        /// </summary>
        public void Add(IEnumerable<string> queues)
        {
            var all =All();
            foreach (var queue in queues)
            {
                if (!string.IsNullOrWhiteSpace(queue)) all.Add(queue.Trim());
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path,
                    new JArray(all.OrderBy(q =>q, StringComparer.OrdinalIgnoreCase).Take(256)).ToString());
            }
            catch (Exception) { }
        }

        // True when the admin should be asked how this printer is used: a dual printer
        // and a printer of known use are left alone, and only a printer none of whose
        // queues has been asked about before is offered the question.
        public static bool NeedsUse(InstalledPrinter printer, ISet<string> chosen)
        {
            if (printer.IsDualPair) return false;
            // A printer whose use is already known from its name or driver is never asked about.
            if (PrintSetup.UseOf(printer.Name, printer.Driver) !=PrinterUse.Office) return false;
            return !printer.Queues.Any(chosen.Contains);
        }

        // True for a label or receipt printer none of whose queues has had its paper
        // set up yet.
        public static bool PaperUnset(InstalledPrinter printer, ISet<string> setUp)
        {
            if (printer.IsDualPair) return false;
            var use =PrintSetup.UseOf(printer.Name, printer.Driver);
            if (use !=PrinterUse.Label && use !=PrinterUse.Receipt) return false;
            return !printer.Queues.Any(setUp.Contains);
        }

        // The same question, narrowed to printers whose port was first installed within
        // the last FreshInstall (allowing a few minutes of clock skew).
        public static bool PaperUnsetAndFresh(InstalledPrinter printer, ISet<string> setUp,
            IReadOnlyDictionary<string, DateTime> firstInstalledByPort, DateTime nowUtc)
        {
            if (!PaperUnset(printer, setUp)) return false;
            // The port key is normalised to match the lookup dictionary, for example " usb001: "
            // becomes "USB001".
            var port =printer.Port.Trim().TrimEnd(':').ToUpperInvariant();
            DateTime installed;
            // The install must be at most 24 hours old. It may also lie up to 5 minutes in the
            // future, to allow for clock skew; beyond that it does not count as fresh.
            return firstInstalledByPort.TryGetValue(port, out installed)
                   && nowUtc -installed <=FreshInstall
                   && installed <=nowUtc.AddMinutes(5);
        }
    }
}
