using System.Drawing;
using System.Windows.Forms;

namespace LicenseTracker.Launcher
{
    /// Shown while the server starts, so a click on the shortcut gets an answer at once; closed when
    /// the server is ready or fails.
    internal sealed class SplashForm : Form
    {
        public SplashForm(string version)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.White;
            ClientSize = new Size(360, 150);
            Text = "License Tracker";

            Controls.Add(CenteredLabel("License Tracker", new Font(Font.FontFamily, 18, FontStyle.Bold), 25, 40));
            Controls.Add(CenteredLabel("Version " + version, Font, 70, 20));
            Controls.Add(CenteredLabel("Starting…", Font, 105, 20));
        }

        private Label CenteredLabel(string text, Font font, int top, int height)
        {
            return new Label {
                Text = text, Font = font, TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false, Bounds = new Rectangle(0, top, ClientSize.Width, height) };
        }
    }
}
