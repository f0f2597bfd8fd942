using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using AC = SupportAgent.Core.AgentPrinterSetup;

namespace SupportAgent.App.PrinterSetup
{
    /// <summary>Opens the printer-setup screen against FAKE printers, so it can be looked at and passed without
    /// installing drivers or running real print jobs. Used by:
    ///   --preview-printer[=usb|dual|mixed|weak|none]
    ///     The full flow, end to end, over a simulated machine; the outcome is written to the console.
    ///   --preview-printer[=usb|dual|mixed|weak|none] --consent
    ///     The consent flow, handed to the main window's preview with the chosen scenario.</summary>
    internal static class PrinterSetupPreview
    {
        private const string Flag = "--preview-printer";

        /// <summary>The consent preview: the main window runs it for the chosen scenario.</summary>
        private static int RunAsSession(string[] args)
        {
            // Any argument beginning with the flag counts here, including the bare flag and the
            // "=" form.
            var scenario = args.First(a => a.StartsWith(Flag, StringComparison.Ordinal));
            // The scenario is everything after the first "=", and "usb" when none is given.
            scenario = scenario.Contains("=") ? scenario.Substring(scenario.IndexOf('=') + 1) : "usb";
            return AgentWindow.RunPreview("printer-consent:" + scenario);
        }

        /// <summary>True when the process was launched for a preview.</summary>
        public static bool Wanted(string[] args)
        {
            // The prefix "--preview-printer" alone is not enough: only the exact flag or
            // "--preview-printer=" matches, so other arguments sharing the prefix are ignored.
            return args != null && args.Any(a => a == Flag || a.StartsWith("--preview-printer=", StringComparison.Ordinal));
        }

        public static int Run(string[] args)
        {
            // The consent preview skips the simulated flow entirely and hands off to the main
            // window.
            if (args.Contains("--consent")) return RunAsSession(args);
            var flag = args.First(a => a == Flag || a.StartsWith("--preview-printer=", StringComparison.Ordinal));
            var scenario = flag.Contains("=") ? flag.Substring(flag.IndexOf('=') + 1) : "usb";

            int exit = 0;
            // Windows Forms needs an STA thread, so the window runs on its own thread while this
            // one waits on Join.
            var thread = new Thread(() =>
            {
                Application.EnableVisualStyles();
                using (var window = new PrinterSetupWindow())
                using (var session = new CancellationTokenSource())
                {
                    window.Text += "  ·  xem thử (máy in giả lập)";
                    var machine = new AC.DemoPrinterMachine(scenario, 700);
                    var cacheDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hotrotuxa-preview-printer");
                    var flow = new AC.AgentPrinterSetupFlow(machine, window.View, cacheDir);

                    window.View.LogLine += line => Console.WriteLine("[máy in] " + line);
                    // Closing the window cancels the flow, which then ends in the catch below
                    // unless it has already finished.
                    window.FormClosing += (_, __) => session.Cancel();
                    window.Shown += async (_, __) =>
                    {
                        try
                        {
                            var summary = await flow.RunAsync(AC.AgentSetupMode.Setup, null, session.Token);
                            Console.WriteLine("[máy in] xong: " + summary.Installed.Count() + " máy cài được, "
                                + summary.Failed.Count() + " chưa được.");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[máy in] lỗi: " + ex.Message);
                            // Written on the UI thread and read after Join, so the value is in
                            // place before Run returns.
                            exit = 1;
                        }
                    };
                    Application.Run(window);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return exit;
        }
    }
}
