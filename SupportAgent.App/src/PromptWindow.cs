using System;
using System.Drawing;
using System.Windows.Forms;

namespace SupportAgent.App
{
    /// <summary>Where the agent's window lives, and how it gets in front of the customer.</summary>
    internal static class PromptWindow
    {
        /// <summary>The working area of the screen the main window was last seen on, for what is
        /// placed beside it (the edge dock).</summary>
        public static Rectangle AgentWorkArea { get; set; }

        /// <summary>
        /// Raises the window in front of other programs. While a question is open it stays on top,
        /// so the customer cannot lose it behind another window; the window lifts that when the
        /// questions close.
        /// </summary>
        public static void BringForward(Form window, bool asking)
        {
            if (window == null || window.IsDisposed) return;
            if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
            try
            {
                // Going top-most raises the window even when Windows would refuse it the
                // foreground; dropping it again leaves the window in front but not pinned.
                window.TopMost = true;
                if (!asking) window.TopMost = false;
            }
            catch (Exception) { }
            window.Activate();
        }
    }
}
