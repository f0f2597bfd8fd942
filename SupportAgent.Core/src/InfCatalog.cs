/*
 * Turns the text of a driver INF into model records and matches those records against device ids.
 * Parse first splits the text into sections and builds a string table. It then decides from
 * [Version] whether the INF is a printer or a ports driver; any other INF yields nothing. Next it
 * follows each manufacturer line to the model sections that fit the architecture, and emits one
 * InfModel per distinct name and id list. ClaimsDevice and ClaimsAnyId use only the HardwareIds
 * those records carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SupportAgent.Core
{
    // Reads a driver INF so the agent can recognize the models and PnP ids it declares.
    //
    // Only the [Version], [Strings], [Manufacturer] and model sections are read, and plain
    // `=` lines only. Install sections are never consulted.
    public sealed class InfModel
    {
        public InfModel(string infPath, InfKind kind, string name, string provider,
            IReadOnlyList<string> hardwareIds, string source)
        {
            InfPath =infPath;
            Kind =kind;
            Name =name;
            Provider =provider;
            HardwareIds =hardwareIds;
            Source =source;
        }

        public string InfPath { get; }
        public InfKind Kind { get; }
        public string Name { get; }
        public string Provider { get; }
        /// <summary>
        /// Does not include the install section name. The list can be empty.
        /// </summary>
        public IReadOnlyList<string> HardwareIds { get; }
        public string Source { get; }
    }

    public static class InfCatalog
    {
        private const string PrinterClassGuid ="{4d36e979-e325-11ce-bfc1-08002be10318}";
        private const string PortsClassGuid ="{4d36e978-e325-11ce-bfc1-08002be10318}";

        /// <summary>
        /// Matches a %key% token. "%%" alone does not match, because at least one non-% character
        /// is required.
        /// </summary>
        private static readonly Regex Token =
            new Regex(@"%([^%]+)%", RegexOptions.Compiled);
        /// <summary>
        /// Matches a name made only of a braced 36-character GUID; such entries are not taken as
        /// models.
        /// </summary>
        private static readonly Regex GuidName =
            new Regex(@"^\{[0-9a-fA-F-]{36}\}$", RegexOptions.Compiled);

        /// <summary>
        /// Null text parses as empty. The result is empty when [Version] names neither the printer
        /// nor the ports class, or when there is no [Manufacturer] section. is64Bit only changes
        /// which model sections are read.
        /// </summary>
        public static List<InfModel> Parse(string text, string infPath, string source,
            bool is64Bit)
        {
            var models =new List<InfModel>();
            var sections =Sections(text ?? string.Empty);

            // Entries of the undecorated [Strings] section always win; a localized
            // Strings.* section only fills keys not yet seen.
            var strings =new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var section in sections.Where(s=>
                s.Key.Equals("strings", StringComparison.OrdinalIgnoreCase) ||
                s.Key.StartsWith("strings.", StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var line in section.Value)
                {
                    var pair =SplitPair(line);
                    if (pair ==null) continue;
                    // Example: if key K is "A" in [Strings] and "B" in a localized section, it
                    // ends as A in either order. If only localized sections hold K, the one
                    // enumerated first keeps it.
                    if (!strings.ContainsKey(pair.Value.Key) ||
                        section.Key.Equals("strings", StringComparison.OrdinalIgnoreCase))
                        strings[pair.Value.Key] =Unquote(pair.Value.Value);
                }
            }

            string className =null, classGuid =null, provider =null;
            if (sections.TryGetValue("version", out var version))
            {
                foreach (var line in version)
                {
                    var pair =SplitPair(line);
                    if (pair ==null) continue;
                    // Each value is unquoted and then resolved, so Class=%Token% counts as a
                    // printer when the token maps to Printer.
                    var value =Resolve(Unquote(pair.Value.Value), strings);
                    if (pair.Value.Key.Equals("class", StringComparison.OrdinalIgnoreCase)) className=value;
                    else if (pair.Value.Key.Equals("classguid", StringComparison.OrdinalIgnoreCase)) classGuid=value;
                    else if (pair.Value.Key.Equals("provider", StringComparison.OrdinalIgnoreCase)) provider=value;
                }
            }

            InfKind kind;
            if (string.Equals(className, "printer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(classGuid, PrinterClassGuid, StringComparison.OrdinalIgnoreCase)) kind =InfKind.Printer;
            else if (string.Equals(className, "ports", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(classGuid, PortsClassGuid, StringComparison.OrdinalIgnoreCase)) kind =InfKind.Ports;
            else return models;

            // A manufacturer line has the form %Mfg%=Models,NTamd64,NTx86. The key resolves to the
            // manufacturer name, the first value part is the base model section, and the rest are
            // decorations.
            if (!sections.TryGetValue("manufacturer", out var manufacturer)) return models;
            // The key is the model name plus its joined id list. On 64-bit, a model listed in both
            // a generic .NT section and a .NTamd64 section is returned once. The same name with
            // different ids is kept twice.
            var seen =new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in manufacturer)
            {
                var pair =SplitPair(line);
                if (pair ==null) continue;
                var manufacturerName =Resolve(Unquote(pair.Value.Key), strings);
                var parts =pair.Value.Value.Split(',').Select(p=>p.Trim()).Where(p=>p.Length>0).ToList();
                if (parts.Count ==0) continue;
                foreach (var name in ModelSections(parts[0], parts.Skip(1).ToList(), is64Bit))
                {
                    List<string> entries;
                    if (!sections.TryGetValue(name, out entries)) continue;
                    foreach (var entry in entries)
                    {
                        var device =SplitPair(entry);
                        if (device ==null) continue;
                        // A model line has the form Name=InstallSection,Id1,Id2. The name is
                        // resolved, and blank or GUID-only names are skipped.
                        var deviceName =Resolve(Unquote(device.Value.Key), strings).Trim();
                        if (deviceName.Length ==0 || GuidName.IsMatch(deviceName)) continue;
                        // Skip(1) drops the install section. Each remaining id is unquoted,
                        // resolved and trimmed, and empty ones are dropped.
                        var ids =device.Value.Value.Split(',').Skip(1)
                            .Select(id =>Resolve(Unquote(id.Trim()), strings).Trim())
                            .Where(id =>id.Length >0)
                            .ToList();
                        if (!seen.Add(deviceName +"|" +string.Join(",", ids))) continue;
                        models.Add(new InfModel(infPath, kind, deviceName,
                            provider ??manufacturerName, ids, source));
                    }
                }
            }
            return models;
        }

        // Model sections to read for this architecture: matching .NTamd64/.NTx86 and
        // generic .NT decorations in listed order, then the undecorated section on x86.
        private static IEnumerable<string> ModelSections(string baseName,
            List<string> decorations, bool is64Bit)
        {
            // Example for base Models: with no decorations, x86 reads Models and x64 reads
            // nothing. With NTamd64,NTx86, x64 reads Models.NTamd64, while x86 reads Models.NTx86
            // and then Models.
            if (decorations.Count ==0)
            {
                if (!is64Bit) yield return baseName;
                yield break;
            }
            foreach (var decoration in decorations)
            {
                var d =decoration.ToLowerInvariant();
                // A generic NT or NT.<version> decoration matches either architecture. The ntarm
                // and ntia64 tests exclude those prefixes. NTamd64.10.0 matches 64-bit through the
                // prefix test.
                if ((d.StartsWith("ntamd64") && is64Bit) ||
                    (d.StartsWith("ntx86") && !is64Bit) ||
                    ((d =="nt" || d.StartsWith("nt.")) && !d.StartsWith("ntarm") && !d.StartsWith("ntia64")))
                    yield return baseName +"." +decoration;
            }
            if (!is64Bit) yield return baseName; // Windows falls back to undecorated on x86
        }

        // A driver claims a device only on a structural match of its PnP id: the
        // declared id must be followed by the end of the instance id, a backslash or
        // an ampersand.
        public static bool ClaimsDevice(InfModel model, string instanceId)
        {
            // Example with declared USBPRINT\VENDORMODEL: the instance USBPRINT\VENDORMODEL\7&1
            // matches through the backslash. USBPRINT\VENDORMODEL matches exactly.
            // USBPRINT\VENDORMODEL2 fails because the next character is 2.
            if (instanceId ==null || instanceId.Length ==0) return false;
            foreach (var declared in model.HardwareIds)
            {
                // Ids shorter than 8 characters are ignored.
                if (declared.Length <8) continue;
                if (!instanceId.StartsWith(declared, StringComparison.OrdinalIgnoreCase)) continue;
                if (instanceId.Length ==declared.Length) return true;
                var next =instanceId[declared.Length];
                if (next =='\\' || next =='&') return true;
            }
            return false;
        }

        // True when the driver declares, exactly, one of the ids the device offers
        // (ids shorter than 8 characters are ignored).
        public static bool ClaimsAnyId(InfModel model, System.Collections.Generic.IEnumerable<string> deviceIds)
        {
            foreach (var id in deviceIds)
            {
                // The length filter applies to the device's ids. A declared id that passes the
                // case-insensitive equality has the same length anyway.
                if (id.Length <8) continue;
                if (model.HardwareIds.Any(d =>string.Equals(d, id, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Splits on \n, strips comments and trims each line. A line ending in a backslash is
        /// joined with the next one, so a=1,\ followed by 2 becomes a=1,2. Lines before the first
        /// header are dropped, and a repeated header appends to the existing list.
        /// </summary>
        private static Dictionary<string, List<string>> Sections(string text)
        {
            var sections =new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> current =null;
            string pending =null;
            foreach (var raw in text.Split('\n'))
            {
                var line =StripComment(raw).Trim();
                if (pending !=null) { line =pending +line; pending =null; }
                if (line.EndsWith("\\")) { pending =line.Substring(0, line.Length -1); continue; }
                if (line.Length ==0) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name =line.Substring(1, line.Length -2).Trim();
                    if (!sections.TryGetValue(name, out current))
                    {
                        current =new List<string>();
                        sections[name] =current;
                    }
                    continue;
                }
                if (current !=null) current.Add(line);
            }
            return sections;
        }

        private static string StripComment(string line)
        {
            var quoted =false;
            for (var i =0; i <line.Length; i++)
            {
                // A semicolon inside double quotes is kept as text, so X="a;b" ;note becomes
                // X="a;b". A doubled quote toggles the state twice and leaves it unchanged.
                if (line[i] =='"') quoted =!quoted;
                else if (line[i] ==';' && !quoted) return line.Substring(0, i);
            }
            return line.TrimEnd('\r');
        }

        /// <summary>
        /// Splits at the first = outside double quotes into a trimmed key and value. A line with no
        /// such = or with an empty key gives null, and callers skip it.
        /// </summary>
        private static KeyValuePair<string, string>? SplitPair(string line)
        {
            var quoted =false;
            for (var i =0; i <line.Length; i++)
            {
                if (line[i] =='"') quoted =!quoted;
                else if (line[i] =='=' && !quoted)
                {
                    var key =line.Substring(0, i).Trim();
                    if (key.Length ==0) return null;
                    return new KeyValuePair<string, string>(key, line.Substring(i +1).Trim());
                }
            }
            return null;
        }

        private static string Unquote(string value)
        {
            var v =value.Trim();
            // Removes one pair of enclosing quotes and turns doubled quotes into single ones, so
            // "say ""hi""" becomes say "hi". Other text is returned trimmed only.
            if (v.Length >=2 && v[0] =='"' && v[v.Length -1] =='"')
                v =v.Substring(1, v.Length -2).Replace("\"\"", "\"");
            return v;
        }

        private static string Resolve(string value, Dictionary<string, string> strings)
        {
            // Replaces each token in a single pass. An unknown key keeps its %key% text, and a
            // replacement that itself contains %tokens% is not expanded again.
            return Token.Replace(value, match =>
            {
                string resolved;
                return strings.TryGetValue(match.Groups[1].Value, out resolved) ? resolved : match.Value;
            });
        }
    }
}
