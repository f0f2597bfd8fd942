using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>
    /// What Windows' UI Automation says about the screen: the active window's controls for the
    /// helper, and the password field being typed in, to black it out of the share. Where
    /// UIAutomationClient is missing (Mono), the first call fails and nothing is read from then on.
    /// </summary>
    internal static class UiAutomation
    {
        private static volatile bool _missing;

        /// <summary>The screenElementsResult frame for the active window's controls on this
        /// monitor, or null when they cannot be read.</summary>
        public static string Elements(string requestId, int monitorIndex, Rectangle monitor)
            => Read(() => ReadElements(requestId, monitorIndex, monitor));

        /// <summary>The password field that has the keyboard, in screen pixels, or null.</summary>
        public static Rectangle? FocusedPassword() => Read(ReadFocusedPassword);

        private static T Read<T>(Func<T> read)
        {
            if (_missing) return default;
            try { return read(); }
            catch (Exception e) when (e is FileNotFoundException || e is TypeLoadException) { _missing = true; return default; }
            // A window that closes mid-walk, or one that does not answer: nothing trustworthy.
            catch (Exception) { return default; }
        }

        // Kept apart from Read, so that a missing assembly fails the call to these and not Read itself.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadElements(string requestId, int monitorIndex, Rectangle monitor)
        {
            var clock = Stopwatch.StartNew();
            AutomationElement window = AutomationElement.FromHandle(GetForegroundWindow());
            TreeWalker walker = TreeWalker.ControlViewWalker;
            var found = new List<ScreenElement>();
            bool truncated = false;
            var pending = new Stack<AutomationElement>();
            pending.Push(walker.GetFirstChild(window));
            // Depth first, in the order the window lists its controls, until the budget runs
            // out or one more than the frame can carry is found (Result marks it truncated).
            while (pending.Count > 0)
            {
                if (clock.ElapsedMilliseconds > ScreenElements.BudgetMs) { truncated = true; break; }
                AutomationElement element = pending.Pop();
                if (element == null) continue;
                pending.Push(walker.GetNextSibling(element));
                pending.Push(walker.GetFirstChild(element));
                AutomationElement.AutomationElementInformation current = element.Current;
                string role = ScreenElements.RoleOf(current.ControlType.ProgrammaticName);
                if (!ScreenElements.IsInteractive(role) || current.IsOffscreen) continue;
                System.Windows.Rect r = current.BoundingRectangle;
                double[] rect = ScreenElements.NormalizeRect(r.X, r.Y, r.Width, r.Height,
                                                             monitor.X, monitor.Y, monitor.Width, monitor.Height);
                if (rect == null) continue;
                found.Add(new ScreenElement(current.Name, role, rect, current.IsEnabled));
                if (found.Count > ScreenElements.MaxElements) break;
            }
            AutomationElement.AutomationElementInformation info = window.Current;
            string process;
            try { process = Process.GetProcessById(info.ProcessId).ProcessName + ".exe"; }
            catch (Exception) { process = ""; }
            return ScreenElements.Result(requestId, monitorIndex, info.Name, process, found, truncated);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Rectangle? ReadFocusedPassword()
        {
            AutomationElement.AutomationElementInformation current = AutomationElement.FocusedElement.Current;
            if (!current.IsPassword) return null;
            System.Windows.Rect r = current.BoundingRectangle;
            return Rectangle.Round(new RectangleF((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height));
        }

        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    }
}
