using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SupportAgent.Core
{
    /// <summary>
    /// Смена IP чекового принтера командой по RAW-порту. Это IP ПРИНТЕРА, а не компьютера.
    /// </summary>
    public static class PosNetSet
    {
        /// <summary>
        /// Диапазон, из которого принтеру выдаётся свободный адрес в подсети ноутбука.
        /// </summary>
        public const int FirstFree = 200;
        /// <summary>
        /// The pool ends below AliasHost so a printer never receives the alias address.
        /// </summary>
        public const int LastFree = 249;

        /// <summary>
        /// Последний октет адреса-алиаса в подсети принтера (выше пула свободных адресов).
        /// </summary>
        public const int AliasHost = 250;

        /// <summary>
        /// Prefixes end with a dot so they compare directly with SubnetOf results.
        /// </summary>
        public static readonly string[] FactorySubnets =
        {
            "192.168.123.",
            "192.168.1.",
            "192.168.0.",
            "192.168.192.",
        };

        static readonly Func<string, byte> _parseByte = byte.Parse;
        static readonly Func<string, string> _normalize = NetworkAddress.Normalize;
        static readonly Func<string, int> _parseInt = int.Parse;
        static readonly Func<string, string> _subnetOf = SubnetOf;

        public static byte[] SetIpCommand(string address)
        {
            // Normalization must yield four dotted decimal octets; byte.Parse throws on any octet
            // above 255.
            var octets = NetworkAddress.Normalize(address)?.Split('.').Select(_parseByte).ToArray()
                       ?? throw new ArgumentException("not an IPv4 address", nameof(address));
            var cmd = new List<byte> { 0x1F, 0x1B, 0x1F, 0x91, 0x00, 0x49 };
            cmd.Add(0x50);
            // The four address octets follow the fixed prefix in address order, making a ten-byte
            // command.
            cmd.AddRange(octets);
            return cmd.ToArray();
        }

        /// <summary>Фабричные подсети, куда стоит пробовать, — минус свои.</summary>
        public static List<string> SubnetsToTry(IEnumerable<string> ownAddresses)
        {
            // Own addresses that fail to normalize are dropped before taking their subnet, so the
            // set holds only prefixes in the same "a.b.c." form as the factory list.
            var own = new HashSet<string>(
                ownAddresses.Select(_normalize).Where(a => a != null).Select(_subnetOf));
            // Factory list order is kept, which sets the order in which subnets are tried.
            return FactorySubnets.Where(s => !own.Contains(s)).ToList();
        }

        /// <summary>Первый свободный адрес в подсети ноутбука из диапазона
        /// <see cref="FirstFree"/>–<see cref="LastFree"/>. null — свободных нет.</summary>
        public static string PickFreeAddress(string ownAddress, IEnumerable<string> busy)
        {
            var own = NetworkAddress.Normalize(ownAddress);
            if (own == null) return null;
            var subnet = own.Substring(0, own.LastIndexOf('.') + 1);
            // The laptop's own address is added to the taken set so it is never handed to the
            // printer, even when the busy list omits it.
            var taken = new HashSet<string>(
                busy.Select(_normalize).Where(a => a != null)) { own };
            // Candidates are tried in ascending order, so the lowest free host in 200–249 wins. An
            // empty busy list yields host 200 unless the laptop itself is .200.
            for (var n = FirstFree; n <= LastFree; n++)
            {
                var candidate = subnet + n;
                if (!taken.Contains(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>Адрес-алиас в заданной подсети.</summary>
        public static string AliasFor(string subnetPrefix) => subnetPrefix + AliasHost;

        /// <summary>Адрес-алиас в подсети принтера; если сам принтер стоит на алиасе — следующий адрес.</summary>
        public static string AliasNear(string printer)
        {
            var normalized = NetworkAddress.Normalize(printer)
                ?? throw new ArgumentException("not an IPv4 address", nameof(printer));
            var subnet = SubnetOf(normalized);
            if (normalized == subnet + AliasHost) return subnet + (AliasHost + 1);
            return subnet + AliasHost;
        }

        /// <summary>Первые три октета адреса с точкой на конце; null — не IPv4-адрес.</summary>
        public static string SubnetOf(string address)
        {
            var normalized = NetworkAddress.Normalize(address);
            return normalized == null ? null : normalized.Substring(0, normalized.LastIndexOf('.') + 1);
        }

        /// <summary>Адрес из частных диапазонов (10/8, 172.16/12, 192.168/16).</summary>
        public static bool IsPrivate(string address)
        {
            var normalized = NetworkAddress.Normalize(address);
            if (normalized == null) return false;
            // Safe to index o[0] and o[1] because a normalized address always has four parts.
            var o = normalized.Split('.').Select(_parseInt).ToArray();
            return o[0] == 10 || (o[0] == 172 && o[1] >= 16 && o[1] <= 31) || (o[0] == 192 && o[1] == 168);
        }

        /// <summary>Лежит ли адрес в одной из подсетей ноутбука.</summary>
        public static bool OnOwnSubnet(string address, IEnumerable<string> ownAddresses)
        {
            var subnet = SubnetOf(address);
            return subnet != null && ownAddresses.Select(_subnetOf).Any(own => own == subnet);
        }

        /// <summary>Частные адреса из очередей печати, лежащие вне своих подсетей, — не больше четырёх.</summary>
        public static List<string> OldFixedHosts(IEnumerable<string> queueHosts, IEnumerable<string> ownAddresses)
        {
            // The list is materialized once because OnOwnSubnet enumerates it again for every
            // queue host.
            var own = ownAddresses.ToList();
            return queueHosts
                .Select(_normalize)
                .Where(h => h != null)
                .Distinct()
                .Where(h => IsPrivate(h) && !OnOwnSubnet(h, own))
                .Take(4)
                .ToList();
        }

        /// <summary>
        /// Отправить команду смены адреса на принтер по TCP 9100 и полсекунды подождать,
        /// пока она уйдёт. false — не удалось подключиться за отведённое время или отправить.
        /// </summary>
        public static async Task<bool> SendSetIpAsync(string printer, string newAddress, int timeoutMs = 3000)
        {
            var command = SetIpCommand(newAddress);
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(printer, PosPrinterScan.RawPort);
                    // A connect that loses the race to the delay is still running; it is
                    // abandoned, and disposing the client ends it.
                    if (await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false) != connect
                        || connect.IsFaulted)
                    {
                        // исключение подключения наблюдается, чтобы не стать UnobservedTaskException
                        connect.ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);
                        return false;
                    }

                    var stream = client.GetStream();
                    await stream.WriteAsync(command, 0, command.Length).ConfigureAwait(false);
                    await stream.FlushAsync().ConfigureAwait(false);
                    // The half-second pause keeps the connection open after the flush so the
                    // printer can read the command before the socket closes.
                    await Task.Delay(500).ConfigureAwait(false);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
