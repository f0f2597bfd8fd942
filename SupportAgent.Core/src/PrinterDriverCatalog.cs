namespace SupportAgent.Core
{
    using System;
    using System.Collections.Generic;


    using Newtonsoft.Json.Linq;

    /// <summary>One printer's driver lookup, exactly as the agent read it off Windows.</summary>
    public sealed class CloudQuery
    {
        public CloudQuery(string key, string name, IReadOnlyList<string> hardwareIds, string connection)
        {
            // Key ties the server's answer back to the configured printer it came from.
            Key = key;
            Name = name;
            HardwareIds = hardwareIds;
            Connection = connection;
        }

        /// <summary>Which configured printer this belongs to, so the agent can apply the answer.</summary>
        public string Key { get; }

        public string Name { get; }

        public IReadOnlyList<string> HardwareIds { get; }

        /// <summary>"usb:SERIAL", "port:IP", or "name:NAME" — the readiness key.</summary>
        public string Connection { get; }
    }

    /// <summary>
    /// A vendor printer-support download the server resolved: the page address to ask for, the
    /// payload's hash, and the entry point inside it.
    /// </summary>
    public sealed class VendorDownload
    {
        /// <summary>
        /// Fields are stored as given; nothing here checks the hash length or the URL.
        /// </summary>
        public VendorDownload(string url, string sha256, string infName, string termsUrl = null)
        {
            Url = url;
            Sha256 = sha256;
            InfName = infName;
            TermsUrl = termsUrl;
        }

        /// <summary>What to ask the server for.</summary>
        public string Url { get; }

        /// <summary>64 hex characters, or null.</summary>
        public string Sha256 { get; }

        /// <summary>Entry point inside the vendor's own archive.</summary>
        public string InfName { get; }

        /// <summary>The vendor's terms page for this download; null when there are none.</summary>
        public string TermsUrl { get; }
    }

    /// <summary>
    /// One package from the server's answer. Kept as its own type so a choice can be read off
    /// the same parse rather than needing a second wire format.
    /// </summary>
    public sealed class CloudMatch
    {
        public CloudMatch(int packageId, string vendor, string model, string driverName, long sizeBytes,
                          double score, bool certain, string reason,
                          int? genericReceipt = null, IReadOnlyList<CloudMatch> choices = null,
                          VendorDownload download = null, bool genericLabel = false)
        {
            // Choices is never null: a missing list becomes empty.
            Download = download;
            GenericReceipt = genericReceipt;
            GenericLabel = genericLabel;
            // An empty list means the report named one package; only conflicted answers fill it.
            Choices = choices ?? new List<CloudMatch>();
            PackageId = packageId;
            Vendor = vendor;
            Model = model;
            DriverName = driverName;
            SizeBytes = sizeBytes;
            Score = score;
            Certain = certain;
            Reason = reason;
        }

        public int PackageId { get; }

        public string Vendor { get; }

        public string Model { get; }

        public string DriverName { get; }

        public long SizeBytes { get; }

        public double Score { get; }

        /// <summary>True when the server reported the match as certain.</summary>
        public bool Certain { get; }

        public string Reason { get; }

        /// <summary>What to call it — the driver's own name when the answer carries one.</summary>
        public string DisplayName { get { return DriverName ?? (Vendor + " " + Model).Trim(); } }

        /// <summary>
        /// The receipt id of a generic driver substituted for a specific one; null when the
        /// answer carries none.
        /// </summary>
        public int? GenericReceipt { get; }

        /// <summary>True when the answer is a generic class label substituted for a specific identity.</summary>
        public bool GenericLabel { get; }

        /// <summary>True for either kind of generic answer.</summary>
        public bool IsGeneric { get { return GenericReceipt.HasValue || GenericLabel; } }

        /// <summary>
        /// Every package a conflicted answer applies to — empty when the report named exactly one.
        /// The agent chooses among them by how the printer is actually connected.
        /// </summary>
        public IReadOnlyList<CloudMatch> Choices { get; }

        /// <summary>
        /// Set when the answer came from a vendor printer-support page rather than from our store.
        /// </summary>
        public VendorDownload Download { get; }
    }
}
