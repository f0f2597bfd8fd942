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
    internal sealed class DesktopConsentPrompt : IConsentPrompt
    {
        public DesktopConsentPrompt() { }
        public Task<bool> AskAsync(string command, string label, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public static Task<bool> AskConnectChoiceAsync(string who, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public static Task<bool> AskScreenAsync(string viewer, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public static Task<bool> AskControlAsync(string viewer, CancellationToken cancellationToken) { throw new NotImplementedException(); }
    }

    internal sealed class DesktopCustomerPrompt : ICustomerPrompt
    {
        public DesktopCustomerPrompt() { }
        public Task<PromptReply> AskAsync(CustomerPrompt prompt, CancellationToken cancellationToken) { throw new NotImplementedException(); }
    }

    internal static class UpdatePrompt
    {
        public static Task<bool> AskAsync(IWin32Window owner, string version, string reason) { throw new NotImplementedException(); }
    }

    internal static class NoSessionPrompt
    {
        public static Task ShowAsync(IWin32Window owner, string problem) { throw new NotImplementedException(); }
    }
}
