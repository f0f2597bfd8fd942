using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.App.PrinterSetup;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>The main window's launcher: its icon, a normal run, and the preview of one face.</summary>
    internal static class AgentWindow
    {
        private static Icon _icon;

        /// <summary>The app's icon, drawn here so no icon file has to ship: a screen on the brand
        /// colour, as on the window's hero card.</summary>
        public static Icon AppIcon()
        {
            if (_icon != null) return _icon;
            const int size = 48;
            using (var bitmap = new Bitmap(size, size))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                using (var tile = UiTheme.RoundRect(new RectangleF(1, 1, size - 2, size - 2), 11))
                using (var brand = new SolidBrush(UiTheme.Brand))
                using (var pen = new Pen(Color.White, 3.5f) { LineJoin = LineJoin.Round })
                using (var white = new SolidBrush(Color.White))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.Clear(Color.Transparent);
                    graphics.FillPath(brand, tile);
                    graphics.DrawRectangle(pen, 11, 12, 26, 18);
                    graphics.FillRectangle(white, 21, 30, 6, 5);
                    graphics.FillRectangle(white, 15, 35, 18, 3);
                }
                _icon = Icon.FromHandle(bitmap.GetHicon());
            }
            return _icon;
        }

        public static int Run(SupportAgentConfig config, PowerShellRunner runner, Func<IStartupAsk, Task<int?>> startup)
            => RunUntilClosed(new AgentForm(config, runner, startup));

        /// <summary>One face of the window (a question, the code, the printer page) with no server:
        /// nothing is sent anywhere.</summary>
        public static int RunPreview(string face)
        {
            var config = new SupportAgentConfig(SupportAgentConfig.DefaultApiBaseUrl, null, null, "xem-thu", new JObject());
            return RunUntilClosed(new AgentForm(config, new PowerShellRunner(), null, face));
        }

        private static int RunUntilClosed(AgentForm form)
        {
            using (form)
            {
                Application.Run(form);
                return form.ExitCode;
            }
        }
    }

    internal static class Program
    {
        private const string PreviewFlag = "--preview=";

        /// <summary>Where the device's installation id is kept: the machine's, beside the app's
        /// other state, so every start and every user of this computer is the same device.</summary>
        private static readonly string DeviceIdPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PelvaNix", "HoTroTuXa", "ma-thiet-bi.txt");

        // SupportAgent.App.exe [--api=…] [--code=…|--invite=…|support-hub://redeem?…], or a preview:
        // --preview=<face>, --preview-printer[=scenario] [--consent].
        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The previews open no session and read no settings, so they come first.
            if (PrinterSetupPreview.Wanted(args)) return PrinterSetupPreview.Run(args);
            var face = PreviewFace(args);
            if (face != null) return AgentWindow.RunPreview(face);

            var runner = new PowerShellRunner();
            var config = SupportAgentConfig.FromArgs(WithInvite(args), DeviceId(DeviceIdPath),
                DeviceInfo(runner.IsElevatedAsync().GetAwaiter().GetResult()));
            // Like SUPPORT_API_BASE: a test machine points the update check at itself.
            var manifest = Environment.GetEnvironmentVariable("SUPPORT_UPDATE_MANIFEST");
            return AgentWindow.Run(config, runner, ask => StartAsync(ask, config, manifest));
        }

        /// <summary>The face named by --preview=&lt;face&gt;, or null for a normal start.</summary>
        internal static string PreviewFace(string[] args)
            => args.LastOrDefault(a => a.StartsWith(PreviewFlag, StringComparison.Ordinal))?.Substring(PreviewFlag.Length);

        /// <summary>
        /// A support-hub:// link (what the download page opens) becomes the flags the config
        /// reads: its invite token, and the server address when the link names a local one.
        /// A link that does not pass is left as it is, an unknown argument.
        /// </summary>
        internal static string[] WithInvite(string[] args)
        {
            var result = new List<string>();
            foreach (var arg in args)
            {
                var invite = ProtocolUrl.TryExtractInvite(arg);
                if (invite == null)
                {
                    result.Add(arg);
                    continue;
                }
                result.Add("--invite=" + invite.Token);
                if (invite.ApiBaseUrl != null) result.Add("--api=" + invite.ApiBaseUrl);
            }
            return result.ToArray();
        }

        /// <summary>This installation's id, made on the first start and read back on every
        /// later one. Where it cannot be written it still serves this run.</summary>
        internal static string DeviceId(string path)
        {
            Guid kept;
            try
            {
                if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out kept)) return kept.ToString();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            var id = Guid.NewGuid().ToString();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, id);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return id;
        }

        /// <summary>What the server and staff see of this machine when it joins, named as the
        /// system-info command names them.</summary>
        internal static JObject DeviceInfo(bool elevated) => new JObject
        {
            ["computerName"] = Environment.MachineName,
            ["osVersion"] = Environment.OSVersion.Version.ToString(),
            ["osArch"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
            ["appVersion"] = AppVersion(),
            ["isElevated"] = elevated,
        };

        /// <summary>
        /// Runs in the window before anything else. An exit code closes the app: after the
        /// no-session notice, or once the new version's installer is started. Null carries on.
        /// </summary>
        internal static async Task<int?> StartAsync(IStartupAsk ask, SupportAgentConfig config, string manifestUrl)
        {
            var problem = config.ValidateApiBaseUrl();
            if (problem != null)
            {
                await ask.ShowNoSessionAsync(problem).ConfigureAwait(true);
                return 1;
            }
            UpdateCheck check;
            using (var updates = new UpdateClient())
            {
                check = await updates.CheckAsync(AppVersion(), true, CancellationToken.None, manifestUrl).ConfigureAwait(true);
            }
            // Nothing newer, or nothing that proved to be the promised download.
            if (check.InstallerPath == null) return null;
            // A required update is not up to the customer: this version is below what the server
            // still serves.
            if (check.Decision.Action != UpdateAction.Required
                && !await ask.OfferUpdateAsync(check.Decision.Version, check.Decision.Reason).ConfigureAwait(true))
            {
                return null;
            }
            using (Process.Start(new ProcessStartInfo(check.InstallerPath) { UseShellExecute = true })) { }
            return 0;
        }

        private static string AppVersion()
        {
            var version = typeof(Program).Assembly.GetName().Version;
            return version.Major + "." + version.Minor + "." + version.Build;
        }
    }
}
