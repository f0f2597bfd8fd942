/*
 * Identifies an installer's framework by scanning its bytes for marker strings, then maps the
 * result to silent-install arguments and a short name. Detect(path) opens the file and delegates
 * to Detect(stream), returning Unknown on IO or access errors. SilentArguments returns switches
 * only for Inno Setup and NSIS; InstallShield and Unknown get an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SupportAgent.Core
{
    // The package may contain a silent switch or be driver-only. We refuse to
    // guess the kind from a list of names we happen to have seen: picking /S
    // against some other installer is how a "driver" install half-works and
    // leaves the machine worse than it found it.
    public static class VendorInstaller
    {
        // Strings an installer carries verbatim in its banner/manifest.
        private static readonly byte[][] InnoMarkers =
        {
            Bytes("Inno Setup Setup Data ("),
            Bytes("Inno Setup Messages (")
        };

        private static readonly byte[][] NsisMarkers =
        {
            Bytes("Nullsoft.NSIS"),
            Bytes("Nullsoft Install System")
        };

        private static readonly byte[][] InstallShieldMarkers =
        {
            Bytes("InstallShield")
        };

        public static InstallerKind Detect(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return Detect(stream);
                }
            }
            catch (IOException)
            {
                return InstallerKind.Unknown;
            }
            catch (UnauthorizedAccessException)
            {
                return InstallerKind.Unknown;
            }
        }

        // Streams in chunks overlapping by the longest marker, so a signature
        // split across a read boundary is still found without buffering the file.
        public static InstallerKind Detect(Stream stream)
        {
            // The 64-byte overlap is longer than every marker, the longest being 23 bytes. A
            // marker cut at a chunk edge therefore reappears whole at the start of the next
            // buffer.
            const int chunkSize = 1024 * 1024;
            const int overlap = 64;
            var buffer = new byte[chunkSize + overlap];

            var inno = false;
            var nsis = false;
            var installShield = false;

            var carried = 0;
            int read;
            // Each read goes in after the carried bytes, and a count of chunkSize fits exactly in
            // the chunkSize + overlap buffer. The loop ends on a zero read or once a read returns
            // less than a full chunk.
            do
            {
                read = stream.Read(buffer, carried, chunkSize);
                if (read <= 0)
                {
                    break;
                }

                var length = carried + read;
                // The flags are sticky, so a marker seen again in the overlap region changes
                // nothing.
                inno = inno || Contains(buffer, length, InnoMarkers);
                nsis = nsis || Contains(buffer, length, NsisMarkers);
                installShield = installShield || Contains(buffer, length, InstallShieldMarkers);

                // The last min(64, length) bytes move to the front and become the carried prefix
                // for the next read.
                carried = Math.Min(overlap, length);
                Buffer.BlockCopy(buffer, length - carried, buffer, 0, carried);
            }
            while (read >= chunkSize);

            // When several markers appear, Inno Setup wins over NSIS, and NSIS over InstallShield.
            if (inno) return InstallerKind.InnoSetup;
            if (nsis) return InstallerKind.Nsis;
            if (installShield) return InstallerKind.InstallShield;

            return InstallerKind.Unknown;
        }

        public static IReadOnlyList<string> SilentArguments(InstallerKind kind, string logPath)
        {
            switch (kind)
            {
                case InstallerKind.InnoSetup:
                {
                    var args = new List<string>
                    {
                        "/VERYSILENT",
                        "/SUPPRESSMSGBOXES",
                        "/NORESTART",
                        "/SP-"
                    };
                    if (!string.IsNullOrEmpty(logPath))
                    {
                        // The log path is wrapped in quotes so that a path with spaces stays one
                        // switch value.
                        args.Add("/LOG=\"" + logPath + "\"");
                    }

                    return args;
                }

                case InstallerKind.Nsis:
                    return new List<string> { "/S" };

                // InstallShield and Unknown get no switches, leaving the caller with an empty
                // list.
                default:
                    return new List<string>();
            }
        }

        public static string Name(InstallerKind kind)
        {
            switch (kind)
            {
                case InstallerKind.InnoSetup:
                    return "inno";
                case InstallerKind.Nsis:
                    return "nsis";
                case InstallerKind.InstallShield:
                    return "installshield";
                default:
                    return "unknown";
            }
        }

        private static bool Contains(byte[] buffer, int length, byte[][] markers)
        {
            foreach (var marker in markers)
            {
                if (IndexOf(buffer, length, marker) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Plain byte-by-byte search over the first length bytes only. It returns the first match
        /// offset, or -1 when the marker is empty or longer than the data.
        /// </summary>
        private static int IndexOf(byte[] buffer, int length, byte[] marker)
        {
            if (marker.Length == 0 || length < marker.Length)
            {
                return -1;
            }

            var last = length - marker.Length;
            for (var start = 0; start <= last; start++)
            {
                var matched = true;
                for (var i = 0; i < marker.Length; i++)
                {
                    if (buffer[start + i] != marker[i])
                    {
                        matched = false;
                        break;
                    }
                }

                if (matched)
                {
                    return start;
                }
            }

            return -1;
        }

        /// <summary>
        /// Markers are ASCII and matched as raw bytes, so matching is case-sensitive.
        /// </summary>
        private static byte[] Bytes(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }
    }
}
