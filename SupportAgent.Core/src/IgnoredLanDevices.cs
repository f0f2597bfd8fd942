using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    // LAN devices an admin has said to ignore, remembered per machine in ProgramData.
    //
    // Keyed by the device's normalized IP address. Only devices that could not be
    // identified are ever hidden from a scan result.
    public sealed class IgnoredLanDevices
    {
        /// <summary>
        /// JSON array of normalised IP addresses. Ordinal comparison is used because the entries
        /// are already normalised.
        /// </summary>
        private readonly string _path;

        public IgnoredLanDevices(string path)
        {
            _path =path;
        }

        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SupportHubAI", "CaiMayIn", "thiet-bi-bo-qua.json");

        public HashSet<string> All() => Read() ?? new HashSet<string>();

        // Null when the file is there but cannot be read just now (locked, no rights).
        private HashSet<string> Read()
        {
            try
            {
                // A missing or malformed file means nothing is ignored. Entries that fail to
                // normalise are discarded.
                if (!File.Exists(_path)) return new HashSet<string>();
                return new HashSet<string>(JArray.Parse(File.ReadAllText(_path))
                    .Select(t =>NetworkAddress.Normalize(t.ToString()))
                    .Where(a=>a !=null));
            }
            catch (JsonException) { return new HashSet<string>(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Addresses that do not normalise are dropped. The file is capped at the first 256 in
        /// ordinal order, so a late-sorting addition may be lost. Write errors are swallowed.
        /// </summary>
        public void Add(IEnumerable<string> addresses)
        {
            // A file that is there but cannot be read just now (locked, no rights) is not written
            // over: the save would drop every device it holds.
            var all =Read();
            if (all == null) return;
            foreach (var raw in addresses)
            {
                var address =NetworkAddress.Normalize(raw);
                if (address !=null) all.Add(address);
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path,
                    new JArray(all.OrderBy(a =>a, StringComparer.Ordinal).Take(256)).ToString());
            }
            catch (Exception) { }
        }

        // Drops remembered devices from a scan result. Never filters an identified
        // model: if the vendor does ship a profile now, the printer has to be asked about.
        public IEnumerable<LanFound> Visible(IEnumerable<LanFound> found)
        {
            var hidden =All();
            // When the found address does not normalise, the raw string is looked up instead,
            // which matches only if that exact string was stored.
            return found.Where(f =>!f.Unidentified
                || !hidden.Contains(NetworkAddress.Normalize(f.Address) ?? f.Address));
        }
    }
}
