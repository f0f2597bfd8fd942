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
