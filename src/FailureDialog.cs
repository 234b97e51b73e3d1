/*
 * Builds the modal window that reports a startup failure and leaves the user's answer in Choice,
 * which the caller reads after the dialog closes. Title, message, optional details and the
 * launcher log path are stacked top to bottom, with the buttons in a row underneath.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LicenseTracker.Launcher
{
    internal enum FailureChoice
    {
        Retry,
        Quit
    }

    /// Tells the user why the server could not run and where the logs are. Retry is offered only when
    /// trying again can help; every other way of closing the dialog means Quit.
    internal sealed class FailureDialog : Form
    {
        public FailureChoice Choice { get; private set; }

        public FailureDialog(StartupFailure failure, string launcherLogFile, string logsDir)
        {
            // Quit is the default, so the title bar's close button, Escape and the Quit button all
            // leave it unchanged; only a click on Retry replaces it.
            Choice = FailureChoice.Quit;
            Text = "License Tracker";
            Icon = Brand.LoadIcon(SystemInformation.SmallIconSize);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            // A MaximumSize of 520 by 0 makes the auto-sized labels wrap at 520 pixels and grow in
            // height as far as the text needs.
            layout.Controls.Add(new Label {
                Text = failure.Title, Font = new Font(Font.FontFamily, 12, FontStyle.Bold), AutoSize = true, MaximumSize = new Size(520, 0) });
            layout.Controls.Add(new Label { Text = failure.Message, AutoSize = true, MaximumSize = new Size(520, 0) });
            // A failure without details, such as a missing file, shows no empty text box.
            if (!String.IsNullOrEmpty(failure.Details))
            {
                layout.Controls.Add(new TextBox {
                    Text = failure.Details, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    Size = new Size(520, 120) });
            }
            layout.Controls.Add(new Label { Text = "The launcher's log is " + launcherLogFile, AutoSize = true, MaximumSize = new Size(520, 0) });

            // The row runs right to left, so Quit, the first button added, sits at the right edge
            // and later buttons line up to its left.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Width = 520, AutoSize = true };
            var quit = new Button { Text = "Quit", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(quit);
            CancelButton = quit;
            if (failure.CanRetry)
            {
                var retry = new Button { Text = "Retry", AutoSize = true, DialogResult = DialogResult.OK };
                // The button's DialogResult closes the dialog, but this handler runs during the
                // click, so Choice is already Retry when ShowDialog returns; as AcceptButton,
                // Retry is also what Enter picks.
                retry.Click += delegate { Choice = FailureChoice.Retry; };
                buttons.Controls.Add(retry);
                AcceptButton = retry;
            }
            var openLogs = new Button { Text = "Open logs folder", AutoSize = true };
            openLogs.Click += delegate {
                try
                {
                    // Creating the folder first gives Explorer a folder to open even before any
                    // log has been written; a failure is shown over this dialog, which stays open.
                    Directory.CreateDirectory(logsDir);
                    Process.Start("explorer.exe", "\"" + logsDir + "\"");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Could not open the logs folder:\r\n\r\n" + ex.Message, "License Tracker",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            buttons.Controls.Add(openLogs);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
        }
    }
}
