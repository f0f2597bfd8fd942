/*
 * Bundles the inputs a plan is computed from: INF models, installer paths, serial devices, ports
 * already in use, cloud matches and hardware ID lists, the last two keyed by string.
 */
using System.Collections.Generic;

namespace SupportAgent.Core
{
    public sealed class PlanInputs
    {
        /// <summary>
        /// Every property starts as an empty collection, so a reader gets null only if a caller
        /// assigns it.
        /// </summary>
        public IReadOnlyList<InfModel> Models { get; set; } = new List<InfModel>();
        public IReadOnlyList<string> Installers { get; set; } = new List<string>();
        public IReadOnlyList<SerialDevice> Serial { get; set; } = new List<SerialDevice>();
        public IReadOnlyCollection<string> UsedPorts { get; set; } = new List<string>();
        public IReadOnlyDictionary<string, CloudMatch> Cloud { get; set; } = new Dictionary<string, CloudMatch>();
        public IReadOnlyDictionary<string, List<string>> HardwareIds { get; set; } = new Dictionary<string, List<string>>();
    }
}
