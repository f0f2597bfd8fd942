using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// Finds POS thermal and label printers: on serial ports through a PowerShell
    /// probe, and on the LAN on raw port 9100. A printer is named from SNMP
    /// sysDescr, its ESC/POS or TSPL status answer, IPP, or its own web page.
    /// </summary>
    public static class PosPrinterScan
    {
        // PowerShell: lists the COM ports with their device names, skips devices
        // that are not printers by name, and asks each other port DLE EOT 1 at
        // the common baud rates. A valid ESC/POS status byte is followed by
        // DLE EOT 2 and DLE EOT 4; the rows come back as compressed JSON.
        public const string ComProbeScript = @"$ErrorActionPreference = 'Stop'
$names = @{}
try { Get-CimInstance Win32_PnPEntity | Where-Object { $_.Name -match '\((COM\d+)\)' } | ForEach-Object { if ($_.Name -match '\((COM\d+)\)') { $names[$matches[1]] = $_.Name } } } catch {}
$out = @()
foreach ($p in ([System.IO.Ports.SerialPort]::GetPortNames() | Sort-Object -Unique | Select-Object -First 12)) {
  $n = $names[$p]
  $r = [ordered]@{ port = $p; name = $n }
  if ($n -match 'Bluetooth|modem|scale|GPS|UPS|fingerprint|card reader|Active Management|AMT|SOL') { $r.skipped = 'not_printer'; $out += [pscustomobject]$r; continue }
  foreach ($b in 9600, 19200, 38400, 115200) {
    $s = New-Object System.IO.Ports.SerialPort $p, $b, 'None', 8, 'One'
    $s.ReadTimeout = 300; $s.WriteTimeout = 300
    try { $s.Open() } catch { if ($_.Exception -is [System.UnauthorizedAccessException] -or $_.Exception.InnerException -is [System.UnauthorizedAccessException]) { $r.inUse = $true } else { $r.openFailed = $true }; break }
    try {
      $s.DiscardInBuffer(); $s.Write([byte[]](16, 4, 1), 0, 3); Start-Sleep -Milliseconds 150
      $s1 = -1; if ($s.BytesToRead -gt 0) { $s1 = $s.ReadByte() }
      if ($s1 -ge 0 -and (($s1 -band 147) -eq 18)) {
        $s.DiscardInBuffer(); $s.Write([byte[]](16, 4, 2), 0, 3); Start-Sleep -Milliseconds 150
        $s2 = -1; if ($s.BytesToRead -gt 0) { $s2 = $s.ReadByte() }
        $s.DiscardInBuffer(); $s.Write([byte[]](16, 4, 4), 0, 3); Start-Sleep -Milliseconds 150
        $s4 = -1; if ($s.BytesToRead -gt 0) { $s4 = $s.ReadByte() }
        $r.baud = $b; $r.s1 = $s1; $r.s2 = $s2; $r.s4 = $s4; break
      }
    } catch {} finally { $s.Close() }
  }
  $out += [pscustomobject]$r
}
ConvertTo-Json -InputObject @($out) -Compress -Depth 3
";

        // The raw print port and the sweep's pacing: the machine's own /24 is
        // walked patiently, the wider block around it (a /21) fast.
        public const int RawPort = 9100;
        public const int ConnectTimeoutMs = 400;
        public const int Parallel = 48;
        public const int WidePrefix = 21;
        public const int WideParallel = 128;
        public const int SnmpTimeoutMs = 800;
        public const int EscPosTimeoutMs = 800;
        public const int NearParallel = 64;
        public const int NearTimeoutMs = 1200;

        private static readonly HashSet<NetworkInterfaceType> LanTypes
            = new HashSet<NetworkInterfaceType>
            {
                NetworkInterfaceType.Ethernet,
                NetworkInterfaceType.GigabitEthernet,
                NetworkInterfaceType.FastEthernetT,
                NetworkInterfaceType.FastEthernetFx,
                NetworkInterfaceType.Ethernet3Megabit,
                NetworkInterfaceType.Wireless80211,
            };

        /// <summary>
        /// An ESC/POS real-time status byte: bits 1 and 4 are fixed to one, bits 0
        /// and 7 to zero.
        /// </summary>
        public static bool IsStatusByte(int b) => b >= 0 && b <= 0xFF && (b & 0x93) == 0x12;

        /// <summary>The flags of DLE EOT 2 (offline causes) and DLE EOT 4 (paper sensor).</summary>
        public static JObject DecodeStatus(int s2, int s4)
        {
            var status = new JObject();
            if (IsStatusByte(s2))
            {
                // Each flag is only set when its byte passed IsStatusByte. A missing or invalid
                // reply leaves the keys absent rather than false.
                status["coverOpen"] = (s2 & 0x04) != 0;
                status["paperStop"] = (s2 & 0x20) != 0;
                status["error"] = (s2 & 0x40) != 0;
            }
            if (IsStatusByte(s4))
            {
                // Bits 2 and 3 are the near-end sensor, and bits 5 and 6 the paper-end sensor.
                status["paperNearEnd"] = (s4 & 0x0C) != 0;
                status["paperOut"] = (s4 & 0x60) != 0;
            }
            return status;
        }

        /// <summary>The rows of <see cref="ComProbeScript"/>'s output, one per COM port with its verdict.</summary>
        public static JArray ReadComRows(JArray raw)
        {
            // A missing or non-integer value gives -1, which IsStatusByte always rejects.
            int IntOrMissing(JObject item, string key)
                => item[key]?.Type == JTokenType.Integer ? item.Value<int>(key) : -1;

            var rows = new JArray();
            foreach (var item in raw.OfType<JObject>())
            {
                var port = item.Value<string>("port") ?? string.Empty;
                // Rows whose port is not COM followed by 1 to 3 digits are dropped before anything
                // from them is used.
                if (!Regex.IsMatch(port, @"^COM\d{1,3}$")) continue;
                var name = item.Value<string>("name");
                var row = new JObject { ["port"] = port };
                if (!string.IsNullOrWhiteSpace(name)) row["name"] = name.Trim();
                var s1 = IntOrMissing(item, "s1");
                // The checks are ordered: skipped beats in_use, which beats printer. A row with no
                // valid first status byte or no baud is no_answer.
                if (item.Value<string>("skipped") != null)
                    row["result"] = "skipped";
                else if (item.Value<bool?>("inUse").GetValueOrDefault())
                    row["result"] = "in_use";
                else if (IsStatusByte(s1) && item["baud"]?.Type == JTokenType.Integer)
                {
                    row["result"] = "printer";
                    row["baud"] = item.Value<int>("baud");
                    row["status"] = DecodeStatus(IntOrMissing(item, "s2"), IntOrMissing(item, "s4"));
                }
                else
                    row["result"] = "no_answer";
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Pure: which host numbers to touch while asking the printers of <paramref name="localIp"/>.</summary>
        public static List<string> HostsToTry(string localIp, string mask, int widestPrefix = 24)
        {
            var result = new List<string>();
            var own = NetworkAddress.Normalize(localIp);
            var netmask = NetworkAddress.Normalize(mask);
            // Link-local, public or unparsable addresses give an empty list, so no probe is made
            // for them.
            if (own == null || netmask == null || !WsDiscovery.IsPrivateIPv4(own) || own.StartsWith("169.254.", StringComparison.Ordinal))
                return result;
            var ip = ToUInt(own);
            var m = ToUInt(netmask);
            // Clamp: the widest block this is ever walked inside is a /16, and a
            // wider mask off the interface must not turn "neighbours" into the
            // entire private ranges.
            var floor = uint.MaxValue << (32 - Math.Max(16, Math.Min(24, widestPrefix)));
            if (m < floor) m = floor;
            var network = ip & m;
            var broadcast = network | ~m;
            // A /21 holds 2046 host numbers (2048 minus network and broadcast), so this cap never
            // cuts short a block this method walks. The ulong counter keeps the increment from
            // wrapping past the broadcast address.
            for (ulong h = network + 1; h < broadcast && result.Count < 2046; h++)
            {
                var candidate = (uint)h;
                if (candidate != ip) result.Add(FromUInt(candidate));
            }
            return result;
        }

        /// <summary>"192.168.97.9" → "192.168.97.0/24": what the panel is shown.</summary>
        public static string SubnetLabel(string localIp)
        {
            var parts = (NetworkAddress.Normalize(localIp) ?? string.Empty).Split('.');
            // The label is always the /24 of the address, whatever the interface mask. An
            // unparsable address gives an empty string.
            return parts.Length == 4 ? parts[0] + "." + parts[1] + "." + parts[2] + ".0/24" : string.Empty;
        }

        private static uint ToUInt(string ip)
        {
            // This expects an already normalized dotted quad. Any other input throws.
            var parts = ip.Split('.').Select(uint.Parse).ToArray();
            return (parts[0] << 24) | (parts[1] << 16) | (parts[2] << 8) | parts[3];
        }

        private static string FromUInt(uint v)
            => ((v >> 24) & 0xFF) + "." + ((v >> 16) & 0xFF) + "." + ((v >> 8) & 0xFF) + "." + (v & 0xFF);

        // Windows' own Ethernet/Wi-Fi names: a machine with VMware, VPN or Hyper-V
        // up has a dozen routable-looking Ethernet adapters, and walking every one
        // of them probes printers a POS box will never connect to.
        public static bool IsVirtualAdapter(string description)
            => Regex.IsMatch(description,
                @"virtual|vmware|hyper-v|vpn|\btap\b|tap-windows|wintun|wireguard|loopback|bluetooth|npcap",
                RegexOptions.IgnoreCase);

        /// <summary>
        /// The interfaces worth walking: physical LAN with a private address,
        /// those with a default gateway first.
        /// </summary>
        public static List<KeyValuePair<string, string>> LocalNetworks(int max = 2)
        {
            var found = new List<(string ip, string mask, bool routes)>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (!LanTypes.Contains(nic.NetworkInterfaceType)) continue;
                    if (IsVirtualAdapter((nic.Description ?? string.Empty) + " " + (nic.Name ?? string.Empty))) continue;
                    var props = nic.GetIPProperties();
                    var routes = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                              && !g.Address.Equals(IPAddress.Any));
                    foreach (var unicast in props.UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (unicast.IPv4Mask == null) continue;
                        var ip = unicast.Address.ToString();
                        if (!WsDiscovery.IsPrivateIPv4(ip) || ip.StartsWith("169.254.", StringComparison.Ordinal)) continue;
                        found.Add((ip, unicast.IPv4Mask.ToString(), routes));
                    }
                }
            }
            catch (NetworkInformationException) { }
            // OrderBy is stable, so interfaces with a gateway come first and each group keeps the
            // order Windows listed them in.
            return found.OrderBy(f => f.routes ? 0 : 1).Take(max)
                        .Select(f => new KeyValuePair<string, string>(f.ip, f.mask)).ToList();
        }

        /// <summary>
        /// Which of <paramref name="hosts"/> accept a connection on <paramref name="port"/>.
        ///
        /// Raw 9100 is a data port: anything written to it may be printed. So
        /// nothing is sent here, and a host that is not open is simply not in
        /// the result.
        /// </summary>
        public static async Task<List<string>> OpenOnAsync(
            IEnumerable<string> hosts, int port, CancellationToken cancellationToken,
            int parallel = Parallel, int timeoutMs = ConnectTimeoutMs)
        {
            var open = new List<string>();
            using (var gate = new SemaphoreSlim(parallel))
            {
                await Task.WhenAll(hosts.Select(async host =>
                {
                    // This wait sits outside the try, so a cancelled wait never releases a slot it
                    // did not take. The cancellation then propagates out of WhenAll.
                    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        using (var client = new TcpClient())
                        {
                            var connect = client.ConnectAsync(host, port);
                            // If the token is cancelled, the delay completes first and the host
                            // counts as not open.
                            var won = await Task.WhenAny(connect, Task.Delay(timeoutMs, cancellationToken)).ConfigureAwait(false);
                            if (won == connect && !connect.IsFaulted && client.Connected)
                            {
                                lock (open) open.Add(host);
                                return;
                            }
                            // The abandoned connect is observed so that its failure does not
                            // surface later as an unobserved task exception.
                            _ = connect.ContinueWith(
                                t => { _ = t.Exception; }, // a refused or late connect is expected; observe its exception
                                TaskScheduler.Default);
                        }
                    }
                    catch (Exception) { /* not open, or blocked */ }
                    finally { gate.Release(); }
                })).ConfigureAwait(false);
            }
            // Sorting is numeric, so .9 comes before .10.
            return open.OrderBy(h => ToUInt(h)).ToList();
        }

        // ---------------------------------------------------------------- snmp
        // v1 GetRequest for sysDescr.0 with the "public" community.
        public static readonly int[] SysDescr = { 1, 3, 6, 1, 2, 1, 1, 1, 0 };

        public static byte[] GetRequest(int requestId, int[] oid)
        {
            // The first two OID arcs share one byte. For 1.3 that is 40 * 1 + 3 = 43 (0x2B).
            var content = new List<byte> { (byte)(40 * oid[0] + oid[1]) };
            for (var i = 2; i < oid.Length; i++)
            {
                var value = oid[i];
                var bytes = new Stack<byte>();
                // The remaining arcs are written in base 128, most significant group first, with
                // the high bit set on every byte but the last. For example, 200 becomes 0x81 0x48.
                bytes.Push((byte)(value & 0x7F));
                value >>= 7;
                while (value > 0) { bytes.Push((byte)((value & 0x7F) | 0x80)); value >>= 7; }
                content.AddRange(bytes);
            }
            var varbind = Tlv(0x30, Concat(Tlv(0x06, content.ToArray()), new byte[] { 0x05, 0x00 }));
            // Tag 0xA0 is a GetRequest PDU. Error status and error index are both sent as 0, and
            // the single varbind carries a NULL value (0x05 0x00).
            var pdu = Tlv(0xA0, Concat(Integer(requestId), Integer(0), Integer(0), Tlv(0x30, varbind)));
            // Version 0 means SNMPv1.
            return Tlv(0x30, Concat(Integer(0), Tlv(0x04, Encoding.ASCII.GetBytes("public")), pdu));
        }

        /// <summary>The OCTET STRING binding of a v1 response — the device's name.</summary>
        public static string ReadResponseText(byte[] data)
        {
            try
            {
                var pos = 0;
                if (!Enter(data, ref pos, 0x30)) return null;          // message
                Skip(data, ref pos);                                   // version
                Skip(data, ref pos);                                   // community
                if (!Enter(data, ref pos, 0xA2)) return null;          // GetResponse
                Skip(data, ref pos);                                   // request id
                Skip(data, ref pos);                                   // error status
                Skip(data, ref pos);                                   // error index
                if (!Enter(data, ref pos, 0x30)) return null;          // varbind list
                if (!Enter(data, ref pos, 0x30)) return null;          // varbind
                Skip(data, ref pos);                                   // oid
                if (data[pos] != 0x04) return null;                    // OCTET STRING
                pos++;
                var length = Length(data, ref pos);
                // A zero length or one running past the buffer is rejected. Any other overrun in
                // the walk above throws IndexOutOfRangeException, which is caught below.
                if (length <= 0 || pos + length > data.Length) return null;
                var text = Encoding.UTF8.GetString(data, pos, length);
                // Control characters are dropped and the text is capped at 120 characters, so a
                // reply cannot break a list row.
                text = new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim();
                return text.Length == 0 ? null : (text.Length > 120 ? text.Substring(0, 120) : text);
            }
            catch (IndexOutOfRangeException) { return null; }
        }

        public static async Task<string> AskNameAsync(string host)
        {
            try
            {
                using (var udp = new UdpClient())
                {
                    // The mask keeps the request id between 0 and 32767, so Integer always encodes
                    // it as a positive value of at most two bytes.
                    var request = GetRequest(Environment.TickCount & 0x7FFF, SysDescr);
                    await udp.SendAsync(request, request.Length, host, 161).ConfigureAwait(false);
                    var receive = udp.ReceiveAsync();
                    var won = await Task.WhenAny(receive, Task.Delay(SnmpTimeoutMs)).ConfigureAwait(false);
                    if (won != receive || receive.IsFaulted)
                    {
                        _ = receive.ContinueWith(
                            t => { _ = t.Exception; },
                            TaskScheduler.Default); // the silence IS the answer
                        return null;
                    }
                    var reply = receive.Result;
                    // A datagram from any other address is not taken as this host's answer.
                    return reply.RemoteEndPoint.Address.ToString() == host
                        ? ReadResponseText(reply.Buffer) : null;
                }
            }
            catch (Exception) { return null; }
        }

        // ---------------------------------------------------------------- scan
        /// <summary>
        /// Walks the /24 of each of the machine's LAN networks, reading back what
        /// each open printer port called itself.
        /// </summary>
        public static async Task<JObject> ScanNetworkAsync(CancellationToken cancellationToken)
        {
            var subnets = new JArray();
            var printers = new JArray();
            foreach (var network in LocalNetworks(2))
            {
                subnets.Add(SubnetLabel(network.Key));
                var open = await OpenOnAsync(HostsToTry(network.Key, network.Value), RawPort, cancellationToken).ConfigureAwait(false);
                // Names are asked one host at a time, for at most 16 hosts per network.
                foreach (var host in open.Take(16))
                {
                    var name = await AskNameAsync(host).ConfigureAwait(false);
                    var entry = new JObject { ["address"] = host, ["port"] = RawPort };
                    if (name != null) entry["name"] = name;
                    printers.Add(entry);
                }
            }
            return new JObject { ["subnets"] = subnets, ["printers"] = printers };
        }

        /// <summary>
        /// Printers answering raw print on the machine's networks. The own /24 of
        /// each LAN and the given neighbour addresses are walked patiently, the
        /// wider block around them fast; up to 32 open hosts are then described.
        /// </summary>
        public static async Task<LanScanResult> FindLanPrintersAsync(IEnumerable<string> extraHosts, CancellationToken cancellationToken)
        {
            var networks = LocalNetworks(3);
            // The machine's own addresses are kept out of the neighbour list.
            var own = new HashSet<string>(networks.Select(n => n.Key));
            var cache = ArpCandidates(extraHosts, own);
            // Inside the block: the machine's own /24, then the cached neighbours.
            // The rest of the wider block is walked separately.
            var near = new List<string>();
            var far = new List<string>();
            foreach (var network in networks)
            {
                near.AddRange(HostsToTry(network.Key, network.Value));
                far.AddRange(HostsToTry(network.Key, network.Value, widestPrefix: WidePrefix));
            }
            near.AddRange(cache);
            near = near.Distinct().ToList();
            // The fast pass only gets addresses that the patient pass has not already tried, so no
            // host is connected to twice.
            far = far.Distinct().Except(near).ToList();
            var open = await OpenOnAsync(near, RawPort, cancellationToken, parallel: NearParallel, timeoutMs: NearTimeoutMs).ConfigureAwait(false);
            if (far.Count > 0)
                open.AddRange(await OpenOnAsync(far, RawPort, cancellationToken, parallel: WideParallel).ConfigureAwait(false));
            // At most 32 open hosts are described, all at once. Each description may take several
            // seconds of SNMP, ESC/POS, TSPL, IPP and HTTP timeouts.
            var found = await Task.WhenAll(open.Distinct().Take(32).Select(host => DescribeAsync(host, "9100"))).ConfigureAwait(false);
            return new LanScanResult(found.ToList(), networks.Select(n => n.Key + "/" + n.Value).ToList(), near.Count + far.Count, cache);
        }

        /// <summary>
        /// One address, asked directly: open 9100 → what it is. Null when the
        /// address is not valid or the port stays shut.
        /// </summary>
        public static async Task<LanFound> ProbeHostAsync(string address, CancellationToken cancellationToken)
        {
            var host = NetworkAddress.Normalize(address);
            if (host == null) return null;
            // The first try uses the normal sweep timeout. Only a miss leads to the 2.5 s retry
            // below.
            var open = await OpenOnAsync(new[] { host }, RawPort, cancellationToken, parallel: 1, timeoutMs: ConnectTimeoutMs).ConfigureAwait(false);
            if (open.Count == 0)
            {
                // A patient retry only when the door looked shut: give a typed
                // address the benefit of the doubt on a slow LAN.
                if (!await CommandHandlers.CanConnectAsync(host, RawPort, 2500).ConfigureAwait(false))
                    return null;
            }
            return await DescribeAsync(host, via: "manual").ConfigureAwait(false);
        }

        private static async Task<LanFound> DescribeAsync(string host, string via)
        {
            var name = CleanName(await AskNameAsync(host).ConfigureAwait(false));
            // The && short-circuits, so ESC/POS and TSPL queries are only written to the port when
            // SNMP gave no usable name. TSPL is asked whether or not ESC/POS answered.
            var escPos = name == null && await AnswersEscPosAsync(host).ConfigureAwait(false);
            var label = name == null && await AnswersTsplAgainAsync(host).ConfigureAwait(false);
            // A port that answers neither SNMP nor a command language is asked
            // over IPP for its make and model.
            string hint = null;
            // IPP on port 631, with a 2 s budget, is only tried for a host that answered no
            // command language. The web-page title is only fetched when IPP also gave no make and
            // model.
            if (name == null && !escPos && !label)
            {
                var ipp = await IppProbe.ProbeAsync(host, CancellationToken.None, 2000, 631).ConfigureAwait(false);
                if (ipp?.MakeAndModel != null)
                    name = CleanName(ipp.MakeAndModel);
                else
                    // Last: the title of its own web page.
                    hint = await WebTitleAsync(host).ConfigureAwait(false);
            }
            return new LanFound(host, name, escPos, via, hint, label);
        }

        /// <summary>
        /// The &lt;title&gt; of a device's OWN web page — the last identification
        /// rung. One HTTP GET with a tight timeout, and every failure is null.
        /// </summary>
        public static async Task<string> WebTitleAsync(string host, int timeoutMs = 1500)
        {
            // Checking port 80 first with a short timeout means a host with no web server costs
            // 600 ms, not the whole HTTP timeout.
            if (!await CommandHandlers.CanConnectAsync(host, 80, 600).ConfigureAwait(false))
                return null;
            try
            {
                using (var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
                using (var response = await client.GetAsync("http://" + host + "/").ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // Only the first 64 KiB is decoded for the title.
                    return TitleOf(Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 65536)));
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>The displayable part of an HTML document's title, or null.</summary>
        public static string TitleOf(string html)
        {
            if (string.IsNullOrEmpty(html)) return null;
            // Only a title of 1 to 200 characters containing no '<' is matched.
            var match = Regex.Match(html, @"<title[^>]*>([^<]{1,200})</title>", RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            var title = WebUtility.HtmlDecode(match.Groups[1].Value);
            title = Regex.Replace(title, @"\s+", " ").Trim();    // a title can come wrapped: whitespace is not part of it
            // One-character titles and titles without any letter are not treated as names.
            if (title.Length < 2 || !title.Any(char.IsLetter)) return null;
            const int displayMax = 60;    // the device list row holds no more
            return title.Length > displayMax ? title.Substring(0, displayMax).Trim() : title;
        }

        /// <summary>
        /// The first line of a sysDescr, trimmed to something that fits a device
        /// list. Null where the device did not say anything identifiable.
        /// </summary>
        public static string CleanName(string sysDescr)
        {
            if (sysDescr == null) return null;
            // A sysDescr is cut at the first line break, semicolon or comma. Only the leading part
            // names the device.
            var first = sysDescr.Split(new[] { '\r', '\n', ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .FirstOrDefault()?.Trim();
            // Fewer than three characters is not taken as an identification.
            if (string.IsNullOrEmpty(first) || first.Length < 3) return null;
            const int displayMax = 60;
            return first.Length > displayMax ? first.Substring(0, displayMax).Trim() : first;
        }

        // ---------------------------------------------------------- paper state
        /// <summary>
        /// The paper state from DLE EOT 2 (offline causes) and DLE EOT 4 (paper
        /// sensor). Null where neither byte is a valid status.
        /// </summary>
        public static PaperState? PaperStateFrom(int offline, int paper)
        {
            var offlineValid = IsStatusByte(offline);
            var paperValid = IsStatusByte(paper);
            if (!offlineValid && !paperValid) return null;
            // The order sets the priority: cover open wins over paper out, and paper out wins over
            // near end. One valid byte is enough to decide.
            if (offlineValid && (offline & 0x04) != 0) return PaperState.CoverOpen;
            // A paper-end stop reported in the offline byte also counts as out, even when the
            // paper byte did not answer.
            if ((paperValid && (paper & 0x60) != 0) || (offlineValid && (offline & 0x20) != 0)) return PaperState.Out;
            if (paperValid && (paper & 0x0C) != 0) return PaperState.NearEnd;
            return PaperState.Ok;
        }

        /// <summary>
        /// A real-time status query on raw port 9100: DLE EOT 2 and DLE EOT 4,
        /// each given 800 ms to answer. Null where the printer cannot be reached
        /// or did not answer with a valid status.
        /// </summary>
        public static async Task<PaperState?> ReadPaperStateAsync(string host)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(host, RawPort);
                    if (await Task.WhenAny(connect, Task.Delay(800)).ConfigureAwait(false) != connect || connect.IsFaulted)
                    {
                        _ = connect.ContinueWith(
                            t => { _ = t.Exception; },
                            TaskScheduler.Default);
                        return null;
                    }
                    var stream = client.GetStream();
                    async Task<int> Ask(byte n)
                    {
                        await stream.WriteAsync(new byte[] { 16, 4, n }, 0, 3).ConfigureAwait(false);
                        var buffer = new byte[4];
                        var read = stream.ReadAsync(buffer, 0, buffer.Length);
                        if (await Task.WhenAny(read, Task.Delay(EscPosTimeoutMs)).ConfigureAwait(false) != read || read.IsFaulted)
                        {
                            _ = read.ContinueWith(
                                t => { _ = t.Exception; }, // non-answers are allowed by the protocol
                                TaskScheduler.Default);
                            return -1;
                        }
                        // Only the first byte of the reply is used. A closed stream (0 bytes)
                        // counts as no answer.
                        return read.Result > 0 ? buffer[0] : -1;
                    }
                    // The two queries go out in turn on one connection, so each reply is read
                    // before the next query is written.
                    var offline = await Ask(2).ConfigureAwait(false);
                    var paper = await Ask(4).ConfigureAwait(false);
                    return PaperStateFrom(offline, paper);
                }
            }
            catch (Exception) { return null; }
        }

        public static readonly byte[] TsplStatusRequest = { 27, 33, 63 };
        public static readonly byte[] EscPosReset = { 27, 64 };

        /// <summary>
        /// Does a printer port answer the TSPL status query (ESC ! ?)? A port that
        /// stays silent is sent ESC @ so the next query starts clean.
        /// </summary>
        public static async Task<bool> AnswersTsplAsync(string host)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(host, RawPort);
                    if (await Task.WhenAny(connect, Task.Delay(800)).ConfigureAwait(false) != connect || connect.IsFaulted)
                    {
                        _ = connect.ContinueWith(
                            t => { _ = t.Exception; }, // held task — never surface what nobody asked for
                            TaskScheduler.Default);
                        return false;
                    }
                    var stream = client.GetStream();
                    await stream.WriteAsync(TsplStatusRequest, 0, TsplStatusRequest.Length).ConfigureAwait(false);
                    var buffer = new byte[8];
                    var read = stream.ReadAsync(buffer, 0, buffer.Length);
                    if (await Task.WhenAny(read, Task.Delay(800)).ConfigureAwait(false) != read || read.IsFaulted || read.Result <= 0)
                    {
                        _ = read.ContinueWith(
                            t => { _ = t.Exception; }, // a non-answer is allowed by the protocol
                            TaskScheduler.Default);
                        // Reset so the next verdict is clean.
                        await stream.WriteAsync(EscPosReset, 0, EscPosReset.Length).ConfigureAwait(false);
                        return false;
                    }
                    // Any byte that arrives counts as a TSPL status. Only silence or a closed
                    // stream gives false.
                    return IsTsplStatus(buffer[0]);
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The pauses before repeating a negative TSPL answer: a busy printer can
        /// miss the first query.
        /// </summary>
        public static readonly IReadOnlyList<int> TsplRetryDelaysMs = new[] { 400, 1000 };
        public static async Task<bool> AnswersTsplAgainAsync(string host)
        {
            for (var attempt = 0; ; attempt++)
            {
                if (await AnswersTsplAsync(host).ConfigureAwait(false)) return true;
                // The TSPL query is made at most three times, with waits of 400 ms and then 1000
                // ms between attempts.
                if (attempt >= TsplRetryDelaysMs.Count) return false;
                await Task.Delay(TsplRetryDelaysMs[attempt]).ConfigureAwait(false);
            }
        }

        /// <summary>Not bit-masked: a printer's status reply is the whole status byte, flags and all.</summary>
        public static bool IsTsplStatus(int b) => b >= 0 && b <= 0xFF;

        /// <summary>
        /// DLE EOT 1 — the status query an ESC/POS printer answers, sent bare.
        /// Only a reply whose fixed bits are right counts (see <see cref="IsStatusByte"/>).
        /// </summary>
        public static async Task<bool> AnswersEscPosAsync(string host)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(host, RawPort);
                    if (await Task.WhenAny(connect, Task.Delay(800)).ConfigureAwait(false) != connect || connect.IsFaulted)
                    {
                        _ = connect.ContinueWith(
                            t => { _ = t.Exception; }, // held task — never surface what nobody asked for
                            TaskScheduler.Default);
                        return false;
                    }
                    var stream = client.GetStream();
                    await stream.WriteAsync(new byte[] { 16, 4, 1 }, 0, 3).ConfigureAwait(false);
                    var buffer = new byte[8];
                    var read = stream.ReadAsync(buffer, 0, buffer.Length);
                    if (await Task.WhenAny(read, Task.Delay(EscPosTimeoutMs)).ConfigureAwait(false) != read || read.IsFaulted)
                    {
                        _ = read.ContinueWith(
                            t => { _ = t.Exception; }, // silence is a valid answer — never surface it as an exception
                            TaskScheduler.Default);
                        return false;
                    }
                    // Any byte is not proof: the status byte's fixed bits must be right.
                    return read.Result > 0 && IsStatusByte(buffer[0]);
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The neighbour addresses worth probing: private, not link-local, not
        /// the machine's own and not a .0/.255 address; distinct, at most 256.
        /// </summary>
        public static List<string> ArpCandidates(IEnumerable<string> addresses, ICollection<string> own)
            => addresses
               .Select(NetworkAddress.Normalize)
               .Where(ip => ip != null && !own.Contains(ip)
                            && WsDiscovery.IsPrivateIPv4(ip) && !ip.StartsWith("169.254.", StringComparison.Ordinal)
                            && ip.Substring(ip.LastIndexOf('.') + 1) != "0"
                            && ip.Substring(ip.LastIndexOf('.') + 1) != "255") // a block address, not a host
               .Distinct()
               .Take(256)
               .ToList();

        private static byte[] Tlv(byte tag, byte[] value)
        {
            // BER length. Below 128 it is the short form. Otherwise it is 0x81 followed by one
            // byte (200 becomes 0x81 0xC8) or 0x82 followed by two bytes (300 becomes 0x82 0x01
            // 0x2C).
            var length = value.Length < 128 ? new[] { (byte)value.Length }
                       : value.Length < 256 ? new[] { (byte)0x81, (byte)value.Length }
                       : new[] { (byte)0x82, (byte)(value.Length >> 8), (byte)(value.Length & 0xFF) };
            return Concat(new[] { tag }, length, value);
        }

        private static byte[] Integer(int value)
        {
            var bytes = new List<byte>();
            var v = value;
            // The do-while makes 0 encode as the single byte 0x00 rather than as nothing.
            do { bytes.Insert(0, (byte)(v & 0xFF)); v >>= 8; } while (v > 0);
            // A leading 0x00 keeps a positive value from reading as negative. For example, 200
            // becomes 0x00 0xC8.
            if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
            return Tlv(0x02, bytes.ToArray());
        }

        private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        private static int Length(byte[] data, ref int pos)
        {
            var first = data[pos++];
            if (first < 0x80) return first;
            var octets = first & 0x7F;
            // Only one- or two-byte long forms are read. -1 makes Enter report failure, and Skip
            // treats it as zero length.
            if (octets == 0 || octets > 2) return -1;
            var value = 0;
            for (var i = 0; i < octets; i++) value = (value << 8) | data[pos++];
            return value;
        }

        private static bool Enter(byte[] data, ref int pos, byte tag)
        {
            // On success pos sits at the first content byte of the constructed value, ready to
            // read its children.
            if (data[pos] != tag) return false;
            pos++;
            return Length(data, ref pos) >= 0;
        }

        private static void Skip(byte[] data, ref int pos)
        {
            pos++;
            var length = Length(data, ref pos);
            // A negative length skips only the tag and length, so pos never moves backwards.
            pos += Math.Max(0, length);
        }
    }
}
