using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public static class StandaloneSetup
    {
        public static bool IsUnidentified(string name) { throw new NotImplementedException(); }
        public static Dictionary<string, List<string>> HardwareIdsByInstance(JArray rows) { throw new NotImplementedException(); }
        public static string GenericReceiptQueueName(int width) { throw new NotImplementedException(); }
        public static int AddLanPrinters(JObject survey, IEnumerable<LanFound> found, ICollection<string> usedHosts) { throw new NotImplementedException(); }
        public static List<CloudQuery> CloudQueries(JObject survey, IReadOnlyDictionary<string, List<string>> hardwareIds = null) { throw new NotImplementedException(); }
        public static List<SetupProposal> Plan(JObject survey, PlanInputs inputs) { throw new NotImplementedException(); }
        public static SetupProposal WithCloud(SetupProposal proposal, CloudMatch chosen) { throw new NotImplementedException(); }
    }
}
