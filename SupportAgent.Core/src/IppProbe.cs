using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SupportAgent.Core
{
    /// <summary>Hỏi máy in qua IPP (Get-Printer-Attributes) xem nó là hãng, loại máy gì.</summary>
    public static class IppProbe
    {
        // IPP Everywhere (PWG 5100.14) makes every such printer answer on /ipp/print, while a
        // bare "/" is only a common extra. One path keeps the probe to one request in its budget.
        private const string PrinterPath = "/ipp/print";

        private const byte OperationGroup = 0x01;
        private const byte EndOfAttributes = 0x03;
        private const byte TextWithLanguageTag = 0x35;
        private const byte TextTag = 0x41;
        private const byte KeywordTag = 0x44;
        private const byte UriTag = 0x45;
        private const byte CharsetTag = 0x47;
        private const byte LanguageTag = 0x48;

        /// <summary>Null khi máy không trả lời, trả lời sai hoặc quá thời gian.</summary>
        public static async Task<IppInfo> ProbeAsync(string host, CancellationToken cancellationToken, int timeoutMs, int port)
        {
            string address = host + ":" + port + PrinterPath;
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
                using (var content = new ByteArrayContent(Request("ipp://" + address)))
                {
                    // Without this .NET Framework waits for a "100 Continue" most printers never
                    // send, which eats part of the budget before the request body goes out.
                    client.DefaultRequestHeaders.ExpectContinue = false;
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
                    using (var response = await client.PostAsync("http://" + address, content, cancellationToken).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }
                        return Parse(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                    }
                }
            }
            catch (Exception)
            {
                // A closed port, a timeout or a body cut short all mean the same to the scan: no
                // answer over IPP.
                return null;
            }
        }

        // RFC 8010 §3.1: version 1.1, Get-Printer-Attributes (0x000B), request id 1, then the
        // operation attributes in the order RFC 8011 §4.1.4 requires.
        private static byte[] Request(string printerUri)
        {
            var request = new List<byte> { 0x01, 0x01, 0x00, 0x0B, 0x00, 0x00, 0x00, 0x01, OperationGroup };
            Attribute(request, CharsetTag, "attributes-charset", "utf-8");
            Attribute(request, LanguageTag, "attributes-natural-language", "en");
            Attribute(request, UriTag, "printer-uri", printerUri);
            Attribute(request, KeywordTag, "requested-attributes", "printer-make-and-model");
            request.Add(EndOfAttributes);
            return request.ToArray();
        }

        private static void Attribute(List<byte> request, byte tag, string name, string value)
        {
            byte[] nameBytes = Encoding.ASCII.GetBytes(name);
            byte[] valueBytes = Encoding.UTF8.GetBytes(value);
            request.Add(tag);
            request.Add((byte)(nameBytes.Length >> 8));
            request.Add((byte)nameBytes.Length);
            request.AddRange(nameBytes);
            request.Add((byte)(valueBytes.Length >> 8));
            request.Add((byte)valueBytes.Length);
            request.AddRange(valueBytes);
        }

        private static IppInfo Parse(byte[] body)
        {
            // Status codes below 0x0100 are the successful-ok family (RFC 8011 §B.1.2).
            if (body.Length < 8 || Short(body, 2) >= 0x0100)
            {
                return null;
            }
            string makeAndModel = null;
            int at = 8;
            while (at < body.Length)
            {
                byte tag = body[at++];
                if (tag == EndOfAttributes)
                {
                    return new IppInfo(makeAndModel);
                }
                // Tags below 0x10 only open the next attribute group.
                if (tag < 0x10)
                {
                    continue;
                }
                int nameLength = Short(body, at);
                string name = Encoding.ASCII.GetString(body, at + 2, nameLength);
                at += 2 + nameLength;
                int valueLength = Short(body, at);
                at += 2;
                if (makeAndModel == null && name == "printer-make-and-model")
                {
                    makeAndModel = Text(tag, body, at, valueLength);
                }
                at += valueLength;
            }
            // No end-of-attributes tag: the answer was cut short.
            return null;
        }

        private static string Text(byte tag, byte[] body, int at, int length)
        {
            string text = null;
            if (tag == TextTag)
            {
                text = Encoding.UTF8.GetString(body, at, length);
            }
            else if (tag == TextWithLanguageTag)
            {
                // The value holds the language and then the text, each behind its own length.
                int languageLength = Short(body, at);
                text = Encoding.UTF8.GetString(body, at + 4 + languageLength, Short(body, at + 2 + languageLength));
            }
            text = text?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static int Short(byte[] body, int at)
        {
            return (body[at] << 8) | body[at + 1];
        }
    }

    public sealed class IppInfo
    {
        public IppInfo(string makeAndModel)
        {
            MakeAndModel = makeAndModel;
        }

        /// <summary>printer-make-and-model; null khi máy không nói.</summary>
        public string MakeAndModel { get; }
    }
}
