using System;
using System.Drawing;
using System.Windows.Forms;

namespace SupportAgent.App.PrinterSetup
{
    /// <summary>
    /// Sizes and type of the printer page and the ask layer, on top of <see cref="UiScale"/>:
    /// the same DPI and fit factor as the main window, so a page inside it matches its cards.
    /// </summary>
    internal static class PrinterUi
    {
        private static readonly Font BaseBody = new Font("Segoe UI", 10f);
        private static readonly Font BaseButton = new Font("Segoe UI Semibold", 10f);
        private static readonly Font BaseTitle = new Font("Segoe UI Semibold", 15f);
        private static readonly Font BaseLine = new Font("Segoe UI", 10f);
        private static readonly Font BaseHeroTitle = new Font("Segoe UI Semibold", 17f);
        private static readonly Font BaseHeroText = new Font("Segoe UI", 11f);
        private static readonly Font BaseAskTitle = new Font("Segoe UI Semibold", 14f);
        private static readonly Font BaseAskText = new Font("Segoe UI", 10.5f);
        private static readonly Font BaseAskWhy = new Font("Segoe UI", 9.75f);
        private static readonly Font BaseChip = new Font("Segoe UI Semibold", 8.25f);
        private static readonly Font BaseCardTitle = new Font("Segoe UI Semibold", 11f);
        private static readonly Font BaseCardText = new Font("Segoe UI", 9.5f);
        private static readonly Font BaseGuideTitle = new Font("Segoe UI Semibold", 11f);
        private static readonly Font BaseGuideStep = new Font("Segoe UI Semibold", 9.75f);

        /// <summary>Screen pixels per 96-DPI pixel. The process has one DPI for all its windows,
        /// so every control shares it; the control only names who asks.</summary>
        public static float Factor(Control control) => UiScale.Dpi / 96f * UiScale.Factor;

        public static int S(Control control, int pixels) => (int)Math.Round(pixels * Factor(control));

        // Fetched on every use, so they follow the factor the main window was fitted with.
        public static Font Body => UiScale.F(BaseBody);
        public static Font Button => UiScale.F(BaseButton);
        public static Font Title => UiScale.F(BaseTitle);
        public static Font Line => UiScale.F(BaseLine);
        public static Font HeroTitle => UiScale.F(BaseHeroTitle);
        public static Font HeroText => UiScale.F(BaseHeroText);
        public static Font AskTitle => UiScale.F(BaseAskTitle);
        public static Font AskText => UiScale.F(BaseAskText);
        public static Font AskWhy => UiScale.F(BaseAskWhy);
        public static Font Chip => UiScale.F(BaseChip);
        public static Font CardTitle => UiScale.F(BaseCardTitle);
        public static Font CardText => UiScale.F(BaseCardText);
        public static Font GuideTitle => UiScale.F(BaseGuideTitle);
        public static Font GuideStep => UiScale.F(BaseGuideStep);
    }
}
