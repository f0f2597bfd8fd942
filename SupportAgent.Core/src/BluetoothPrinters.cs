using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core;

/// <summary>
/// A classic-Bluetooth radio from the BTHENUM enumerator. Carrying the address in the id is what
/// lets the same model twice stay two choices.
/// </summary>
public sealed class BluetoothPrinterInfo
{
    public BluetoothPrinterInfo(
        string id, string name, string address, bool paired, int? classMajor, bool? serialPort)
    {
        Id = id; Name = name; Address = address; Paired = paired;
        ClassMajor = classMajor; SerialPort = serialPort;
    }

    public string Id { get; }
    public string Name { get; }
    /// <summary>The radio address, 12 hex characters.</summary>
    public string Address { get; }
    public bool Paired { get; }
    public int? ClassMajor { get; }
    public bool? SerialPort { get; }
    public BluetoothKind Kind => BluetoothPrinters.Classify(Name, ClassMajor, SerialPort);
}

/// <summary>
/// Finding receipt printers among classic-Bluetooth radios, the COM port each is paired on, and
/// the name of the queue it is set up under.
/// </summary>
public static class BluetoothPrinters
{
    private static readonly Regex PrinterName = new Regex(
        "print|^\\s*pos\\b|\\bpos[-_ ]?\\d|\\bpt-?\\d{2,3}|\\bmpt|^\\s*xp-|\\brpp|\\bmtp-|thermal" +
        "|receipt|\\bbill\\b|58\\s*mm|80\\s*mm|\\blabel\\b|\\btm-[a-z]?\\d|\\bsrp-?\\d",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// A receipt printer named by model rather than by function: XP-58, PT-210, MPT-II, RPP02,
    /// MTP-3, TM-T20, SRP-350, ZJ-5890, GP-U80, HPRT TP806, SUNMI V2, GOOJPRT.
    /// </summary>
    private static readonly Regex ModelName = new Regex(
        "^\\s*(xp-|pt-?\\d|mpt|rpp|mtp-|tm-|srp-?\\d|zj-?\\d|gp-?\\d|hprt|sunmi|goojprt)",
        RegexOptions.IgnoreCase);

    public const int ImagingClass = 0x06;

    /// <summary>The pairing codes tried when a printer asks for one.</summary>
    public static readonly IReadOnlyList<string> DefaultPins = new[] { "0000", "1234" };

    /// <summary>
    /// A printer when the device class says imaging (and it is not known to lack a serial port),
    /// or when its name gives the function away. A serial port with a name that says nothing is
    /// only a candidate, for a person to decide on.
    /// </summary>
    public static BluetoothKind Classify(string name, int? classMajor, bool? serialPort)
    {
        var text = name ?? string.Empty;
        // A null serial answer counts as possibly present. Only an explicit false rules out the
        // imaging class.
        if (classMajor == ImagingClass && serialPort != false)
        {
            return BluetoothKind.Printer;
        }
        // The name alone is enough, with or without a serial port or device class.
        if (text.Length > 0 && PrinterName.IsMatch(text))
        {
            return BluetoothKind.Printer;
        }
        // An unnamed radio is never even a candidate, because a person would have nothing to judge
        // it by.
        return (serialPort ?? false) && text.Length > 0 ? BluetoothKind.Maybe : BluetoothKind.Other;
    }

    /// <summary>
    /// The paper width a name suggests: 80 when it carries 80 and not 58, 58 otherwise.
    /// </summary>
    public static int Width(string name)
    {
        var text = name ?? string.Empty;
        // The lookarounds need 80 and 58 to stand alone. "POS-80" gives 80. "58/80mm" gives 58.
        // "X800" gives 58.
        return Regex.IsMatch(text, @"(?<!\d)80(?!\d)") && !Regex.IsMatch(text, @"(?<!\d)58(?!\d)") ? 80 : 58;
    }

    /// <summary>
    /// The name the queue is asked for: the printer's own name when its model is on the list,
    /// otherwise "Printer POS-" plus the width.
    /// </summary>
    public static string QueryName(string name)
    {
        // Trimmed so the queue lookup matches names with stray surrounding spaces.
        return ModelName.IsMatch(name) ? name.Trim() : "Printer POS-" + Width(name);
    }

    /// <summary>
    /// A radio address as bare upper-case hex digits, the form <see cref="LinkOf"/> yields.
    /// </summary>
    public static string CompactAddress(string address)
    {
        // Strips separators, so "aa:bb:cc:dd:ee:ff" and "AABBCCDDEEFF" compare equal.
        return new string((address ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// The COM port a radio address is paired on, read out of the ports' friendly names and
    /// instance ids, or null when none matches.
    /// </summary>
    public static string ComPortFor(string address, IEnumerable<(string Name, string InstanceId)> ports)
    {
        var compact = CompactAddress(address);
        // Any input that is not a full 12-digit address has no port.
        if (compact.Length != 12)
        {
            return null;
        }
        foreach (var port in ports)
        {
            var link = LinkOf(port.Name, port.InstanceId);
            // The first matching port wins. Any later ports with the same address are not looked
            // at.
            if (link is { } found && found.Address == compact)
            {
                return found.Port;
            }
        }
        return null;
    }

    /// <summary>
    /// The port and address a BTHENUM port is drawn from - a COM number and 12 hex digits that
    /// are not all zero - or null for every port that is not of that form.
    /// </summary>
    public static (string Port, string Address)? LinkOf(string name, string instanceId)
    {
        // Upper-cased first, so both the prefix test and the address are case-insensitive and the
        // address is returned upper-case.
        var id = (instanceId ?? string.Empty).ToUpperInvariant();
        if (!id.StartsWith("BTHENUM\\", StringComparison.Ordinal))
        {
            return null;
        }
        var match = LinkAddress.Match(id);
        // An all-zero address is rejected, so it can never match a radio.
        if (!match.Success || match.Groups[1].Value.All(c => c == '0'))
        {
            return null;
        }
        // The COM number comes only from the parenthesised part of the friendly name, for example
        // "Standard Serial over Bluetooth link (COM5)" gives COM5.
        var port = Regex.Match(name ?? string.Empty, @"\((COM\d{1,3})\)", RegexOptions.IgnoreCase);
        return port.Success ? (port.Groups[1].Value.ToUpperInvariant(), match.Groups[1].Value) : null;
    }

    /// <summary>
    /// The name the queue is created under: the generic receipt queue name for the width when one
    /// is given, otherwise the printer's own name.
    /// </summary>
    public static string QueueName(string name, int? genericWidth)
    {
        // The suffix keeps a Bluetooth queue apart from a queue with the same base name on another
        // connection.
        var label = genericWidth is { } width ? StandaloneSetup.GenericReceiptQueueName(width) : name.Trim();
        return label + " (Bluetooth)";
    }

    // The radio address at the end of a BTHENUM instance id, before the service suffix.
    private static readonly Regex LinkAddress = new Regex("&([0-9A-F]{12})_[0-9A-F]+$", RegexOptions.IgnoreCase);
}

/// <summary>
/// The answers a person gave about Bluetooth findings - a radio that is the same printer as a
/// USB one, or one that is not theirs - and which radio each queue was set up for. Kept in one
/// JSON file under the machine-wide application data, so every user on the machine shares it.
/// </summary>
public sealed class BluetoothChoices
{
    private readonly string _path;

    public BluetoothChoices(string path)
    {
        _path = path;
    }

    public static string DefaultPath
    {
        get
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PelvaNix", "CaiMayIn", "bluetooth.json");
        }
    }

    /// <summary>Answered once - never find it again.</summary>
    public bool IsSameAsUsb(string address) => Read("sameAsUsb").Contains(BluetoothPrinters.CompactAddress(address));

    /// <summary>Somebody else's radio, paired here anyway: never offered as a choice.</summary>
    public bool IsNotMine(string address) => Read("notMine").Contains(BluetoothPrinters.CompactAddress(address));

    public void MarkSameAsUsb(string address) => Add("sameAsUsb", address);
    public void MarkNotMine(string address) => Add("notMine", address);

    /// <summary>queue name to the radio address that was set up under it.</summary>
    public Dictionary<string, string> Queues()
    {
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing, unreadable or malformed file, or a "queues" value that is not an object,
        // gives an empty map.
        if (Root()?["queues"] is JObject entries)
        {
            foreach (var entry in entries)
            {
                // The map ignores case in queue names. If the file holds two keys differing only
                // in case, the later one wins.
                found[entry.Key] = entry.Value?.ToString() ?? string.Empty;
            }
        }
        return found;
    }

    public void RememberQueue(string queue, string address)
    {
        var addr = BluetoothPrinters.CompactAddress(address);
        // Bad addresses and blank queue names are dropped silently, so nothing unusable is stored.
        if (addr.Length != 12 || queue.Trim().Length == 0)
        {
            return;
        }
        // Writing back the whole root keeps the sameAsUsb and notMine lists stored beside the
        // queues.
        var root = Root() ?? new JObject();
        var entries = root["queues"] as JObject ?? new JObject();
        // Overwrites any radio already recorded for this exact key.
        entries[queue] = addr;
        root["queues"] = entries;
        Save(root);
    }

    private JObject Root()
    {
        try
        {
            // A parse failure counts as no file. The next Save then replaces the file completely.
            return System.IO.File.Exists(_path) ? JObject.Parse(System.IO.File.ReadAllText(_path)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Save(JObject root)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
            // Write failures, such as no rights to the shared folder, are swallowed. The answer is
            // simply not remembered.
            System.IO.File.WriteAllText(_path, root.ToString());
        }
        catch (Exception)
        {
        }
    }

    private HashSet<string> Read(string list)
    {
        try
        {
            if (!System.IO.File.Exists(_path))
            {
                // Ordinal comparison works because every stored value went through CompactAddress
                // and is upper-case.
                return new HashSet<string>(StringComparer.Ordinal);
            }
            var array = JObject.Parse(System.IO.File.ReadAllText(_path))[list] as JArray
                        ?? new JArray();
            // Entries are read as their string form, so a non-string entry never matches an
            // address.
            return new HashSet<string>(array.Select(token => token.ToString()), StringComparer.Ordinal);
        }
        catch (Exception)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Adds an address to a list in the file, sorted and capped at 64. A corrupt file counts as
    /// none, and the save writes it back whole; one that cannot be read is not written.
    /// </summary>
    private void Add(string list, string address)
    {
        var addr = BluetoothPrinters.CompactAddress(address);
        if (addr.Length != 12)
        {
            return;
        }
        JObject root;
        try
        {
            // A corrupt file is replaced by an empty root, so its other lists and queues are lost
            // on save. One that cannot be read just now (locked, no rights) is left as it is.
            root = System.IO.File.Exists(_path) ? JObject.Parse(System.IO.File.ReadAllText(_path)) : new JObject();
        }
        catch (JsonException)
        {
            root = new JObject();
        }
        catch (Exception)
        {
            return;
        }
        var array = root[list] as JArray ?? new JArray();
        // Adding to a set means repeating a mark does not duplicate the address.
        var existing = new HashSet<string>(array.Select(t => t.ToString()), StringComparer.Ordinal) { addr };
        // The new address is always kept; past the cap of 64 the highest of the others go.
        root[list] = new JArray(existing.OrderBy(a => a != addr).ThenBy(a => a, StringComparer.Ordinal).Take(64)
            .OrderBy(a => a, StringComparer.Ordinal));
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
            System.IO.File.WriteAllText(_path, root.ToString());
        }
        catch (Exception)
        {
        }
    }
}
