/*
 * Normalises printer orientation names and keeps one chosen orientation per print queue in a JSON
 * file. PrintOrientation.Parse maps free text to one of four canonical names or null, and Next
 * steps through the names a printer supports. OrientationChoices re-reads the whole file on every
 * call, matches queue names case-insensitively, and writes the whole object back after a change.
 * When Load gives null because the file cannot be read, Get returns null and Set and Forget return
 * without writing, so the other queues' entries are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public static class PrintOrientation
    {
        public const string Portrait = "Portrait";
        public const string ReversePortrait = "ReversePortrait";
        public const string Landscape = "Landscape";
        public const string ReverseLandscape = "ReverseLandscape";

        /// <summary>
        /// The order of this array is the cycling order Next uses, and also the order Parse tries
        /// names in.
        /// </summary>
        public static readonly string[] All = new[] { Portrait, ReversePortrait, Landscape, ReverseLandscape };

        public const string SetupDefault = ReversePortrait;

        public static string Parse(string value)
        {
            // Only the text after the last colon is compared, so "Orientation:landscape" gives
            // "Landscape"; input that names none of the four gives null.
            string text = (value ?? string.Empty).Trim();
            int colon = text.LastIndexOf(':');
            if (colon >= 0)
            {
                text = text.Substring(colon + 1);
            }
            return All.FirstOrDefault(name => string.Equals(name, text, StringComparison.OrdinalIgnoreCase));
        }

        public static string Next(string current, IReadOnlyCollection<string> supported)
        {
            // Options keep All's order and include only names the printer reports, ignoring case;
            // if it reports none of them, the result is null.
            var options = All.Where(name => supported.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList();
            if (options.Count == 0)
            {
                return null;
            }
            // Example: options [Portrait, Landscape] and current "landscape" gives at = 1 and (1 +
            // 1) % 2 = 0, so Portrait. A null or unrecognised current gives -1 and so the first
            // option.
            int at = current == null ? -1 : options.FindIndex(name => string.Equals(name, Parse(current), StringComparison.OrdinalIgnoreCase));
            return options[(at + 1) % options.Count];
        }
    }

    public sealed class OrientationChoices
    {
        private readonly string _path;

        public OrientationChoices(string path)
        {
            _path = path;
        }

        /// <summary>
        /// This is the machine-wide common application data folder, so every user account on the
        /// machine reads and writes the same file.
        /// </summary>
        public static string DefaultPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "PelvaNix", "CaiMayIn", "huong-in.json");
            }
        }

        public string Get(string queue)
        {
            JToken token;
            // Returns null both when the file is unreadable (Load gives null) and when no key
            // matches the queue, ignoring case.
            if (Load()?.TryGetValue(queue, StringComparison.OrdinalIgnoreCase, out token) != true)
            {
                return null;
            }
            return PrintOrientation.Parse(token == null ? null : token.ToString());
        }

        public void Set(string queue, string orientation)
        {
            // The orientation is checked before the file is touched, so a bad value throws
            // ArgumentException and leaves the file unchanged.
            string value = PrintOrientation.Parse(orientation)
                ?? throw new ArgumentException("unknown orientation", nameof(orientation));
            JObject all = Load();
            if (all == null) return;
            // Every key that differs from the queue only in case is removed, so one entry remains,
            // spelled as given. The names are copied with ToList first because removing properties
            // while enumerating them would fail.
            foreach (
                string key in
                    all.Properties()
                        .Where(p => string.Equals(p.Name, queue, StringComparison.OrdinalIgnoreCase))
                        .Select(p => p.Name)
                        .ToList())
            {
                all.Remove(key);
            }
            all[queue] = value;
            Save(all);
        }

        public void Forget(string queue)
        {
            JObject all = Load();
            if (all == null) return;
            var keys =
                all.Properties()
                    .Where(p => string.Equals(p.Name, queue, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.Name)
                    .ToList();
            // When no key matches, the method returns without writing, so the file is left as it
            // was.
            if (keys.Count == 0)
            {
                return;
            }
            foreach (string key in keys)
            {
                all.Remove(key);
            }
            Save(all);
        }

        /// <summary>
        /// A missing or malformed file counts as empty, so a bad file is replaced on the next
        /// Save. A file that cannot be read just now (locked, no rights) gives null, and is not
        /// saved over, so the other queues' orientations in it are kept.
        /// </summary>
        private JObject Load()
        {
            try
            {
                return File.Exists(_path) ? JObject.Parse(File.ReadAllText(_path)) : new JObject();
            }
            catch (JsonException)
            {
                return new JObject();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Save(JObject all)
        {
            try
            {
                // Creates the folder for the first save. Any write failure is swallowed, so the
                // change is then simply not kept.
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, all.ToString());
            }
            catch (Exception)
            {
            }
        }
    }
}
