/*
 * Temporarily adds the signers of the catalog files next to a driver INF to the local machine's
 * Trusted Publishers store, and removes them again on Dispose. For reads the signing certificate
 * of each catalog in name order. It skips Microsoft-signed, already-trusted and unverifiable
 * signers. It records in _added only the certificates it put into the store itself, and writes one
 * note per catalog. Dispose removes only what _added holds, so trust that existed before For ran
 * is left in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace SupportAgent.Core
{
    public sealed class DriverPublisherTrust : IDisposable
    {
        /// <summary>
        /// Holds the certificates this instance added to the store itself; these are the only ones
        /// Dispose removes.
        /// </summary>
        private readonly List<X509Certificate2> _added =new List<X509Certificate2>();
        public List<string> Notes { get; } =new List<string>();

        /// <summary>
        /// The constructor is private, so every instance comes from For.
        /// </summary>
        private DriverPublisherTrust() { }

        /// <summary>
        /// Returns every .cat file in the INF's folder, sorted case-insensitively so that catalogs
        /// are processed in a stable order. A path with no folder part, a missing folder or any I/O
        /// error gives an empty list.
        /// </summary>
        public static IReadOnlyList<string> CatalogsBeside(string infPath)
        {
            try
            {
                var folder =Path.GetDirectoryName(infPath);
                if (folder ==null || !Directory.Exists(folder)) return new string[0];
                return Directory.GetFiles(folder, "*.cat")
                    .OrderBy(p =>p, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>
        /// Does a case-insensitive substring test on the certificate subject; a null subject gives
        /// false.
        /// </summary>
        public static bool IsMicrosoftDriverSigner(string subject)
            => subject !=null &&subject.IndexOf("Microsoft Windows Hardware Compatibility Publisher",
                   StringComparison.OrdinalIgnoreCase) >=0;

        public static DriverPublisherTrust For(string infPath)
        {
            var trust =new DriverPublisherTrust();
            try
            {
                using (var store =new X509Store(StoreName.TrustedPublisher,
                    StoreLocation.LocalMachine))
                {
                    // Opening the machine store for writing can throw without enough rights. The
                    // outer catch then adds a note and returns an instance with nothing added.
                    store.Open(OpenFlags.ReadWrite);
                    foreach (var cat in CatalogsBeside(infPath))
                    {
                        X509Certificate2 cert;
                        try
                        {
                            // Reads the certificate that signed the catalog. An unsigned or
                            // unreadable catalog throws and is skipped without a note.
                            cert =new X509Certificate2(X509Certificate.CreateFromSignedFile(cat));
                        }
                        catch (Exception) { continue; }

                        var name =cert.GetNameInfo(X509NameType.SimpleName, false);
                        // The OEM signer stays trusted only as long as the job. Microsoft-signed
                        // catalogues and publishers already trusted need nothing added at all.
                        if (IsMicrosoftDriverSigner(cert.Subject))
                        {
                            trust.Notes.Add(name +": Microsoft ký, không cần");
                            continue;
                        }
                        // A thumbprint match is not recorded in _added, so Dispose never removes
                        // trust that was already there.
                        if (store.Certificates.Find(X509FindType.FindByThumbprint,
                            cert.Thumbprint, false).Count >0)
                        {
                            trust.Notes.Add(name +": máy đã tin từ trước");
                            continue;
                        }
                        // Verify before trusting: a signer that does not chain to a root
                        // Windows already trusts is never added to the machine's Trusted
                        // Publishers.
                        using (var chain =new X509Chain())
                        {
                            // Revocation is checked online and the signer must be in date, so a
                            // revoked or expired signer is left for Windows to ask about.
                            chain.ChainPolicy.RevocationMode =X509RevocationMode.Online;
                            if (!chain.Build(cert))
                            {
                                trust.Notes.Add(name +": chữ ký không hợp lệ, để Windows hỏi");
                                continue;
                            }
                        }
                        store.Add(cert);
                        // The certificate is recorded only after the store has accepted it. If a
                        // later catalog throws, the certificates already added stay listed and
                        // Dispose still removes them.
                        trust._added.Add(cert);
                        trust.Notes.Add(name +": tạm tin trong lúc cài");
                    }
                }
            }
            catch (Exception ex)
            {
                trust.Notes.Add("không đặt được tin tạm: " +ex.Message);
            }
            return trust;
        }

        public void Dispose()
        {
            // Errors while removing are swallowed and the list is cleared anyway, so a second
            // Dispose does nothing.
            if (_added.Count ==0) return;
            try
            {
                using (var store =new X509Store(StoreName.TrustedPublisher,
                    StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    foreach (var cert in _added) store.Remove(cert);
                }
            }
            catch (Exception) { }
            _added.Clear();
        }
    }
}
