using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SupportAgent.Core
{
    /// <summary>
    /// Reads a driver folder the customer picked (a vendor CD, a USB stick, an unpacked download)
    /// for the printer models its INF files declare and the vendor installers it holds.
    /// </summary>
    public static class LocalDriverScan
    {
        public static LocalDrivers Scan(string folder, bool is64Bit)
        {
            // The first scan of a session runs before any folder is picked.
            if (folder == null) return new LocalDrivers();
            string[] files;
            try { files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories); }
            // The folder is kept for every later scan of the session, so one that has gone (a
            // removed USB stick) or cannot be read must not fail the whole scan.
            catch (IOException) { return new LocalDrivers(); }
            catch (UnauthorizedAccessException) { return new LocalDrivers(); }
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            var infs = files.Where(f => f.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)).ToList();
            var parsed = new List<InfModel>();
            foreach (var inf in infs)
            {
                string text;
                // An INF without a byte-order mark is in the ANSI code page.
                try { text = File.ReadAllText(inf, Encoding.Default); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                parsed.AddRange(InfCatalog.Parse(text, inf, folder, is64Bit));
            }

            // Packages often carry the same INF once per architecture (x86\ and x64\, i386\ and
            // amd64\). InfCatalog already keeps only the model sections for this machine, but a
            // multi-architecture INF lists the same model from each copy; DriverInf keeps the copy
            // in this machine's architecture folder, whose files are the ones that install.
            var models = parsed
                .GroupBy(m => m.Kind + "|" + m.Name + "|" + string.Join(",", m.HardwareIds), StringComparer.OrdinalIgnoreCase)
                .Select(copies =>
                {
                    var chosen = DriverInf.Choose(copies.Select(m => m.InfPath), null, is64Bit);
                    return copies.First(m => m.InfPath == chosen);
                })
                .ToList();

            // Programs in a known installer format are offered each. A folder with neither those
            // nor a model for this machine is treated like a downloaded vendor package that has
            // no INF: the .exe VendorPackage would run is offered, so a vendor's own setup program
            // is still found.
            var programs = files.Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToList();
            var installers = programs.Where(p => VendorInstaller.Detect(p) != InstallerKind.Unknown).ToList();
            if (installers.Count == 0 && models.Count == 0)
            {
                var pick = VendorPackage.PickInstaller(programs);
                if (pick != null) installers.Add(pick);
            }

            return new LocalDrivers(models, installers, infs.Count);
        }
    }

    /// <summary>What a driver folder offers; empty when no folder was picked.</summary>
    public sealed class LocalDrivers
    {
        public LocalDrivers()
            : this(new List<InfModel>(), new List<string>(), 0)
        {
        }

        internal LocalDrivers(IReadOnlyList<InfModel> models, IReadOnlyList<string> installers, int infFiles)
        {
            Models = models;
            Installers = installers;
            InfFiles = infFiles;
        }

        public IReadOnlyList<InfModel> Models { get; }

        /// <summary>Full paths of the vendor installers found.</summary>
        public IReadOnlyList<string> Installers { get; }

        /// <summary>How many .inf files the folder holds, read or not.</summary>
        public int InfFiles { get; }
    }
}
