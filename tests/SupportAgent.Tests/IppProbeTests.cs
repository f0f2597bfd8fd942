/*
 * Runs IppProbe.ProbeAsync against a one-shot TCP server on loopback. The server reads a whole
 * HTTP POST, replies with a hand-built IPP Get-Printer-Attributes response, and returns the
 * request's head and body for checking. Answer and Attribute build the binary reply, and
 * AnswerOnceAsync uses Content-Length to tell when the request is complete. A port that is bound
 * and then released gives the case where nothing listens.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    public class IppProbeTests
    {
        [Theory]
        [InlineData(0x0000, "EPSON TM-m30")]
        [InlineData(0x0406, null)] // client-error-not-found
        public async Task ProbeAsync_ReadsMakeAndModelFromTheAnswer(int status, string? expected)
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The server starts accepting before the probe connects, and it is awaited
                // afterwards to get the request.
                Task<(string Head, byte[] Body)> served = AnswerOnceAsync(listener, Answer(status));

                IppInfo info = await IppProbe.ProbeAsync("127.0.0.1", CancellationToken.None, 5000, port);
                var request = await served;

                // Status 0x0406 yields no info at all, hence the null-conditional.
                Assert.Equal(expected, info?.MakeAndModel);
                Assert.StartsWith("POST /ipp/print HTTP/1.1", request.Head);
                Assert.Contains("Content-Type: application/ipp", request.Head);
                // IPP 1.1, Get-Printer-Attributes, asking for the make and model.
                Assert.Equal(new byte[] { 1, 1, 0, 0x0B }, request.Body.Take(4));
                Assert.Contains("printer-make-and-model", Encoding.ASCII.GetString(request.Body));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task ProbeAsync_GivesNullWhenNothingListens()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener right away leaves a port that refuses connections.
            listener.Stop();

            // A refused connection gives null rather than an exception.
            Assert.Null(await IppProbe.ProbeAsync("127.0.0.1", CancellationToken.None, 2000, port));
        }

        // A Get-Printer-Attributes response: operation group, then a printer group where another
        // attribute (with an additional value) comes before printer-make-and-model.
        private static byte[] Answer(int status)
        {
            // Version 1.1, a big-endian two-byte status, a four-byte request id of 1, then tag
            // 0x01 opening the operation attributes group.
            var body = new List<byte> { 1, 1, (byte)(status >> 8), (byte)status, 0, 0, 0, 1, 0x01 };
            Attribute(body, 0x47, "attributes-charset", "utf-8");
            Attribute(body, 0x48, "attributes-natural-language", "en");
            // 0x04 opens the printer attributes group.
            body.Add(0x04);
            Attribute(body, 0x44, "printer-state-reasons", "none");
            // An empty name marks an additional value of the previous attribute, which the parser
            // has to step over.
            Attribute(body, 0x44, "", "media-empty");
            Attribute(body, 0x41, "printer-make-and-model", "EPSON TM-m30");
            // 0x03 ends the attributes.
            body.Add(0x03);
            return body.ToArray();
        }

        /// <summary>
        /// Writes one attribute as the tag, a two-byte big-endian name length, the name, and then
        /// the same for the value; only ASCII is expected.
        /// </summary>
        private static void Attribute(List<byte> to, byte tag, string name, string value)
        {
            to.Add(tag);
            to.AddRange(new[] { (byte)(name.Length >> 8), (byte)name.Length });
            to.AddRange(Encoding.ASCII.GetBytes(name));
            to.AddRange(new[] { (byte)(value.Length >> 8), (byte)value.Length });
            to.AddRange(Encoding.ASCII.GetBytes(value));
        }

        private static async Task<(string Head, byte[] Body)> AnswerOnceAsync(TcpListener listener, byte[] answer)
        {
            using (TcpClient client = await listener.AcceptTcpClientAsync())
            using (NetworkStream stream = client.GetStream())
            {
                var received = new MemoryStream();
                var buffer = new byte[4096];
                string head = null;
                int length = 0;
                // The loop runs until the head and Content-Length body bytes past the blank line
                // have arrived, or until the client closes early.
                while (head == null || received.Length < head.Length + 4 + length)
                {
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                    if (read == 0) break;
                    received.Write(buffer, 0, read);
                    string text = Encoding.ASCII.GetString(received.ToArray());
                    int end = text.IndexOf("\r\n\r\n");
                    if (head == null && end >= 0)
                    {
                        head = text.Substring(0, end);
                        // First throws if there is no Content-Length, so the probe must send one
                        // rather than a chunked body.
                        string line = head.Split('\n').First(l => l.StartsWith("Content-Length:", System.StringComparison.OrdinalIgnoreCase));
                        // 15 is the length of "Content-Length:".
                        length = int.Parse(line.Substring(15).Trim());
                    }
                }
                byte[] all = received.ToArray();
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/ipp\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n")
                    .Concat(answer).ToArray();
                await stream.WriteAsync(reply, 0, reply.Length);
                // The body starts after the head plus the four-byte CRLFCRLF; ASCII has one byte
                // per character, so character offsets equal byte offsets.
                return (head, all.Skip(head.Length + 4).ToArray());
            }
        }
    }
}
