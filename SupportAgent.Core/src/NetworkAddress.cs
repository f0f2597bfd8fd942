using System.Globalization;
using System.Linq;

namespace SupportAgent.Core
{
    public static class NetworkAddress
    {
        /// <summary>Địa chỉ IPv4 ở dạng chấm chuẩn ("192.168.1.87"); null khi không phải địa chỉ IPv4.</summary>
        public static string Normalize(string address)
        {
            if (address == null)
            {
                return null;
            }
            string[] parts = address.Trim().Split('.');
            if (parts.Length != 4)
            {
                return null;
            }
            var octets = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // Each part is read as plain decimal, so a self-test page's zero-padded
                // "192.168.001.087" means .1.87 (not octal), and host names, IPv6 and "+1" fail.
                string part = parts[i];
                if (part.Length == 0 || part.Length > 3 || !part.All(c => c >= '0' && c <= '9'))
                {
                    return null;
                }
                octets[i] = int.Parse(part, CultureInfo.InvariantCulture);
                if (octets[i] > 255)
                {
                    return null;
                }
            }
            return string.Join(".", octets);
        }

        public static bool IsValid(string address)
        {
            return Normalize(address) != null;
        }

        /// <summary>Tên cổng TCP/IP chuẩn của Windows cho một địa chỉ: "IP_192.168.1.87".</summary>
        public static string PortNameFor(string address)
        {
            // The "IP_" form is the one the rest of the code reads back as an address (the
            // IP_… port-name patterns in PrinterDoctor and the setup flow).
            return "IP_" + address;
        }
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
