using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// WS-Discovery + WS-Transfer: finding network printers the way Windows' own print
    /// stack does, with no driver installed.
    /// </summary>
    /// <remarks>
    /// A Probe is sent rather than waiting for unsolicited Hello messages: a device that is
    /// already connected does not necessarily announce itself again.
    /// </remarks>
    public static class WsDiscovery
    {
        /// <summary>
        /// These namespace URIs must match what devices send byte for byte; ParseProbeMatches looks
        /// elements up by them.
        /// </summary>
        const string Soap = "http://www.w3.org/2003/05/soap-envelope";
        const string Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        const string Discovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
        const string PrintNs = "http://schemas.microsoft.com/windows/2006/08/wdp/print";
        const string DevProfile = "http://schemas.xmlsoap.org/ws/2006/02/devprof";

        /// <summary>WS-Discovery's well-known multicast group and port; SUPPORT_WSD_ADDRESS points the probe elsewhere (a test on this machine).</summary>
        static IPEndPoint Multicast => new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("SUPPORT_WSD_ADDRESS") ?? "239.255.255.250"), 3702);

        /// <summary>One discovery pass - a Probe, whose ProbeMatches say which devices are printers.</summary>
        public static string BuildProbe(Guid messageId)
        {
            // The Types filter asks only print devices to answer; the MessageID must be fresh per
            // probe.
            return
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                $"<soap:Envelope xmlns:soap=\"{Soap}\" xmlns:wsa=\"{Addressing}\" xmlns:wsd=\"{Discovery}\" xmlns:wprt=\"{PrintNs}\">" +
                "<soap:Header>" +
                $"<wsa:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</wsa:To>" +
                $"<wsa:Action>{Discovery}/Probe</wsa:Action>" +
                $"<wsa:MessageID>urn:uuid:{messageId:D}</wsa:MessageID>" +
                "</soap:Header>" +
                "<soap:Body><wsd:Probe><wsd:Types>wprt:PrintDeviceType</wsd:Types></wsd:Probe></soap:Body>" +
                "</soap:Envelope>";
        }

        /// <summary>
        /// A Transfer Get, asking a matched device for the device profile that carries its
        /// friendly name, manufacturer and model.
        /// </summary>
        public static string BuildGet(string endpoint, Guid messageId)
        {
            return
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                $"<soap:Envelope xmlns:soap=\"{Soap}\" xmlns:wsa=\"{Addressing}\">" +
                "<soap:Header>" +
                $"<wsa:To>{SecurityElement.Escape(endpoint)}</wsa:To>" +
                $"<wsa:Action>http://schemas.xmlsoap.org/ws/2004/09/transfer/Get</wsa:Action>" +
                $"<wsa:MessageID>urn:uuid:{messageId:D}</wsa:MessageID>" +
                "<wsa:ReplyTo><wsa:Address>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:Address></wsa:ReplyTo>" +
                "</soap:Header><soap:Body/></soap:Envelope>";
        }
        /// <summary>
        /// The ProbeMatches in a reply. A match is a printer when its Types name
        /// PrintDeviceType, whatever prefix it carries. A reply that is not XML yields none.
        /// </summary>
        public static List<Match> ParseProbeMatches(string xml)
        {
            var list = new List<Match>();
            XDocument doc;
            // Any parse failure, malformed or empty text included, yields an empty list rather
            // than an exception.
            try { doc = XDocument.Parse(xml); }
            catch (Exception) { return list; }

            XNamespace wsd = Discovery;
            XNamespace wsa = Addressing;
            foreach (var match in doc.Descendants(wsd + "ProbeMatch"))
            {
                // A match without an endpoint address still appears, with an empty Endpoint.
                string endpoint = match.Element(wsa + "EndpointReference")?.Element(wsa + "Address")?.Value?.Trim()
                    ?? string.Empty;
                string types = match.Element(wsd + "Types")?.Value ?? string.Empty;
                // XAddrs is a whitespace-separated list; empty entries are dropped so runs of
                // spaces or line breaks add nothing.
                var xaddrs = (match.Element(wsd + "XAddrs")?.Value ?? string.Empty)
                    .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .ToList();
                list.Add(new Match
                {
                    Endpoint = endpoint,
                    XAddrs = xaddrs,
                    // Matched on the local name so any namespace prefix is accepted.
                    IsPrinter = types.IndexOf("PrintDeviceType", StringComparison.OrdinalIgnoreCase) >= 0,
                });
            }
            return list;
        }

        /// <summary>
        /// Device profile -> friendly name, manufacturer and model. A profile that is not XML
        /// yields an entry carrying only the address.
        /// </summary>
        public static Found ParseMetadata(string address, string xml)
        {
            Found found = new Found { Address = address };
            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch (Exception) { return found; }

            XNamespace dpws = DevProfile;
            found.FriendlyName = Local(doc, dpws + "FriendlyName");
            found.Manufacturer = Local(doc, dpws + "Manufacturer");
            found.Model = Local(doc, dpws + "ModelName");
            return found;
        }

        static string Local(XDocument doc, XName name)
        {
            // The first non-blank value wins; when none exists the result is null, so a profile
            // missing a field leaves it null.
            return doc.Descendants(name).Select(e => e.Value?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        }

        /// <summary>
        /// The unicast address to Transfer Get a device's metadata from, or null when there is
        /// not one we can use.
        /// </summary>
        /// <remarks>
        /// Only a reply from a private address is followed, and only an http XAddr on that
        /// same IPv4 host is used, so the Get goes back to the sender and never to a host the
        /// reply merely names.
        /// </remarks>
        public static string? UsableXAddr(Match match, string? answeredFrom)
        {
            // Checked first so a reply from a public or unparsable sender is never followed at
            // all.
            if (!IsPrivateIPv4(answeredFrom)) return null;
            foreach (var xaddr in match.XAddrs)
            {
                Uri parsed;
                // The host must equal the sender's text exactly; an XAddr naming another host, a
                // hostname or https is skipped.
                if (Uri.TryCreate(xaddr, UriKind.Absolute, out parsed)
                    && parsed.Scheme == Uri.UriSchemeHttp
                    && parsed.HostNameType == UriHostNameType.IPv4
                    && parsed.Host == answeredFrom)
                    return parsed.ToString();
            }
            return null;
        }

        /// <summary>
        /// Whether the value, once normalised, is a private or link-local IPv4 address. The
        /// parsed numbers are compared, not the text.
        /// </summary>
        public static bool IsPrivateIPv4(string? value)
        {
            // Normalize returns null for anything not read as an address, which counts as not
            // private.
            string normalized = SupportAgent.Core.NetworkAddress.Normalize(value);
            if (normalized == null) return false;
            int[] parts = normalized.Split('.').Select(int.Parse).ToArray();
            return parts[0] == 10
                || (parts[0] == 172 && parts[1] >= 16 && parts[1] <= 31)
                || (parts[0] == 192 && parts[1] == 168)
                || (parts[0] == 169 && parts[1] == 254);
        }

        /// <summary>
        /// Probe the local network and return the printers that answered, each with the
        /// friendly name their own profile gives them.
        /// </summary>
        public static async Task<List<Found>> DiscoverAsync(TimeSpan listen, TimeSpan perPrinter)
        {
            // address -> the probe answer from it. Keyed by sender, because a printer gets
            // its metadata from the address the reply came from (see UsableXAddr).
            var answers = new Dictionary<string, Match>(StringComparer.Ordinal);
            try
            {
                // Port 0 lets the system pick a free local port; replies come back to it.
                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    // One network segment only.
                    udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                    byte[] probe = Encoding.UTF8.GetBytes(BuildProbe(Guid.NewGuid()));
                    await udp.SendAsync(probe, probe.Length, Multicast).ConfigureAwait(false);

                    // The deadline is fixed once, so each wait uses only what is left of the
                    // listen window and slow replies cannot stretch it.
                    DateTime until = DateTime.UtcNow + listen;
                    while (true)
                    {
                        TimeSpan remaining = until - DateTime.UtcNow;
                        if (remaining <= TimeSpan.Zero) break;
                        Task<UdpReceiveResult> receive = udp.ReceiveAsync();
                        // On timeout the pending receive is abandoned; disposing the client ends
                        // it.
                        if (await Task.WhenAny(receive, Task.Delay(remaining)).ConfigureAwait(false) != receive) break;
                        UdpReceiveResult answer = await receive.ConfigureAwait(false);
                        string answeredFrom = answer.RemoteEndPoint.Address.ToString();
                        foreach (var match in ParseProbeMatches(Encoding.UTF8.GetString(answer.Buffer)))
                        {
                            if (!match.IsPrinter) continue;
                            string? usable = UsableXAddr(match, answeredFrom);
                            // The first printer match from a sender wins; later ones from the same
                            // address are ignored.
                            if (usable == null || answers.ContainsKey(answeredFrom)) continue;
                            // Only the vetted XAddr is kept, so the Get below can use index 0
                            // without re-checking.
                            match.XAddrs = new List<string> { usable };
                            answers[answeredFrom] = match;
                        }
                        // A busy network cannot turn one probe into a flood.
                        if (answers.Count >= 16) break;
                    }
                }
            }
            catch (Exception) { /* best effort */ }

            var found = new List<Found>();
            // perPrinter bounds each request; one slow device costs at most that long.
            using (var http = new HttpClient { Timeout = perPrinter })
            {
                foreach (var pair in answers)
                {
                    // Each answering printer is listed even when its profile cannot be fetched,
                    // named only by its address.
                    var entry = new Found { Address = pair.Key };
                    try
                    {
                        var request = new StringContent(
                            BuildGet(pair.Value.Endpoint, Guid.NewGuid()), Encoding.UTF8, "application/soap+xml");
                        using (var response = await http.PostAsync(pair.Value.XAddrs[0], request).ConfigureAwait(false))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                string xml = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                entry = ParseMetadata(pair.Key, xml);
                            }
                        }
                    }
                    catch (Exception) { /* one deaf printer does not cost the rest their names */ }
                    found.Add(entry);
                }
            }
            return found;
        }

        /// <summary>A printer that answered the probe, with what its device profile says about it.</summary>
        public sealed class Found
        {
            public string Address { get; set; } = string.Empty;
            public string? FriendlyName { get; set; }
            public string? Manufacturer { get; set; }
            public string? Model { get; set; }

            /// <summary>
            /// What to call this printer: the profile's own friendly name when it has one,
            /// otherwise manufacturer and model, otherwise the address.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(FriendlyName)) return FriendlyName!.Trim();
                    string made = string.Join(" ", new[] { Manufacturer, Model }
                        .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
                    // Last resort for a printer whose profile gave no name, manufacturer or model.
                    return made.Length > 0 ? made : $"Máy in mạng {Address}";
                }
            }

            /// <summary>What a driver catalogue should be searched with to identify this printer.</summary>
            public string MatchText => string.Join(" ",
                new[] { Manufacturer, Model, FriendlyName }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        /// <summary>
        /// One ProbeMatch from a reply; XAddrs is narrowed to the single usable address once
        /// accepted.
        /// </summary>
        public sealed class Match
        {
            public string Endpoint { get; set; } = string.Empty;
            public List<string> XAddrs { get; set; } = new List<string>();
            public bool IsPrinter { get; set; }
        }
    }
}
