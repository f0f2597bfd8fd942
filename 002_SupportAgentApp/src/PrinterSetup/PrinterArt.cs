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
    internal sealed class PrinterArt : AnimatedControl
    {
        public PrinterArt() { }
        public bool Working { get; set; }
    }

    internal sealed class DoneArt : AnimatedControl
    {
        public DoneArt() { }
    }
}
