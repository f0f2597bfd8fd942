using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// A paper size asked for by SET_PAPER_SIZE, read from a token such as "W50H30" (a label),
    /// "W72H400" (a receipt roll with its page length) or "W72" (a roll whose length the driver
    /// keeps), and turned into the spec the paper script matches driver sizes against.
    /// </summary>
    public sealed class PaperTarget
    {
        private static readonly Regex TokenForm = new Regex(@"^W(\d{1,5}(?:\.\d+)?)(?:H(\d{1,5}(?:\.\d+)?))?$", RegexOptions.IgnoreCase);

        /// <summary>DEVMODE holds paper sides as shorts in tenths of a millimetre.</summary>
        private const double MaxSideMm = 3276.7;

        /// <summary>How far a driver's label or sheet size may be off on each side and still be the one asked for.</summary>
        private const double ToleranceMm = 1;

        private PaperTarget(string kind, double widthMm, double heightMm)
        {
            // Height 0 (no length given) only comes with a roll; the script then keeps the driver's
            // page length if it has to make a custom size. A roll token may name the paper width
            // (80, 58) or the printable width on it (72, 48), and drivers list either, so the
            // script's width range runs from just under the printable width up to the paper width
            // that carries it. The script reads low and high only for a roll.
            var low = kind == "roll" ? widthMm - 2 : widthMm;
            var high = kind == "roll" ? widthMm + 10.5 : widthMm;
            Spec = string.Join("|", kind, Mm(widthMm), Mm(heightMm), Mm(low), Mm(high), Mm(ToleranceMm));
            Token = "W" + Mm(widthMm) + (heightMm > 0 ? "H" + Mm(heightMm) : string.Empty);
            Describe = kind == "roll"
                ? CoreText.F("core.paper-roll", "giấy cuộn {0} mm", Vn(widthMm))
                : kind == "label"
                    ? CoreText.F("core.paper-label", "tem {0} × {1} mm", Vn(widthMm), Vn(heightMm))
                    : CoreText.F("core.paper-sheet", "giấy {0} × {1} mm", Vn(widthMm), Vn(heightMm));
        }

        /// <summary>Null for anything but a W…[H…] token with sides DEVMODE can hold.</summary>
        public static PaperTarget Parse(string paperSize)
        {
            var match = TokenForm.Match((paperSize ?? string.Empty).Trim());
            if (!match.Success) return null;
            var width = Math.Round(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), 1);
            var hasHeight = match.Groups[2].Success;
            var height = hasHeight ? Math.Round(double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), 1) : 0;
            if (width <= 0 || width > MaxSideMm || (hasHeight && (height <= 0 || height > MaxSideMm))) return null;
            // A width alone can only mean a roll: a label or a sheet needs both sides.
            return new PaperTarget(hasHeight ? KindFor(width, height) : "roll", width, height);
        }

        /// <summary>
        /// A size within the label limits is a label; one as narrow as a label but longer is a
        /// roll (receipt drivers list 80 × 297 or 80 × 3276); anything wider is a sheet.
        /// </summary>
        public static string KindFor(double widthMm, double heightMm)
        {
            if (widthMm > PrintSetup.MaxLabelWidthMm) return "sheet";
            return heightMm > PrintSetup.MaxLabelHeightMm ? "roll" : "label";
        }

        /// <summary>
        /// The token that SET_PAPER_SIZE takes back for a size LIST_PAPER_SIZES reported. The
        /// driver's own name for it is not needed: the list holds each width × height once and
        /// the paper script picks sizes by millimetres, not by name.
        /// </summary>
        public static string TokenFor(double widthMm, double heightMm, string label) =>
            "W" + Mm(Math.Round(widthMm, 1)) + "H" + Mm(Math.Round(heightMm, 1));

        /// <summary>
        /// The kind most of the driver's sizes have; on a tie the one listed first (label, then
        /// roll, then sheet). Null when the driver reports no size.
        /// </summary>
        public static string PrinterKind(JArray sizes)
        {
            // GroupBy keeps the order in which kinds first appear, and OrderByDescending is
            // stable, so a tie goes to the kind the sorted list shows first.
            return sizes.OfType<JObject>()
                .Select(s => s["kind"]?.ToString())
                .Where(k => !string.IsNullOrEmpty(k))
                .GroupBy(k => k)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault();
        }

        /// <summary>"mode|width|height|low|high|tolerance", millimetres in invariant culture, as the paper script splits it.</summary>
        public string Spec { get; }

        /// <summary>The size in words for the customer, e.g. "tem 72 × 23,1 mm".</summary>
        public string Describe { get; }

        /// <summary>The size in its canonical token form, e.g. "W72H23.1".</summary>
        public string Token { get; }

        private static string Mm(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        // Vietnamese writes a decimal comma, as PrintSetup.SingleLabel does.
        private static string Vn(double value) => value.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
    }
}
