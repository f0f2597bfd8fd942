using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public sealed class HealthFacts
    {
        private HealthFacts(bool spoolerRunning, bool spoolerDisabled, Dictionary<string, string> bluetoothQueues)
        {
            SpoolerRunning = spoolerRunning;
            SpoolerDisabled = spoolerDisabled;
            BluetoothQueues = bluetoothQueues;
        }

        /// <summary>Đọc JSON mà <see cref="PrinterDoctor.Script"/> in ra.</summary>
        public static HealthFacts Parse(JObject json)
        {
            // The script has no field for the queue-to-radio map: it is the one the Bluetooth
            // setup keeps on disk, so a queue whose COM port is gone can still be recognised.
            return Parse(json, new BluetoothChoices(BluetoothChoices.DefaultPath).Queues());
        }

        internal static HealthFacts Parse(JObject json, Dictionary<string, string> bluetoothQueues)
        {
            var spooler = json["spooler"] as JObject;
            var facts = new HealthFacts(
                string.Equals(Text(spooler?["status"]), "Running", StringComparison.OrdinalIgnoreCase),
                string.Equals(Text(spooler?["startType"]), "Disabled", StringComparison.OrdinalIgnoreCase),
                bluetoothQueues);
            foreach (JObject row in Items(json["queues"]).OfType<JObject>())
            {
                // Name and port are never null, because the doctor calls string methods on both.
                facts.Queues.Add(new HealthQueue(
                    Text(row["name"]) ?? string.Empty,
                    Text(row["port"]) ?? string.Empty,
                    Text(row["driver"]) ?? string.Empty,
                    Int(row["status"]),
                    Bool(row["workOffline"]),
                    Int(row["jobs"]),
                    Int(row["jobErrors"]),
                    Int(row["oldestJobMinutes"])));
            }
            foreach (JObject row in Items(json["devices"]).OfType<JObject>())
            {
                string id = Text(row["id"]);
                // A USBPRINT instance id ends in the port it sits on ("…&USB001"), which is the only
                // link from a device to the queues.
                facts.Devices.Add(new HealthDevice(id, Text(row["name"]), Bool(row["present"]), Int(row["problem"]),
                    CommandHandlers.UsbPortFromInstanceId(id), PrinterDoctor.ModelOf(id)));
            }
            facts.UsbProblems.AddRange(Items(json["usbProblems"]).Select(t => Text(t) ?? string.Empty));
            foreach (string driver in Items(json["drivers"]).Select(Text).Where(d => !string.IsNullOrEmpty(d)))
            {
                facts.Drivers.Add(driver);
            }
            foreach (JObject row in Items(json["ports"]).OfType<JObject>())
            {
                string name = Text(row["name"]);
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                // The script casts PrinterHostAddress to string, so a port with no host reads "";
                // callers test Host for null.
                facts.Ports[name] = new HealthPort(Blank(Text(row["host"])), Int(row["number"]), Blank(Text(row["wsdHost"])), Int(row["wsdNumber"]));
            }
            foreach (JObject row in Items(json["btPorts"]).OfType<JObject>())
            {
                var link = BluetoothPrinters.LinkOf(Text(row["name"]), Text(row["id"]));
                if (link != null)
                {
                    facts.BluetoothComs[link.Value.Port] = link.Value.Address;
                }
            }
            return facts;
        }

        public List<HealthQueue> Queues { get; } = new List<HealthQueue>();
        public List<HealthDevice> Devices { get; } = new List<HealthDevice>();
        public List<string> UsbProblems { get; } = new List<string>();
        public HashSet<string> Drivers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, HealthPort> Ports { get; } = new Dictionary<string, HealthPort>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Cổng COM ("COM5") → địa chỉ Bluetooth 12 chữ số hex.</summary>
        public Dictionary<string, string> BluetoothComs { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Tên hàng in → địa chỉ Bluetooth mà hàng đó được cài cho.</summary>
        public Dictionary<string, string> BluetoothQueues { get; }
        /// <summary>
        /// Always null: the script does not read the radio's state, and null lets the doctor go on
        /// with its other Bluetooth checks.
        /// </summary>
        public string BluetoothRadio { get; }
        public Dictionary<string, bool> ComPorts { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, bool> Reachable { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public List<LanPrinter> Lan { get; set; } = new List<LanPrinter>();
        public List<string> LocalPrefixes { get; } = new List<string>();
        public bool SpoolerRunning { get; }
        public bool SpoolerDisabled { get; }

        // ConvertTo-Json writes a lone row as a bare value rather than a one-item array, and a
        // missing list as null.
        private static IEnumerable<JToken> Items(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return Enumerable.Empty<JToken>();
            }
            return token is JArray array ? (IEnumerable<JToken>)array : new[] { token };
        }

        private static string Text(JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? null : token.ToString();
        }

        private static string Blank(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        // Numbers may come quoted; anything that does not read as a whole number counts as 0.
        private static int Int(JToken token)
        {
            return int.TryParse(Text(token), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        private static bool Bool(JToken token)
        {
            return bool.TryParse(Text(token), out bool value) && value;
        }
    }

    public sealed class HealthQueue
    {
        public HealthQueue(string name, string port, string driver, int status, bool workOffline, int jobs, int jobErrors, int oldestJobMinutes)
        {
            Name = name;
            Port = port;
            Driver = driver;
            Status = status;
            WorkOffline = workOffline;
            Jobs = jobs;
            JobErrors = jobErrors;
            OldestJobMinutes = oldestJobMinutes;
        }

        public string Name { get; }
        public string Port { get; }
        public string Driver { get; }
        public int Status { get; }
        public bool WorkOffline { get; }
        public int Jobs { get; }
        public int JobErrors { get; }
        public int OldestJobMinutes { get; }
    }

    public sealed class HealthDevice
    {
        public HealthDevice(string instanceId, string name, bool present, int problem, string port, string model)
        {
            InstanceId = instanceId;
            Name = name;
            Present = present;
            Problem = problem;
            Port = port;
            Model = model;
        }

        public string InstanceId { get; }
        public string Name { get; }
        public bool Present { get; }
        public int Problem { get; }
        public string Port { get; }
        public string Model { get; }
    }

    public sealed class HealthPort
    {
        public HealthPort(string host, int number, string wsdHost, int wsdNumber)
        {
            Host = host;
            Number = number;
            WsdHost = wsdHost;
            WsdNumber = wsdNumber;
        }

        public string Host { get; }
        public int Number { get; }
        public string WsdHost { get; }
        public int WsdNumber { get; }
    }

    public sealed class Finding
    {
        public Finding(string code, string problem, FixKind fix, string target, string fixText, bool guess = false)
        {
            Code = code;
            Problem = problem;
            Fix = fix;
            Target = target;
            FixText = fixText;
            Guess = guess;
        }

        public string Code { get; }
        public string Problem { get; }
        public FixKind Fix { get; }
        public string Target { get; }
        public string FixText { get; }
        public bool Guess { get; }
    }

    public sealed class LanPrinter
    {
        public LanPrinter(string address, string name)
        {
            Address = address;
            Name = name;
        }

        public string Address { get; }
        public string Name { get; }
    }
}
