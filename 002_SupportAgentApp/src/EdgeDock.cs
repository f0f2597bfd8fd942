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
    internal sealed class EdgeDock
    {
        public EdgeDock(AppChat chat, Action disconnect, Action expand) { }
        public void Show(string status) { throw new NotImplementedException(); }
        public void Hide() { throw new NotImplementedException(); }
        public void Clear() { throw new NotImplementedException(); }
        public void SetStatus(string status) { throw new NotImplementedException(); }
    }
}
