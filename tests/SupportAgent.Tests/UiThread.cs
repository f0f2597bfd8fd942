using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using SupportAgent.App;
using Xunit;

namespace SupportAgent.Tests
{
    internal static class UiThread
    {
        /// <summary>One UI thread for every test that makes a control, alive for the whole run: Mono binds every
        /// WindowsFormsSynchronizationContext to the first thread that made a control, so the view's
        /// posts from the flow reach only that thread.</summary>
        private static readonly Lazy<Control> Ui = new Lazy<Control>(() =>
        {
            Control marshal = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Application.AddMessageFilter(new DisposedPaints());
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                // Beside the screen share overlay's own loop, Mono's X11 driver now and then ends this one:
                // Run returns, or throws when this thread's timer or paint list changes while it reads it.
                // The loop goes on, so one such slip does not fail every later test.
                while (true)
                {
                    try { Application.Run(); }
                    catch (InvalidOperationException) { }
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return marshal;
        });

        /// <summary>Mono's X11 driver now and then keeps a paint pending for a control already disposed: its
        /// WM_PAINT then throws before the paint is taken off the queue, and comes back on every turn of
        /// the loop, so nothing posted to that thread runs again. This filter ends such a paint the way
        /// a control's own paint does, through Mono's driver, and drops it.</summary>
        private sealed class DisposedPaints : IMessageFilter
        {
            private static readonly Type Driver = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
            private static readonly MethodInfo Start = Driver?.GetMethod("PaintEventStart", BindingFlags.NonPublic | BindingFlags.Static);
            private static readonly MethodInfo End = Driver?.GetMethod("PaintEventEnd", BindingFlags.NonPublic | BindingFlags.Static);

            public bool PreFilterMessage(ref Message m)
            {
                const int WM_PAINT = 0x000F;
                if (m.Msg != WM_PAINT || Start == null || End == null) return false;
                Control control = Control.FromHandle(m.HWnd);
                if (control == null || !control.IsDisposed) return false;
                object[] args = { m, m.HWnd, true };
                object paint = Start.Invoke(null, args);
                End.Invoke(null, new[] { args[0], m.HWnd, true, paint });
                return true;
            }
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Ui.Value.BeginInvoke((Action)(() =>
                {
                    try { body(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }));
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the UI thread did not finish");
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Every control under root, at any depth.</summary>
        public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Presses the button of that option under root, as a click does.</summary>
        public static void Click(Control root, string option)
        {
            Control button = All(root).OfType<RoundButton>().First(b => b.AccessibleName == option);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });
        }
    }
}
