using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public sealed class HealthFacts
    {
        public static HealthFacts Parse(JObject json) { throw new NotImplementedException(); }
        public List<HealthQueue> Queues { get; }
        public List<HealthDevice> Devices { get; }
        public List<string> UsbProblems { get; }
        public HashSet<string> Drivers { get; }
        public Dictionary<string, HealthPort> Ports { get; }
        public Dictionary<string, string> BluetoothComs { get; }
        public Dictionary<string, string> BluetoothQueues { get; }
        public string BluetoothRadio { get; }
        public Dictionary<string, bool> ComPorts { get; }
        public Dictionary<string, bool> Reachable { get; }
        public List<LanPrinter> Lan { get; set; }
        public List<string> LocalPrefixes { get; }
        public bool SpoolerRunning { get; }
        public bool SpoolerDisabled { get; }
    }

    public sealed class HealthQueue
    {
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
        public string InstanceId { get; }
        public string Name { get; }
        public bool Present { get; }
        public int Problem { get; }
        public string Port { get; }
        public string Model { get; }
    }

    public sealed class HealthPort
    {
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
