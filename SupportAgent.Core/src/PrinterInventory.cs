/*
 * Sorts raw device, port and printer records into printer candidates. The records are JSON arrays
 * of objects with fields such as Name, PortName and Description. IsLikelyPrinter classifies a
 * single device. InstalledQueueNames and FreeUsbPorts read the installed printers to find queue
 * names and ports already in use, and FreeUsbPortDetails pairs each free USB port with its
 * description. LanCandidate turns a network printer found by discovery into a candidate object,
 * unless an installed printer already has its name or uses its address as a port. Entries of the
 * wrong shape or type are skipped instead of causing an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public static class PrinterInventory
    {
        /// <summary>
        /// Matched anywhere in the text, ignoring case. "HP " needs the trailing space, while the
        /// other words also match inside longer words.
        /// </summary>
        private static readonly Regex PrintingHint = new Regex(
            "PRINT|PRINTER|MFP|LASER|INKJET|SCANNER|HP |CANON|EPSON|BROTHER|LEXMARK|SAMSUNG|XEROX|XPRINTER|XP-[0-9]|4BARCODE|GPRINTER|RONGTA|ZEBRA|TSC|BIXOLON|GODEX|DATAMAX|SEWOO|POS-?[0-9]|RECEIPT|THERMAL|LABEL|BARCODE",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// The whole name must be USB followed by one to three digits: "USB001" matches, but
        /// "USB0001" and "USB001:" do not. This guarantees the three-character prefix that
        /// CompareUsbPorts cuts off.
        /// </summary>
        private static readonly Regex UsbPortName = new Regex("^USB[0-9]{1,3}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static bool IsLikelyPrinter(string deviceClass, string friendlyName, string instanceId)
        {
            // The checks run in order. A USBPRINT instance id wins whatever the class is, and
            // class "Printer" is compared case-sensitively. Any class other than USB or
            // SoftwareDevice is rejected before the name is looked at.
            string id = instanceId ?? string.Empty;
            if (id.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(deviceClass, "Printer", StringComparison.Ordinal))
            {
                return true;
            }
            if (!string.Equals(deviceClass, "USB", StringComparison.Ordinal) && !string.Equals(deviceClass, "SoftwareDevice", StringComparison.Ordinal))
            {
                return false;
            }
            // Example: class "USB" with name "Zebra ZD420" contains ZEBRA, so the result is true.
            return PrintingHint.IsMatch((friendlyName ?? string.Empty) + " " + id);
        }

        public static HashSet<string> InstalledQueueNames(JToken printers)
        {
            // Names are trimmed and lowercased before being added, so this ordinal set behaves
            // case-insensitively. Non-array input gives an empty set, and non-string or blank
            // names are skipped.
            var names = new HashSet<string>(StringComparer.Ordinal);
            JArray items = printers as JArray;
            if (items == null)
            {
                return names;
            }
            foreach (JToken item in items)
            {
                var entry = item as JObject;
                if (entry == null)
                {
                    continue;
                }
                JToken nameToken = entry["Name"];
                if (nameToken == null || nameToken.Type != JTokenType.String)
                {
                    continue;
                }
                string name = (nameToken.Value<string>() ?? string.Empty).Trim().ToLowerInvariant();
                if (name.Length > 0)
                {
                    names.Add(name);
                }
            }
            return names;
        }

        public static List<string> FreeUsbPorts(JToken ports, JToken printers)
        {
            // Collects the ports that installed printers already use, compared case-insensitively,
            // so those ports are left out of the free list.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            JArray used = printers as JArray;
            if (used != null)
            {
                foreach (JToken item in used)
                {
                    var entry = item as JObject;
                    if (entry == null)
                    {
                        continue;
                    }
                    JToken portToken = entry["PortName"];
                    if (portToken == null || portToken.Type != JTokenType.String)
                    {
                        continue;
                    }
                    string port = (portToken.Value<string>() ?? string.Empty).Trim();
                    if (port.Length > 0)
                    {
                        taken.Add(port);
                    }
                }
            }

            var free = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The ports may come as an array, a single object or a single string. The last two are
            // wrapped in an array, and any other shape gives an empty list.
            JArray list = ports as JArray;
            if (list == null)
            {
                var single = ports as JObject;
                if (single != null)
                {
                    list = new JArray(single);
                }
                else if (ports != null && ports.Type == JTokenType.String)
                {
                    list = new JArray(ports);
                }
                else
                {
                    return free;
                }
            }

            foreach (JToken item in list)
            {
                var entry = item as JObject;
                string nameText;
                if (entry != null)
                {
                    JToken nameToken = entry["Name"];
                    nameText = nameToken != null ? nameToken.Value<string>() : null;
                }
                else
                {
                    nameText = item != null ? item.Value<string>() : null;
                }
                string name = (nameText ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                // A port is kept only if it is a USBnnn name, not used by an installed printer,
                // and not already listed. Because seen ignores case, "usb001" and "USB001" yield
                // one entry, in the first spelling met.
                if (!UsbPortName.IsMatch(name))
                {
                    continue;
                }
                if (taken.Contains(name))
                {
                    continue;
                }
                if (!seen.Add(name))
                {
                    continue;
                }
                free.Add(name);
            }
            // Sorted by port number, not by text; see CompareUsbPorts.
            free.Sort(CompareUsbPorts);
            return free;
        }

        private static string Key(string text)
        {
            // Keeps only lowercased letters and digits, so "HP LaserJet-400 (Copy)" becomes
            // "hplaserjet400copy". Names that differ only in spacing or punctuation therefore
            // compare equal.
            var kept = new System.Text.StringBuilder();
            string source = (text ?? string.Empty).ToLowerInvariant();
            for (int index = 0; index < source.Length; index++)
            {
                char letter = source[index];
                if (char.IsLetterOrDigit(letter))
                {
                    kept.Append(letter);
                }
            }
            return kept.ToString();
        }

        public static JObject LanCandidate(WsDiscovery.Found printer, JToken printers, JToken ports, JArray store)
        {
            // When NetworkAddress.Normalize gives null for the discovered address, no candidate is
            // returned.
            string address = NetworkAddress.Normalize(printer.Address);
            if (address == null)
            {
                return null;
            }
            string name = printer.DisplayName;

            JArray installed = printers as JArray ?? new JArray();
            var takenPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken item in installed)
            {
                var entry = item as JObject;
                if (entry == null)
                {
                    continue;
                }
                JToken nameToken = entry["Name"];
                // The first installed printer whose name has the same Key hides the discovered
                // printer entirely.
                if (nameToken != null && nameToken.Type == JTokenType.String && Key((string)entry["Name"]) == Key(name))
                {
                    return null;
                }
                JToken portToken = entry["PortName"];
                if (portToken != null && portToken.Type == JTokenType.String)
                {
                    takenPorts.Add(((string)entry["PortName"]).Trim());
                }
            }
            // The address counts as taken if any installed port equals the bare address, the name
            // PortNameFor builds from it, or "IP_" plus the address.
            if (takenPorts.Contains(address) || takenPorts.Contains(NetworkAddress.PortNameFor(address)) || takenPorts.Contains("IP_" + address))
            {
                return null;
            }

            // The candidate has no port name and needsPort false. Its driver matches come from
            // DriverMatcher using the printer's MatchText, an empty second argument and the given
            // driver store.
            return new JObject
            {
                ["source"] = "network",
                ["name"] = name,
                ["address"] = address,
                ["portName"] = JValue.CreateNull(),
                ["needsPort"] = false,
                ["discoveredBy"] = "wsd",
                ["manufacturer"] = printer.Manufacturer == null ? JValue.CreateNull() : (JToken)new JValue(printer.Manufacturer),
                ["model"] = printer.Model == null ? JValue.CreateNull() : (JToken)new JValue(printer.Model),
                ["driverMatches"] = DriverMatcher.ToJson(DriverMatcher.Match(printer.MatchText, string.Empty, store))
            };
        }

        public static JArray FreeUsbPortDetails(JToken ports, JToken printers)
        {
            var descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            JArray list = ports as JArray;
            // Descriptions are read only from an array or a single object. Ports given as a bare
            // string are still listed by FreeUsbPorts, but with a null description.
            if (!(ports is JArray))
            {
                var single = ports as JObject;
                list = single != null ? new JArray(single) : new JArray();
            }
            foreach (JToken item in list)
            {
                var entry = item as JObject;
                if (entry == null)
                {
                    continue;
                }
                string name = entry["Name"] != null && entry["Name"].Type == JTokenType.String
                    ? ((string)entry["Name"]).Trim() : null;
                string description = entry["Description"] != null && entry["Description"].Type == JTokenType.String
                    ? ((string)entry["Description"]).Trim() : null;
                // When a port name appears twice, the first non-empty description is kept.
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(description) && !descriptions.ContainsKey(name))
                {
                    descriptions[name] = description;
                }
            }

            var details = new JArray();
            foreach (string port in FreeUsbPorts(ports, printers))
            {
                string description;
                // Each free port from FreeUsbPorts, in sorted order, becomes an object whose
                // description is null when none was found.
                details.Add(new JObject
                {
                    ["name"] = port,
                    ["description"] = descriptions.TryGetValue(port, out description) ? (JToken)new JValue(description) : JValue.CreateNull()
                });
            }
            return details;
        }

        private static int CompareUsbPorts(string a, string b)
        {
            int na;
            int nb;
            // Both names passed the USBnnn filter, so Substring(3) is safe. Example: "USB9" vs
            // "USB010" compares 9 with 10, so USB9 comes first. Equal numbers, such as "USB1" vs
            // "USB001", fall back to an ordinal text comparison that ignores case.
            bool va = int.TryParse(a.Substring(3), out na);
            bool vb = int.TryParse(b.Substring(3), out nb);
            if (va && vb && na != nb)
            {
                return na.CompareTo(nb);
            }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
