/*
 * Watches for the user pressing the primary mouse button inside a screen rectangle, and reports
 * the current step number when that happens. Watch sets the step and rectangle under a lock and
 * starts a single background thread the first time a rectangle is given. That thread samples
 * button state and cursor position every 20 ms and feeds them, with a millisecond timestamp, to
 * GuidePressTracker, which decides when a press counts. The pressed callback runs on the
 * background thread; it is skipped for step 0 and when the cursor is over one of this process's
 * own windows that WindowScan does not report as click-through.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Runtime.InteropServices;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>Thấy người dùng bấm đúng vào nút đó trên màn hình người dùng.</summary>
    internal sealed class GuideClickWatcher : IDisposable
    {
        const int PollMs = 20;
        const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02;
        const int SM_SWAPBUTTON = 23;
        const uint GA_ROOT = 2;
        readonly Action<int> _pressed;
        /// <summary>
        /// Guards _step and _tracker, which Watch changes from the caller's thread while Run reads
        /// them.
        /// </summary>
        readonly object _sync = new object();
        readonly GuidePressTracker _tracker = new GuidePressTracker();
        readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        Thread? _thread;
        /// <summary>
        /// Volatile, so the polling loop sees the write from Dispose without taking the lock.
        /// </summary>
        volatile bool _stopped;
        int _step;

        public GuideClickWatcher(Action<int> pressed) { _pressed = pressed; }

        public void Watch(int step, Rectangle? box)
        {
            lock (_sync)
            {
                _step = step;
                _tracker.Watch(box.HasValue ? (GuideRect?)new GuideRect(box.Value.X, box.Value.Y, box.Value.Width, box.Value.Height) : null);
                // The thread starts only on the first non-null box and never after Dispose; Clear
                // and later Watch calls reuse it.
                if (box.HasValue && _thread == null && !_stopped)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "guide-press" };
                    _thread.Start();
                }
            }
        }

        /// <summary>
        /// Sets step 0 and no box, so Run reports nothing until the next Watch.
        /// </summary>
        public void Clear() { Watch(0, null); }

        void Run()
        {
            // Kính màn độ phân giải thật: toạ độ chuột và kích thước nút khớp pixel ảnh.
            DpiScope.EnterForThread();
            // The loop keeps polling after Clear and ends only once Dispose sets _stopped.
            while (!_stopped)
            {
                try
                {
                    // Nút chính đổi tay (chuột trái cho người thuận tay trái).
                    bool swapped = GetSystemMetrics(SM_SWAPBUTTON) != 0;
                    // The high bit of GetAsyncKeyState is set while the key is down at this
                    // moment.
                    bool primaryDown = (GetAsyncKeyState(swapped ? VK_RBUTTON : VK_LBUTTON) & 0x8000) != 0;
                    POINT pos;
                    if (GetCursorPos(out pos))
                    {
                        int step;
                        bool fired;
                        lock (_sync)
                        {
                            step = _step;
                            // The step and the tracker result are read under the same lock, so a
                            // press is reported against the step that was current when it was fed.
                            fired = _tracker.Watching && _tracker.Feed(primaryDown, pos.X, pos.Y, _clock.ElapsedMilliseconds);
                        }
                        // Bấm lên giao diện mình (gửi câu hỏi AI) không tính là hoàn thành bước.
                        if (fired && step > 0 && !OnOwnWindow(pos)) _pressed(step);
                    }
                }
                catch (Exception) { }
                // The sleep also runs after an exception, so a failing call does not turn the loop
                // into a busy spin.
                Thread.Sleep(PollMs);
            }
        }

        static bool OnOwnWindow(POINT p)
        {
            IntPtr w = WindowFromPoint(p);
            if (w == IntPtr.Zero) return false;
            // The top-level ancestor is checked, so a click on any child control counts as a click
            // on its window.
            IntPtr root = GetAncestor(w, GA_ROOT);
            if (root != IntPtr.Zero) w = root;
            return WindowScan.ProcessIdOf(w) == WindowScan.OwnProcessId && !WindowScan.IsClickThrough(w);
        }

        public void Dispose()
        {
            _stopped = true;
            // The loop exits within one poll interval, and the tracker's box is cleared under the
            // lock meanwhile.
            lock (_sync) _tracker.Watch(null);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X, Y; }
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT point);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT point);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    }
}
