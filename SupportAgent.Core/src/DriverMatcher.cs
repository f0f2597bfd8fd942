using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>An installed Windows driver-store package that plausibly matches a device.
    /// <c>manufacturer</c> is Windows' vendor display name and is not parsed here.</summary>
    public sealed class DriverCandidate
    {
        public DriverCandidate(string driver, string? manufacturer, double score, bool generic)
        {
            Driver = driver;
            Manufacturer = manufacturer;
            Score = score;
            Generic = generic;
        }

        public string Driver { get; }

        public string? Manufacturer { get; }

        public double Score { get; }

        /// <summary>True for class drivers (Class Driver / Generic / V4 / Basic) — these pass on a
        /// device-manager install but usually cannot print.</summary>
        public bool Generic { get; }
    }

    /// <summary>Pure ranking of installed Windows driver-store packages against one
    /// PnP device, so an agent can decide between <c>install_device_driver</c> (local) and
    /// downloading a model-specific package. No I/O: extraction and enumeration stay in the checks.</summary>
    public static class DriverMatcher
    {
        /// <summary>Words that say "class driver": they install a device but rarely print, and a
        /// model-specific package should outrank them.</summary>
        private static readonly Regex GenericDriver = new Regex(
            @"\b(class driver|generic|v4|basic)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Words that name the product class or filler rather than a model; they never count
        /// as model words.</summary>
        private static readonly HashSet<string> NonModelWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "printer", "printers", "printing", "series", "driver", "drivers", "device", "devices",
            "class", "usb", "port", "no", "not", "attached", "unknown", "generic", "the", "for",
            "and", "with", "mobile",
        };

        /// <summary>Brand tokens. A package must never match on the vendor brand alone
        /// (Brother DCP vs Brother HL), so the queried device's vendor token is excluded from scoring.</summary>
        private static readonly HashSet<string> VendorTokens = new HashSet<string>(StringComparer.Ordinal)
        {
            "hp", "canon", "epson", "brother", "lexmark", "samsung", "xerox", "zebra", "ricoh", "fuji",
            "konica", "minolta",
        };

        /// <summary>True when a driver name reads as a generic class driver.</summary>
        public static bool IsGeneric(string? driverName) => GenericDriver.IsMatch(driverName ?? string.Empty);

        private static HashSet<string> Tokenize(string? value)
        {
            var tokens = new HashSet<string>(StringComparer.Ordinal);
            // Tokens shorter than two characters are dropped, so single letters and digits never
            // affect matching.
            if (value == null || value.Length == 0) return tokens;
            foreach (var piece in Regex.Split(value, "[^a-zA-Z0-9]+"))
            {
                var token = piece.Trim().ToLowerInvariant();
                if (token.Length >= 2) tokens.Add(token);
            }
            return tokens;
        }

        /// <summary>
        /// Only the first brand token found in the device name is excluded; other brand tokens in a
        /// driver name still count.
        /// </summary>
        private static string? VendorTokenOf(string deviceName) =>
            Tokenize(deviceName).FirstOrDefault(VendorTokens.Contains);

        /// <param name="driverStore">Elements carry at least <c>Name</c> and <c>Manufacturer</c>.</param>
        public static List<DriverCandidate> Match(string? deviceName, string? instanceId, JArray driverStore)
        {
            var ranked = new List<DriverCandidate>();
            // The instance id adds its tokens, so hardware id fragments can match model words in
            // driver names.
            var wanted = Tokenize((deviceName ?? string.Empty) + " " + (instanceId ?? string.Empty));
            if (wanted.Count == 0) return ranked;
            var vendor = VendorTokenOf(deviceName ?? string.Empty);

            foreach (var item in driverStore.OfType<JObject>())
            {
                var name = (item["Name"]?.Type == JTokenType.String ? item["Name"].Value<string>() : null) ?? string.Empty;
                name = name.Trim();
                if (name.Length == 0) continue;
                var driverTokens = Tokenize(name);
                if (driverTokens.Count == 0) continue;

                var overlap = 0;
                var modelWords = 0;
                foreach (var token in driverTokens)
                {
                    if (string.Equals(token, vendor, StringComparison.Ordinal)) continue;   // brand alone never matches
                    if (NonModelWords.Contains(token)) continue;                            // nor does a class word
                    modelWords++;
                    // Each shared word counts twice, so a driver with up to twice as many model
                    // words as matches still reaches 1.0. Example: 1 match over 2 model words
                    // gives 2/2 = 1.0; 1 over 3 gives 0.67.
                    if (wanted.Contains(token)) overlap += 2;
                }
                // A driver whose words are all brand or class words never becomes a candidate.
                if (modelWords == 0 || overlap == 0) continue;

                var score = Math.Round(Math.Min(1d, (double)overlap / modelWords), 2, MidpointRounding.AwayFromZero);
                // Below half, too few model words match for the driver to be listed.
                if (score < 0.5) continue;

                var manufacturer = item["Manufacturer"]?.Type == JTokenType.String ? item["Manufacturer"].Value<string>() : null;
                ranked.Add(new DriverCandidate(name, manufacturer, score, IsGeneric(name)));
            }

            // Order is score descending, then non-generic first, then ordinal name, so the output
            // is deterministic.
            ranked.Sort(delegate(DriverCandidate a, DriverCandidate b)
            {
                var byScore = b.Score.CompareTo(a.Score);
                if (byScore != 0) return byScore;
                var byGeneric = a.Generic.CompareTo(b.Generic);   // real model drivers before class drivers
                if (byGeneric != 0) return byGeneric;
                return string.CompareOrdinal(a.Driver, b.Driver);
            });
            // At most five candidates are returned.
            return ranked.Take(5).ToList();
        }

        public static JArray ToJson(List<DriverCandidate> candidates)
        {
            var result = new JArray();
            foreach (var candidate in candidates)
            {
                result.Add(new JObject
                {
                    ["driver"] = candidate.Driver,
                    ["manufacturer"] = candidate.Manufacturer == null ? JValue.CreateNull() : new JValue(candidate.Manufacturer),
                    ["score"] = candidate.Score,
                    ["generic"] = candidate.Generic,
                });
            }
            return result;
        }
    }
}
