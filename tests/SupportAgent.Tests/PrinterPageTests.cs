/*
 * Tests the printer page's UI parts on a real message loop. Animator should advance an
 * AnimatedControl's Phase only while the control is shown and reports Moving. ActivityPanel's
 * drawn bar should restart from empty after ResetProgress. A demo setup flow should run end to end
 * in PrinterSetupWindow. Every test runs inside UiThread.Run and uses Pump to process window
 * messages until a condition holds or time runs out. BarShare measures the drawn bar by counting
 * pixels of the theme colours.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SupportAgent.App;
using SupportAgent.App.PrinterSetup;
using SupportAgent.Core.AgentPrinterSetup;
using Xunit;

namespace SupportAgent.Tests
{
    /// <summary>The printer page's own pieces. They make controls, so they need a display (xvfb-run).</summary>
    public class PrinterPageTests
    {
        /// <summary>
        /// Probe lets a test switch motion on and off through Wants, counts each read of Moving in
        /// Asked, and exposes the protected Phase as Time.
        /// </summary>
        private sealed class Probe : AnimatedControl
        {
            public bool Wants = true;
            public int Asked;
            public double Time => Phase;
            public override bool Moving { get { Asked++; return Wants; } }
        }

        [Fact]
        public void AnimatorRunsTheClockOfShownMovingControlsOnlyAndRestsOtherwise()
        {
            UiThread.Run(() =>
            {
                using (var form = new Form())
                using (var animator = new Animator())
                {
                    // As on the page: the control sits in a face that is hidden and shown as a whole.
                    var face = new Panel { Dock = DockStyle.Fill };
                    // Add returns the control it registers, so the probe can be placed in the face
                    // and still be read as a Probe.
                    var probe = animator.Add(new Probe { Dock = DockStyle.Fill });
                    face.Controls.Add(probe);
                    form.Controls.Add(face);
                    form.Show();
                    // Pump returns true as soon as the condition holds, within its default 3
                    // seconds.
                    Assert.True(Pump(() => probe.Time > 0.1), "a moving control's Phase advances");

                    // Hidden, it keeps its time; shown again, it goes on from there.
                    face.Visible = false;
                    // Pump with a condition that is never true just runs the message loop for the
                    // given milliseconds.
                    Pump(() => false, 150);
                    var hidden = probe.Time;
                    Pump(() => false, 150);
                    // Equal times after a further 150 ms show that Phase stays frozen while the
                    // face is hidden.
                    Assert.Equal(hidden, probe.Time);
                    face.Visible = true;
                    Assert.True(Pump(() => probe.Time > hidden), "showing the face wakes the timer");

                    // Nothing moving: the timer stops asking, and an Invalidate for a new state wakes it.
                    probe.Wants = false;
                    Pump(() => false, 150);
                    var asked = probe.Asked;
                    var rested = probe.Time;
                    Pump(() => false, 200);
                    // Asked and Time are compared together. An unchanged Asked shows the timer has
                    // stopped altogether, not merely stopped advancing Phase.
                    Assert.Equal((asked, rested), (probe.Asked, probe.Time));
                    probe.Wants = true;
                    probe.Invalidate();
                    Assert.True(Pump(() => probe.Time > rested), "an Invalidate wakes the timer");

                    // After Dispose, even an Invalidate must not restart the clock. The using
                    // block disposes the animator again on exit.
                    animator.Dispose();
                    var stopped = probe.Time;
                    probe.Invalidate();
                    Pump(() => false, 200);
                    Assert.Equal(stopped, probe.Time);
                }
            });
        }

        [Fact]
        public void ANewStepStartsWithAnEmptyBarInsteadOfEasingDownFromTheLastOne()
        {
            UiThread.Run(() =>
            {
                using (var panel = new ActivityPanel { Size = new Size(400, 110), Title = "Đang cài…" })
                {
                    panel.Progress = 0.8;
                    // Advance takes seconds, so Advance(1) plays one second of easing toward
                    // Progress in a single call.
                    panel.Advance(1);     // a second of frames: the drawn bar has reached 80 %
                    Assert.InRange(BarShare(panel), 0.7, 0.9);

                    panel.ResetProgress();
                    Assert.Null(panel.Progress);
                    panel.Progress = 0.1;
                    // Straight after the reset and the new 0.1, the drawn share is near zero
                    // instead of falling from about 0.8.
                    Assert.InRange(BarShare(panel), 0.0, 0.05);
                    panel.Advance(1);
                    // One more second of easing brings the bar up to around the new 10 %.
                    Assert.InRange(BarShare(panel), 0.05, 0.15);
                }
            });
        }

        [Fact]
        public void PreviewWindowRunsADemoScenarioToItsSummary()
        {
            UiThread.Run(() =>
            {
                // Exceptions thrown on the UI thread, including ones during painting, arrive
                // through Application.ThreadException and are collected here. The handler is
                // removed in finally so it does not outlive the test.
                var errors = new List<Exception>();
                ThreadExceptionEventHandler caught = (_, e) => errors.Add(e.Exception);
                Application.ThreadException += caught;
                try
                {
                    using (var window = new PrinterSetupWindow())
                    {
                        var machine = new DemoPrinterMachine("usb");
                        // Each run gets its own empty folder under the temp path, named by a fresh
                        // GUID.
                        var flow = new AgentPrinterSetupFlow(machine, window.View, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
                        // Every question gets its first answer; the first screen offering "Xong" gets it pressed.
                        window.View.Asker = (ask, _) => Task.FromResult(new AgentAnswer(0, null, -1));
                        window.Show();
                        Task<AgentSetupSummary> run;
                        // The token cancels a hung run after 20 s, which is before Pump's 25 s
                        // limit, so a stall ends the task instead of only timing out the wait.
                        using (var session = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                        {
                            run = flow.RunAsync(AgentSetupMode.Setup, null, session.Token);
                            var pressed = false;
                            Pump(() =>
                            {
                                // State is null until the first screen is shown. The pressed flag
                                // makes sure the Xong action runs only once, although the button
                                // stays on screen for later polls.
                                var done = window.View.State?.Buttons.FirstOrDefault(b => b.Text == "Xong");
                                if (done != null && !pressed) { pressed = true; done.Action(); }
                                return run.IsCompleted;
                            }, 25000);
                        }
                        // A few frames of the done art.
                        Pump(() => false, 300);

                        Assert.Empty(errors);
                        // The "usb" demo machine ends with exactly one installed printer, and
                        // Assert.Single fails on any other count.
                        Assert.Equal("Xprinter XP-80C", Assert.Single(run.Result.Installed).Printer);
                        Assert.Equal(AgentScreen.Done, window.View.State.Screen);
                    }
                }
                finally { Application.ThreadException -= caught; }
            });
        }

        /// <summary>The share of the bar's track drawn in the brand colour, read off a fresh paint: the
        /// bar is the row of the lower half with the most track (brand or pale brand) pixels.</summary>
        private static double BarShare(ActivityPanel panel)
        {
            // Scans every row of the lower half and picks the one with the most brand or soft
            // pixels. It returns brand pixels divided by track pixels, so 80 brand and 20 soft
            // give 0.8. A row with no track pixels gives 0/0, which is NaN and fails any InRange
            // check.
            using (var bitmap = new Bitmap(panel.Width, panel.Height))
            {
                panel.DrawToBitmap(bitmap, new Rectangle(Point.Empty, panel.Size));
                int brand = UiTheme.Brand.ToArgb(), soft = UiTheme.BrandSoft.ToArgb();
                var row = Enumerable.Range(panel.Height / 2, panel.Height / 2)
                    .Select(y => Enumerable.Range(0, panel.Width).Select(x => bitmap.GetPixel(x, y).ToArgb()).ToList())
                    .OrderByDescending(pixels => pixels.Count(p => p == brand || p == soft)).First();
                return (double)row.Count(p => p == brand) / row.Count(p => p == brand || p == soft);
            }
        }

        /// <summary>
        /// The test blocks the UI thread, so DoEvents is what lets paints, timers and posted work
        /// run. Between checks it sleeps for about 5 ms.
        /// </summary>
        private static bool Pump(Func<bool> until, int ms = 3000)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(5);
            }
            // The condition is checked once more after the deadline, so a state reached during the
            // last sleep still counts.
            return until();
        }
    }
}
