using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public static class InstalledPrinters
    {
        public static List<InstalledPrinter> From(JToken printers) { throw new NotImplementedException(); }
        public static string PortText(string port) { throw new NotImplementedException(); }
        public static string StatusText(int status) { throw new NotImplementedException(); }
    }
}
