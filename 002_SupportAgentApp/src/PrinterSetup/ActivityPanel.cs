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
    internal sealed class ActivityPanel : AnimatedControl
    {
        public ActivityPanel() { }
        public string Title { get; set; }
        public string Detail { get; set; }
        public double? Progress { get; set; }
        public void ResetProgress() { throw new NotImplementedException(); }
    }
}
