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
    internal class PrinterSetupWindow : Form
    {
        public PrinterSetupWindow() { }
        public PrinterSetupView View { get; set; }
    }
}
