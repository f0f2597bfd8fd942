using System.Drawing;
using System.Windows.Forms;

namespace SupportAgent.App.PrinterSetup
{
    /// <summary>The printer page in a window of its own, for running the setup outside a support
    /// session (the --preview-printer run).</summary>
    internal class PrinterSetupWindow : Form
    {
        private const int Width0 = 760;
        private const int Height0 = 600;

        public PrinterSetupWindow()
        {
            SuspendLayout();
            Text = "Support Hub — Cài máy in";
            // The page scales itself through PrinterUi, so WinForms auto scaling stays off.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(PrinterUi.S(this, Width0), PrinterUi.S(this, Height0));
            MinimumSize = new Size(PrinterUi.S(this, 600), PrinterUi.S(this, 460));
            BackColor = UiTheme.Canvas;
            var icon = AgentWindow.AppIcon();
            if (icon != null) Icon = icon;
            // Built after the form, so the view captures the UI thread's synchronization context.
            View = new PrinterSetupView { Dock = DockStyle.Fill };
            Controls.Add(View);
            ResumeLayout(false);
        }

        public PrinterSetupView View { get; }
    }
}
