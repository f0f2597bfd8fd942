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
    internal sealed class ScreenShareController : IScreenShare
    {
        public ScreenShareController(Action<string> log, Action<bool> onSharing) { }
        public bool ScreenApproved { get; set; }
        public void Handle(ServerFrame frame, ScreenShareChannel channel) { throw new NotImplementedException(); }
        public void StopAll(string reason) { throw new NotImplementedException(); }
    }
}
