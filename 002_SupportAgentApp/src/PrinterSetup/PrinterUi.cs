using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace SupportAgent.App.PrinterSetup
{
    internal static class PrinterUi
    {
        public static float Factor(Control control) { throw new NotImplementedException(); }
        public static int S(Control control, int pixels) { throw new NotImplementedException(); }
        public static Font Body { get; set; }
        public static Font Button { get; set; }
        public static Font Title { get; set; }
        public static Font Line { get; set; }
        public static Font HeroTitle { get; set; }
        public static Font HeroText { get; set; }
        public static Font AskTitle { get; set; }
        public static Font AskText { get; set; }
        public static Font AskWhy { get; set; }
        public static Font Chip { get; set; }
        public static Font CardTitle { get; set; }
        public static Font CardText { get; set; }
        public static Font GuideTitle { get; set; }
        public static Font GuideStep { get; set; }
    }
}
