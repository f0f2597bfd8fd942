/*
 * Checks PaperLoadGuide's three decisions: reading no paper from a printer status word, choosing a
 * loading-guide kind from the printer and driver names, and spotting the moment paper has just
 * been put back.
 */
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    public class PaperLoadGuideTests
    {
        /// <summary>
        /// Only the first row, which carries 0x10, expects true. 0x400000 alone and 0x08 | 0x80 do
        /// not.
        /// </summary>
        [Theory]
        [InlineData(0x10 | 0x400000, true)]
        [InlineData(0x400000, false)]
        [InlineData(0x08 | 0x80, false)]
        public void SaysNoPaper_ReadsThePaperOutBit(int status, bool expected)
        {
            Assert.Equal(expected, PaperLoadGuide.SaysNoPaper(status));
        }

        /// <summary>
        /// When a driver is given, it decides: a queue named for invoices but driven by a label
        /// model gets LabelDirect. With no driver, the printer name alone gives LabelRibbon.
        /// </summary>
        [Theory]
        [InlineData("Xprinter XP-80C", "XP-80C", PaperLoadKind.ReceiptDropIn)]
        [InlineData("Quầy - In hóa đơn", "Xprinter XP-365B", PaperLoadKind.LabelDirect)]
        [InlineData("Tem", "Xprinter XP-350B", PaperLoadKind.LabelDirect)]
        [InlineData("TSC TTP-244 Pro", null, PaperLoadKind.LabelRibbon)]
        [InlineData("Kho", "Godex G500", PaperLoadKind.LabelRibbon)]
        [InlineData("HP LaserJet M402", "HP Universal Printing PCL 6", PaperLoadKind.None)]
        public void KindOf_FollowsThePrinterUse(string printer, string? driver, PaperLoadKind expected)
        {
            Assert.Equal(expected, PaperLoadGuide.KindOf(printer, driver));
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(false, true, false)]
        [InlineData(true, false, false)]
        public void PaperJustLoaded_NeedsNoPaperSeenFirst(bool sawNoPaper, bool hasPaperNow, bool expected)
        {
            Assert.Equal(expected, PaperLoadGuide.PaperJustLoaded(sawNoPaper, hasPaperNow));
        }
    }
}
