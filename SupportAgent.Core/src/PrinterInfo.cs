using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// The printable extent of a printer in millimetres; any side may be unknown.
    /// </summary>
    public sealed class PrinterExtent
    {
        public double? MaxWidthMm { get; set; }
        public double? MaxHeightMm { get; set; }
        public double? MinWidthMm { get; set; }
        public double? MinHeightMm { get; set; }

        public static PrinterExtent From(JToken extent)
        {
            // Only JSON numbers count. A string such as "50" or a missing key leaves that side
            // null, meaning unknown.
            double? Value(string key) => extent?[key]?.Type == JTokenType.Float || extent?[key]?.Type == JTokenType.Integer
                ? extent[key].Value<double>()
                : (double?)null;
            return new PrinterExtent
            {
                MaxWidthMm = Value("maxWidthMm"),
                MaxHeightMm = Value("maxHeightMm"),
                MinWidthMm = Value("minWidthMm"),
                MinHeightMm = Value("minHeightMm"),
            };
        }
    }

    /// <summary>
    /// Pure decisions about physical printers — how many labels across, which
    /// layouts and rolls a printer offers, which sample to print, whether to
    /// overwrite a default — with no driver calls, so every decision is testable
    /// on any machine.
    /// </summary>
    public static class PrintSetup
    {
        /// <summary>
        /// Makers whose label printers take a three-across roll. The match is loose
        /// on purpose — an unrecognised make simply gets no default layout.
        /// </summary>
        private static readonly Regex ThreeAcrossMaker = new Regex(
            @"\bTSC\b|\bTTP-|\bTE\d{3}|\bTA\d{3}|GODEX|\bG500\b|\bG530\b|\bEZ-?\d",
            RegexOptions.IgnoreCase);

        private static readonly Regex LabelName = new Regex(
            @"BARCODE|LABEL|\bTEM\b|XP-?[234]\d\dB|XP-?(DT|TT|T|H)\d{3}|3B-\d|HPRT|LPQ|TSC|ZEBRA|GODEX|ARGOX|GPRINTER|GP-?\d{4}",
            RegexOptions.IgnoreCase);

        private static readonly Regex ReceiptName = new Regex(
            @"\bPOS\b|POS-?\d{2}|RECEIPT|K80|K58|XP-?(58|80)|XP-?[NQ]\d{3}|TM-?[TM]\d|\bRP-?\d{2,3}\b|RONGTA|BIXOLON|\bSRP-",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Numbered receipt models that are checked before the label names.
        /// </summary>
        private static readonly Regex PosReceiptName = new Regex(
            @"\bTP-?(58|80)\w*|\bKP-?806",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Printers that print both labels and receipts.
        /// </summary>
        private static readonly Regex DualMode = new Regex(
            @"365B|370B|360B|3B-3\d\dB|KPOS-?3\d\dB|LPQ80|LPQ58",
            RegexOptions.IgnoreCase);

        private static readonly Regex VirtualPrinter = new Regex(
            @"Microsoft Print to PDF|XPS Document Writer|OneNote|\bFax\b|\bPDF\b|Snagit|Send To|CutePDF|doPDF|Foxit",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Sizes are width × height in mm.
        /// </summary>
        public static readonly IReadOnlyList<(double Width, double Height)> SingleLabelSizes = new[]
        {
            (50d, 30d), (40d, 30d), (30d, 20d), (35d, 25d), (40d, 25d), (50d, 40d), (60d, 40d),
        };

        /// <summary>
        /// One label per row at the given size.
        /// </summary>
        public static LabelLayout SingleLabel(double widthMm, double heightMm)
        {
            string Mm(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
            // This is the display form with a decimal comma, so 72.5 shows as "72,5". Mm keeps the
            // dot because the result forms the paper token, as in "W72.5H23".
            string Vn(double v) => v.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
            // Rounds to one decimal so the token and both labels agree. For example, 72.46 becomes
            // 72.5.
            double w = Math.Round(widthMm, 1), h = Math.Round(heightMm, 1);
            return new LabelLayout(1, "W" + Mm(w) + "H" + Mm(h), w, h,
                Vn(w) + " × " + Vn(h) + " mm",
                CoreText.F("core.giay-1-tem-kho-mm", "giấy 1 tem, khổ {0} × {1} mm", Vn(w), Vn(h)));
        }

        /// <summary>
        /// Reads a typed label size such as "50x30", "50 mm × 30 mm" or "72,5*23";
        /// null when it is not a size or falls outside the label limits.
        /// </summary>
        public static (double Width, double Height)? ParseLabelSize(string text)
        {
            // The regex has already limited each group to digits with an optional single
            // separator, so this parse always succeeds.
            double Num(string s) => double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);
            if (text == null) return null;
            // Lowercasing lets "MM" and "X" match. Each side is 1 to 3 digits with at most one
            // decimal digit, so "72,55x23" is rejected.
            Match match = Regex.Match(text.Trim().ToLowerInvariant(),
                @"^(\d{1,3}(?:[.,]\d)?)\s*(?:mm)?\s*[x×*/]\s*(\d{1,3}(?:[.,]\d)?)\s*(?:mm)?$");
            if (!match.Success) return null;
            double width = Num(match.Groups[1].Value);
            double height = Num(match.Groups[2].Value);
            // Sizes outside 15–110 mm wide or 10–200 mm high return null even though they parsed.
            if (width < MinLabelWidthMm || width > MaxLabelWidthMm || height < MinLabelHeightMm || height > MaxLabelHeightMm)
                return null;
            return (width, height);
        }

        /// <summary>The single-label sizes whose width fits the printer.</summary>
        public static List<LabelLayout> SingleLabelsFor(PrinterExtent extent) =>
            SingleLabelSizes.Where(size =>
                (!extent.MaxWidthMm.HasValue || size.Width <= extent.MaxWidthMm + 0.5) &&
                (!extent.MinWidthMm.HasValue || size.Width >= extent.MinWidthMm - 0.5))
                .Select(size => SingleLabel(size.Width, size.Height))
                .ToList();

        /// <summary>
        /// A new array is built on every read, so callers never share LabelLayout instances.
        /// </summary>
        public static IReadOnlyList<LabelLayout> LabelLayouts => new[]
        {
            new LabelLayout(1, "W50H30", 50d, 30d,
                CoreText.T("core.giay-1-tem-1-con-hang", "Giấy 1 tem (1 con / hàng)"),
                CoreText.T("core.giay-1-tem-kho-50-30", "giấy 1 tem, khổ 50 × 30 mm")),
            new LabelLayout(2, "W72H23.1", 72d, 23.1d,
                CoreText.T("core.giay-2-tem-2-con-hang", "Giấy 2 tem (2 con / hàng)"),
                CoreText.T("core.giay-2-tem-kho-72-23", "giấy 2 tem, khổ 72 × 23,1 mm")),
            new LabelLayout(3, "W110H22", 110d, 22d,
                CoreText.T("core.giay-3-tem-3-con-hang", "Giấy 3 tem (3 con / hàng)"),
                CoreText.T("core.giay-3-tem-kho-110-22", "giấy 3 tem, khổ 110 × 22 mm")),
        };

        /// <summary>Printers of a three-across maker default to the 3-across layout when it fits; others get none.</summary>
        public static LabelLayout DefaultLabelLayout(string printerName, string driverName,
            IReadOnlyList<LabelLayout> fits)
        {
            // A null driver is treated as empty. The pattern is tested against the printer and
            // driver names joined together.
            if (!ThreeAcrossMaker.IsMatch(printerName + " " + (driverName ?? string.Empty))) return null;
            // Returns null when the maker matches but the 3-across layout did not fit.
            return fits.FirstOrDefault(l => l.Across == 3);
        }

        /// <summary>
        /// The receipt roll a printer's name points to: 58 mm only when it names
        /// 58 and not 80, otherwise 80 mm.
        /// </summary>
        public static string ReceiptRollToken(string printerName, string driverName)
        {
            string text = printerName + " " + (driverName ?? string.Empty);
            bool names58 = Regex.IsMatch(text, @"(?<!\d)58(?!\d)");
            bool names80 = Regex.IsMatch(text, @"(?<!\d)80(?!\d)");
            // Only a name that mentions 58 and not 80 gets the 58 mm roll; a name with both or
            // neither falls back to 80 mm. For example, "POS 58 80" gives "W72", "K58" gives
            // "W48", and "Quầy" gives "W72". The lookarounds stop 580 or 1580 from counting as 58.
            return !names58 || names80 ? "W72" : "W48";
        }

        public const double MinLabelWidthMm = 15;
        public const double MaxLabelWidthMm = 110;
        public const double MinLabelHeightMm = 10;
        public const double MaxLabelHeightMm = 200;

        /// <summary>Page length of a receipt roll.</summary>
        public const int ReceiptPageLengthMm = 400;

        public const double ReceiptMarginInches = 0.2;

        public const string DualReceiptMedia = "variable";

        /// <summary>A dual-mode printer narrower than this is not treated as dual.</summary>
        private const double MinReceiptWidthMm = 57;

        /// <summary>
        /// As with LabelLayouts, every read returns fresh instances. Each code is width plus the
        /// 400 mm page length, for example "W72H400".
        /// </summary>
        public static IReadOnlyList<ReceiptRoll> ReceiptRolls => new[]
        {
            new ReceiptRoll(
                "W72H" + ReceiptPageLengthMm, 72,
                CoreText.T("core.giay-k80-kho-to-8-cm", "Giấy K80 (khổ to, 8 cm)"),
                CoreText.T("core.giay-hoa-don-k80-in-rong", "giấy hóa đơn K80 (in rộng 72 mm)")),
            new ReceiptRoll(
                "W48H" + ReceiptPageLengthMm, 48,
                CoreText.T("core.giay-k58-kho-nho-5-8", "Giấy K58 (khổ nhỏ, 5,8 cm)"),
                CoreText.T("core.giay-hoa-don-k58-in-rong", "giấy hóa đơn K58 (in rộng 48 mm)")),
        };

        /// <summary>
        /// Dual-mode by name, unless its known width is too narrow for a receipt.
        /// </summary>
        public static bool IsDual(string text, PrinterExtent extent) =>
            DualMode.IsMatch(text ?? string.Empty)
            && (!extent.MaxWidthMm.HasValue || extent.MaxWidthMm >= MinReceiptWidthMm);

        /// <summary>
        /// Whether the printer queue's default may be overwritten: only when none
        /// is set or it is a virtual queue.
        /// </summary>
        public static bool ShouldTakeDefault(string currentDefault) =>
            string.IsNullOrWhiteSpace(currentDefault) || VirtualPrinter.IsMatch(currentDefault);

        /// <summary>Receipt printers first, then dual-mode, label and the rest.</summary>
        public static string DefaultCandidate(
            IEnumerable<(string Name, string Driver)> installed) =>
            installed.OrderBy(DefaultRank)
                .Select(p => p.Name)
                .FirstOrDefault();

        /// <summary>
        /// Lower ranks sort first. OrderBy is stable, so printers of equal rank keep their
        /// installed order.
        /// </summary>
        internal static int DefaultRank((string Name, string Driver) printer)
        {
            switch (UseOf(printer.Name, printer.Driver))
            {
                case PrinterUse.Receipt:
                    return 0;
                case PrinterUse.Dual:
                    return 1;
                case PrinterUse.Label:
                    return 2;
                default:
                    return 3;
            }
        }

        /// <remarks>
        /// Dual-mode names first, then the numbered receipt models, then label
        /// names, then receipt names; anything else is an office printer.
        /// </remarks>
        public static PrinterUse UseOf(string printerName, string driverName)
        {
            string text = (printerName ?? string.Empty) + " " + (driverName ?? string.Empty);
            // An empty extent has no width, so here the decision rests on the name alone. The
            // narrow-width exclusion applies only when a caller passes a real extent to IsDual.
            if (IsDual(text, new PrinterExtent())) return PrinterUse.Dual;
            // Order matters. A name matching both a numbered receipt model and a label pattern is
            // classed as Receipt, and any name matching both a label and a receipt pattern is
            // classed as Label.
            if (PosReceiptName.IsMatch(text)) return PrinterUse.Receipt;
            if (LabelName.IsMatch(text)) return PrinterUse.Label;
            if (ReceiptName.IsMatch(text)) return PrinterUse.Receipt;
            return PrinterUse.Office;
        }

        /// <summary>
        /// The label layouts a printer offers: those that fit its extent, and
        /// those wider than the printer.
        /// </summary>
        public static (List<LabelLayout> Fits, List<LabelLayout> OutOfHardware) LayoutsFor(PrinterExtent extent)
        {
            var fits = new List<LabelLayout>();
            var outOfHardware = new List<LabelLayout>();
            foreach (var layout in LabelLayouts)
            {
                // The 0.5 mm slack lets a printer that reports 109.6 mm still take the 110 mm
                // layout.
                bool overshootsWidth = extent.MaxWidthMm.HasValue && layout.WidthMm > extent.MaxWidthMm + 0.5;
                bool underMinWidth = extent.MinWidthMm.HasValue && layout.WidthMm < extent.MinWidthMm - 0.5;
                bool overshootsHeight = extent.MaxHeightMm.HasValue && layout.HeightMm > extent.MaxHeightMm + 0.5;
                bool underMinHeight = extent.MinHeightMm.HasValue && layout.HeightMm < extent.MinHeightMm - 0.5;
                // Only a layout that is too wide is listed as out of hardware. A layout that fails
                // a minimum width or a height check is left out of both lists.
                if (overshootsWidth) outOfHardware.Add(layout);
                else if (!underMinWidth && !overshootsHeight && !underMinHeight) fits.Add(layout);
            }
            return (fits, outOfHardware);
        }

        public static List<ReceiptRoll> RollsFor(PrinterExtent extent) =>
            ReceiptRolls.Where(roll =>
                (!extent.MaxWidthMm.HasValue || roll.WidthMm <= extent.MaxWidthMm + 0.5) &&
                (!extent.MinWidthMm.HasValue || roll.WidthMm >= extent.MinWidthMm - 0.5)).ToList();

        /// <summary>
        /// What sample to print on a printer: none for an office printer, a
        /// receipt for a receipt printer, a receipt queue, or a dual-mode printer
        /// on a tall page, otherwise a label with the number of labels across.
        /// </summary>
        public static (string Kind, int Across)? SampleFor(
            string queueName, string driverName, double? widthMm, double? heightMm)
        {
            // A queue whose name ends with the receipt suffix from DualQueueNames always gets a
            // receipt sample, whatever its driver.
            if (Regex.IsMatch(queueName ?? string.Empty, @"-\s*In hóa đơn$", RegexOptions.IgnoreCase))
                return ("receipt", 1);
            PrinterUse use = UseOf(queueName ?? string.Empty, driverName);
            switch (use)
            {
                case PrinterUse.Office:
                    return null;
                case PrinterUse.Receipt:
                    return ("receipt", 1);
                default:
                    // A null heightMm makes this comparison false, so a dual printer with unknown
                    // height prints a label. With a null widthMm, both width tests fail and the
                    // label is one across.
                    if (use == PrinterUse.Dual && heightMm >= 100) return ("receipt", 1);
                    return (
                        "label",
                        widthMm >= 100 ? 3 : widthMm >= 64 && heightMm <= 30 ? 2 : 1);
            }
        }

        /// <summary>
        /// The label and receipt queue names of a dual-mode printer, from its base
        /// name or either of the pair.
        /// </summary>
        public static (string Label, string Receipt) DualQueueNames(string printer)
        {
            // Removes either suffix so any of the three names maps to the same pair. For example,
            // "Quầy - In tem", "Quầy - In hóa đơn" and "Quầy" all give ("Quầy - In tem", "Quầy -
            // In hóa đơn").
            string baseName = Regex.Replace(
                printer ?? string.Empty, @"\s*-\s*In (tem|hóa đơn)$", string.Empty, RegexOptions.IgnoreCase)
                .Trim();
            return (baseName + " - In tem", baseName + " - In hóa đơn");
        }
    }
}
