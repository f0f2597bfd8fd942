using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SupportAgent.Core
{
    /// <summary>One present COM-port device — a USB-serial bridge or a Windows port.</summary>
    public sealed class SerialDevice
    {
        public SerialDevice(string name, string instanceId, string comPort, string chip, bool needsDriver, bool usb)
        {
            Name = name;
            InstanceId = instanceId;
            ComPort = comPort;
            Chip = chip;
            NeedsDriver = needsDriver;
            Usb = usb;
        }

        public string Name { get; }
        public string InstanceId { get; }
        public string ComPort { get; }
        /// <summary>The bridge family, or null when the vendor is not a known bridge.</summary>
        public string Chip { get; }
        /// <summary>No working COM port was found for the device.</summary>
        public bool NeedsDriver { get; }
        public bool Usb { get; }
    }

    /// <summary>
    /// Which COM ports and USB-serial bridges are present, read from PnP rows
    /// produced by <see cref="Script"/>.
    /// </summary>
    public static class SerialPorts
    {
        /// <summary>
        /// Lists present Ports-class devices plus USB or FTDIBUS devices from the four bridge
        /// vendors in Chips, even those with no driver yet.
        /// </summary>
        public const string Script = @"Get-PnpDevice -PresentOnly | Where-Object { $_.Class -eq 'Ports' -or $_.InstanceId -match '^(USB|FTDIBUS)\\VID_(1A86|067B|0403|10C4)&' } | Select-Object FriendlyName, InstanceId, Class, Status | ConvertTo-Json -Compress";

        /// <summary>
        /// Takes the COM number from a name such as "USB-SERIAL CH340 (COM5)".
        /// </summary>
        static readonly Regex ComName = new Regex(@"\((COM\d{1,3})\)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        static readonly Regex VendorId = new Regex(@"VID_([0-9A-F]{4})", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        static readonly Dictionary<string, string> Chips = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["1A86"] = "CH340",
            ["067B"] = "Prolific PL2303",
            ["0403"] = "FTDI",
            ["10C4"] = "Silicon Labs CP210x",
        };

        /// <summary>
        /// Parses the script's rows. Bluetooth-enumerated rows are skipped, and so are
        /// Ports-class rows whose name carries no (COMn). A Ports-class row not in error is
        /// offered under its COM number; every other row is a device that still needs its driver.
        /// </summary>
        public static List<SerialDevice> Classify(JToken rows)
        {
            // ConvertTo-Json emits a bare object for a single row and may emit nothing, so both
            // shapes are normalised to an array.
            var arr = rows as JArray ?? (rows is JObject one ? new JArray(one) : new JArray());
            var found = new List<SerialDevice>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in arr.OfType<JObject>())
            {
                // A row with no name gets a placeholder so it can still be listed and
                // deduplicated.
                var name = Text(row, "FriendlyName") ?? "Thiết bị cổng COM";
                var instanceId = Text(row, "InstanceId");
                var cls = Text(row, "Class");
                var status = Text(row, "Status");

                // Bluetooth serial ports are left out of this list.
                if (instanceId != null && instanceId.StartsWith(@"BTHENUM\", StringComparison.OrdinalIgnoreCase))
                    continue;

                var com = ComName.Match(name);
                // A port without a COM number in its name cannot be offered, so it is skipped
                // entirely.
                if (string.Equals(cls, "Ports", StringComparison.OrdinalIgnoreCase) && !com.Success)
                    continue;

                var isUsb = instanceId != null &&
                    (instanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) ||
                     instanceId.StartsWith(@"FTDIBUS\", StringComparison.OrdinalIgnoreCase));
                var bridge = instanceId == null ? null : VendorId.Match(instanceId);
                string chip;
                // An unrecognised vendor id leaves Chip null instead of failing the row.
                var chipName = bridge != null && bridge.Success && Chips.TryGetValue(bridge.Groups[1].Value, out chip) ? chip : null;

                // A Ports-class row reported in Error is treated as needing its driver, not as a
                // usable port.
                var printPort = string.Equals(cls, "Ports", StringComparison.OrdinalIgnoreCase) &&
                    com.Success && !string.Equals(status, "Error", StringComparison.OrdinalIgnoreCase);
                // Usable ports dedupe by COM number, others by instance id or, failing that, name;
                // the first row wins.
                var key = printPort ? com.Groups[1].Value : instanceId ?? name;
                if (!seen.Add(key)) continue;
                // COM numbers are upper-cased so "com3" and "COM3" read the same downstream.
                found.Add(new SerialDevice(name, instanceId, printPort ? com.Groups[1].Value.ToUpperInvariant() : null, chipName, !printPort, isUsb));
            }
            return found;
        }

        static string Text(JObject row, string key)
        {
            var v = row[key];
            if (v == null || v.Type != JTokenType.String) return null;
            var s = v.Value<string>().Trim();
            return s.Length == 0 ? null : s;
        }
    }
}
