using System;
using System.Collections.Generic;

namespace SupportAgent.Core
{
    public static class LocalDriverScan
    {
        public static LocalDrivers Scan(string folder, bool is64Bit) { throw new NotImplementedException(); }
    }

    public sealed class LocalDrivers
    {
        public IReadOnlyList<InfModel> Models { get; }
        public IReadOnlyList<string> Installers { get; }
        public int InfFiles { get; }
    }
}
