// Stands in for the Support Hub support server's driver catalogue: lookup, grant and the package
// download, as DriverCloud and VendorPackage.FetchFromServerAsync speak them. The packages are
// catalogue.json's rows; each one's zip is built at start from its folder under drivers/.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SupportHub
{
    sealed class Package
    {
        public int Id;
        public string Vendor = "";
        public string Model = "";
        public string DriverName = "";
        public string[] HardwareIds = Array.Empty<string>();
        public int? GenericReceipt;
        public bool GenericLabel;
        public byte[] Zip = Array.Empty<byte>();
        public string Sha256 = "";
        public string Inf = "";
    }

    sealed class Catalogue
    {
        readonly List<Package> _packages;
        readonly TesterLog _log;
        // Download token → package id; a token serves one download.
        readonly Dictionary<string, int> _grants = new Dictionary<string, int>();

        Catalogue(List<Package> packages, TesterLog log)
        {
            _packages = packages;
            _log = log;
        }

        public static Catalogue Load(string folder, TesterLog log)
        {
            var file = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "catalogue.json")),
                documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            var packages = new List<Package>();
            foreach (var row in file?["packages"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                var source = Path.Combine(folder, "drivers", Wire.Str(row, "folder") ?? "");
                // Zipped here rather than kept as a binary: the .inf stays readable in the repo, and
                // the size and digest served are always those of the bytes served.
                byte[] zip;
                using (var buffer = new MemoryStream())
                {
                    ZipFile.CreateFromDirectory(source, buffer);
                    zip = buffer.ToArray();
                }
                var package = new Package
                {
                    Id = Wire.Int(row, "packageId") ?? 0,
                    Vendor = Wire.Str(row, "vendor") ?? "",
                    Model = Wire.Str(row, "model") ?? "",
                    DriverName = Wire.Str(row, "driverName") ?? "",
                    HardwareIds = (row["hardwareIds"] as JsonArray ?? new JsonArray()).Select(id => Wire.Str(id)).OfType<string>().ToArray(),
                    GenericReceipt = Wire.Int(row, "genericReceipt"),
                    GenericLabel = row["genericLabel"] is JsonValue label && label.TryGetValue<bool>(out var isLabel) && isLabel,
                    Zip = zip,
                    Sha256 = Convert.ToHexStringLower(SHA256.HashData(zip)),
                    Inf = Directory.GetFiles(source, "*.inf", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault() ?? "",
                };
                packages.Add(package);
                log.Say($"[driver] package {package.Id} {package.Vendor} {package.Model}: {package.Inf}, {zip.Length} bytes, sha256 {package.Sha256}");
            }
            return new Catalogue(packages, log);
        }

        static JsonObject Describe(Package p) => new JsonObject
        {
            ["packageId"] = p.Id,
            ["vendor"] = p.Vendor,
            ["model"] = p.Model,
            ["driverName"] = p.DriverName,
            ["sizeBytes"] = p.Zip.Length,
        };

        /// <summary>
        /// POST lookup: each device is matched by its hardware ids (exact, any case), or when it sends
        /// none that match, by its name being a driver name or holding a model. Matches carry no
        /// <c>download</c> (its URL must be a vendor host), so the agent takes grant and download from here.
        /// </summary>
        public async Task<IResult> LookupAsync(HttpRequest request)
        {
            var body = await Wire.BodyAsync(request);
            if (body == null) return Wire.Error(400, "Yêu cầu tra cứu driver không đọc được.");
            var results = new JsonArray();
            var said = new List<string>();
            foreach (var device in (body["devices"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var key = Wire.Str(device, "key");
                if (key == null) continue;
                var name = Wire.Str(device, "name") ?? "";
                var ids = (device["hardwareIds"] as JsonArray ?? new JsonArray()).Select(id => Wire.Str(id)).OfType<string>()
                    .Where(id => id.Trim().Length > 0).ToList();
                var hits = _packages
                    .Select(p => (Package: p, Hits: ids.Count(id => p.HardwareIds.Contains(id, StringComparer.OrdinalIgnoreCase))))
                    .Where(x => x.Hits > 0).ToList();
                // Only the packages that declare the most of the device's ids are kept.
                var top = hits.Count == 0 ? 0 : hits.Max(x => x.Hits);
                var ranked = hits.Where(x => x.Hits == top).Select(x => x.Package).OrderBy(p => p.Id).ToList();
                var byName = ranked.Count == 0;
                if (byName && name.Length > 0)
                {
                    ranked = _packages.Where(p => name.Equals(p.DriverName, StringComparison.OrdinalIgnoreCase)
                        || name.Contains(p.Model, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                if (ranked.Count == 0)
                {
                    said.Add($"{key} \"{name}\": no match");
                    continue;
                }
                var best = ranked[0];
                var match = Describe(best);
                // Certain only when the ids single out one package; a tie shares the score and
                // offers the others as choices.
                match["score"] = byName ? 0.5 : Math.Round((double)top / ids.Count / ranked.Count, 2);
                match["certain"] = !byName && ranked.Count == 1;
                match["reason"] = byName
                    ? $"Tên \"{name}\" khớp với {best.Vendor} {best.Model}."
                    : $"{top}/{ids.Count} mã phần cứng khớp với {best.Vendor} {best.Model}" + (ranked.Count > 1 ? $" và {ranked.Count - 1} gói khác." : ".");
                if (best.GenericReceipt != null) match["genericReceipt"] = best.GenericReceipt;
                if (best.GenericLabel) match["genericLabel"] = true;
                if (ranked.Count > 1) match["choices"] = new JsonArray(ranked.Skip(1).Select(p => (JsonNode)Describe(p)).ToArray());
                results.Add(new JsonObject { ["key"] = key, ["match"] = match });
                said.Add($"{key} \"{name}\": package {best.Id} {best.Model}{(ranked.Count > 1 ? $" (+{ranked.Count - 1} choices)" : "")}");
            }
            _log.Say($"[driver] lookup osBuild {Wire.Str(body, "osBuild")} arch {Wire.Str(body, "arch")}: "
                + (said.Count == 0 ? "no devices" : string.Join("; ", said)));
            return Wire.Json(new JsonObject { ["results"] = results });
        }

        /// <summary>POST grant: a one-download token for a package the catalogue holds.</summary>
        public async Task<IResult> GrantAsync(HttpRequest request)
        {
            var id = Wire.Int(await Wire.BodyAsync(request), "packageId");
            var package = _packages.FirstOrDefault(p => p.Id == id);
            if (package == null)
            {
                _log.Say($"[driver] grant refused: no package {id}");
                return Wire.Error(404, $"Kho driver không có gói {id}.");
            }
            var token = "sdt_" + Wire.Hex(16);
            lock (_grants)
            {
                _grants[token] = package.Id;
            }
            _log.Say($"[driver] grant package {package.Id} → {token}");
            return Wire.Json(new JsonObject { ["packageId"] = package.Id, ["downloadToken"] = token });
        }

        /// <summary>GET download?token=: the zip, with the headers VendorPackage reads.</summary>
        public IResult Download(int packageId, string? token, HttpResponse response)
        {
            var package = _packages.FirstOrDefault(p => p.Id == packageId);
            bool granted;
            lock (_grants)
            {
                granted = token != null && _grants.TryGetValue(token, out var id) && id == packageId && _grants.Remove(token);
            }
            if (package == null || !granted)
            {
                _log.Say($"[driver] download of package {packageId} refused: {(package == null ? "no such package" : "token not granted for it, or used")}");
                return package == null ? Wire.Error(404, $"Kho driver không có gói {packageId}.") : Wire.Error(403, "Lượt tải không hợp lệ hoặc đã dùng.");
            }
            // Read from the response headers, not the content headers; Content-Length comes with the bytes.
            response.Headers["X-Driver-Sha256"] = package.Sha256;
            response.Headers["X-Driver-Name"] = package.DriverName;
            response.Headers["X-Driver-Inf"] = package.Inf;
            _log.Say($"[driver] download package {package.Id}: {package.Zip.Length} bytes");
            return Results.Bytes(package.Zip, "application/zip");
        }
    }
}
