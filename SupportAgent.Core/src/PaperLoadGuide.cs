using System.Text.RegularExpressions;

namespace SupportAgent.Core
{
    /// <summary>
    /// Which paper-loading guide fits a printer, and when its queue says the paper ran out or has
    /// just been loaded.
    /// </summary>
    public static class PaperLoadGuide
    {
        private const int PaperOut = 0x00000010; // PRINTER_STATUS_PAPER_OUT

        /// <summary>
        /// Label printers that print through an ink ribbon (thermal transfer): TSC, Godex, Xprinter
        /// "TT" models and Zebra's ribbon lines. Most of them can also print without a ribbon,
        /// which the ribbon guide's own text tells the customer to skip.
        /// </summary>
        private static readonly Regex RibbonModel = new Regex(
            @"\bTSC\b|\bTTP-?\d|\bT[EA]\d{3}|GODEX|\bG5[03]0\b|\bEZ-?\d|XP-?TT\d|\bZT\d{3}|\bGT\d{3}|\b(?:GK|GX|ZD)\d{3}t\b",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Only the paper-out bit counts. A printer with its cover open may set it too; the caller
        /// tests the door bit first for that reason.
        /// </summary>
        public static bool SaysNoPaper(int printerStatus) => (printerStatus & PaperOut) != 0;

        /// <summary>
        /// Receipt printers take a drop-in roll; label and dual printers thread the roll under the
        /// head, with a ribbon first on ribbon models. None when the name and driver do not tell.
        /// </summary>
        public static PaperLoadKind KindOf(string printer, string driverName)
        {
            switch (PrintSetup.UseOf(printer, driverName))
            {
                case PrinterUse.Receipt:
                    return PaperLoadKind.ReceiptDropIn;
                case PrinterUse.Dual:
                    // The dual-mode models are direct-thermal, so no ribbon.
                    return PaperLoadKind.LabelDirect;
                case PrinterUse.Label:
                    return RibbonModel.IsMatch((printer ?? string.Empty) + " " + (driverName ?? string.Empty))
                        ? PaperLoadKind.LabelRibbon
                        : PaperLoadKind.LabelDirect;
                default:
                    return PaperLoadKind.None;
            }
        }

        /// <summary>
        /// Paper counts as just loaded only after the printer was seen without it, so a printer
        /// that never reported the problem does not end the guide by itself.
        /// </summary>
        public static bool PaperJustLoaded(bool sawNoPaper, bool hasPaperNow) => sawNoPaper && hasPaperNow;
    }
}
