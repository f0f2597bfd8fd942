using System;

namespace SupportAgent.Core
{
    public static class NetworkAddress
    {
        public static string Normalize(string address) { throw new NotImplementedException(); }
        public static bool IsValid(string address) { throw new NotImplementedException(); }
        public static string PortNameFor(string address) { throw new NotImplementedException(); }
    }

    public sealed class WiredAdapter
    {
        public WiredAdapter(int index, string name, string address, int prefixLength, bool dhcp)
        {
            Index = index;
            Name = name;
            Address = address;
            PrefixLength = prefixLength;
            Dhcp = dhcp;
        }

        public int Index { get; }
        public string Name { get; }
        public string Address { get; }
        public int PrefixLength { get; }
        public bool Dhcp { get; }
    }
}
