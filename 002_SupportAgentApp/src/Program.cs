using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace SupportAgent.App
{
    internal static class AgentWindow
    {
        public static Icon AppIcon() { throw new NotImplementedException(); }
        public static int RunPreview(string face) { throw new NotImplementedException(); }
    }

    internal static class Program
    {
        public static int Main(string[] args) { throw new NotImplementedException(); }
    }
}
