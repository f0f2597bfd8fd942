using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>
    /// What Windows' UI Automation says about the screen: the active window's controls for the
    /// helper, and the password field being typed in, to black it out of the share. The classes
    /// are Windows' own (UIAutomationClient), found by name when the app runs, so the app builds
    /// anywhere; where they are missing (Mono) nothing can be read.
    /// </summary>
    internal static class UiAutomation
    {
        private const string Assembly = ", UIAutomationClient, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
        private static readonly Type Element = Type.GetType("System.Windows.Automation.AutomationElement" + Assembly, false);
        private static readonly Type Walker = Type.GetType("System.Windows.Automation.TreeWalker" + Assembly, false);

        /// <summary>The screenElementsResult frame for the active window's controls on this
        /// monitor, or null when they cannot be read.</summary>
        public static string Elements(string requestId, int monitorIndex, Rectangle monitor)
        {
            if (Element == null || Walker == null) return null;
            try
            {
                var clock = Stopwatch.StartNew();
                object window = Element.GetMethod("FromHandle").Invoke(null, new object[] { GetForegroundWindow() });
                object walker = Walker.GetField("ControlViewWalker").GetValue(null);
                MethodInfo first = Walker.GetMethod("GetFirstChild", new[] { Element });
                MethodInfo next = Walker.GetMethod("GetNextSibling", new[] { Element });
                var found = new List<ScreenElement>();
                bool truncated = false;
                var pending = new Stack<object>();
                pending.Push(first.Invoke(walker, new[] { window }));
                // Depth first, in the order the window lists its controls, until the budget runs
                // out or one more than the frame can carry is found (Result marks it truncated).
                while (pending.Count > 0)
                {
                    if (clock.ElapsedMilliseconds > ScreenElements.BudgetMs) { truncated = true; break; }
                    object element = pending.Pop();
                    if (element == null) continue;
                    pending.Push(next.Invoke(walker, new[] { element }));
                    pending.Push(first.Invoke(walker, new[] { element }));
                    object current = Get(element, "Current");
                    string role = ScreenElements.RoleOf((string)Get(Get(current, "ControlType"), "ProgrammaticName"));
                    if (!ScreenElements.IsInteractive(role) || (bool)Get(current, "IsOffscreen")) continue;
                    double[] rect = Rect(Get(current, "BoundingRectangle"), monitor);
                    if (rect == null) continue;
                    found.Add(new ScreenElement((string)Get(current, "Name"), role, rect, (bool)Get(current, "IsEnabled")));
                    if (found.Count > ScreenElements.MaxElements) break;
                }
                object info = Get(window, "Current");
                string process;
                try { process = Process.GetProcessById((int)Get(info, "ProcessId")).ProcessName + ".exe"; }
                catch (Exception) { process = ""; }
                return ScreenElements.Result(requestId, monitorIndex, (string)Get(info, "Name"), process, found, truncated);
            }
            // A window that closes mid-walk, or one that does not answer: nothing trustworthy.
            catch (Exception) { return null; }
        }

        /// <summary>The password field that has the keyboard, in screen pixels, or null.</summary>
        public static Rectangle? FocusedPassword()
        {
            if (Element == null) return null;
            try
            {
                object focused = Element.GetProperty("FocusedElement").GetValue(null, null);
                object current = Get(focused, "Current");
                if (!(bool)Get(current, "IsPassword")) return null;
                object r = Get(current, "BoundingRectangle");
                return Rectangle.Round(new RectangleF((float)(double)Get(r, "X"), (float)(double)Get(r, "Y"),
                                                      (float)(double)Get(r, "Width"), (float)(double)Get(r, "Height")));
            }
            catch (Exception) { return null; }
        }

        private static double[] Rect(object r, Rectangle monitor)
            => ScreenElements.NormalizeRect((double)Get(r, "X"), (double)Get(r, "Y"), (double)Get(r, "Width"),
                                            (double)Get(r, "Height"), monitor.X, monitor.Y, monitor.Width, monitor.Height);

        private static object Get(object target, string property)
            => target.GetType().GetProperty(property).GetValue(target, null);

        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    }
}
