/*
 * Builds a fixed-size modal prompt with an emblem, a title, a wrapped message and one or two
 * buttons, deriving the window height from the measured message. Ask constructs it, shows it
 * modally against an owner and reports whether it closed with OK. With a countdown, a one-second
 * timer started on Shown counts down in the confirm label and closes with OK at zero; the timer is
 * disposed when the form closes.
 */
namespace ValsaLor;

/// <summary>Launcher-styled text prompt with buttons (replaces MessageBox prompts).
/// An optional countdown on the confirm button closes the dialog with OK when it runs
/// out; the button stays enabled the whole time.</summary>
internal sealed class NoticeDialog : Form
{
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private int remaining;
    private readonly Button ok;
    /// <summary>
    /// Kept so each tick rebuilds the label from the bare text instead of stacking count suffixes.
    /// </summary>
    private readonly string okText;

    internal NoticeDialog(string title, string message, string okText, string? cancelText, int countdownSeconds = 0)
    {
        Text = title;
        this.okText = okText;
        Icon = Brand.AppIcon();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Brand.Night;
        ForeColor = Brand.Text;
        Font = Brand.Body();
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(520, 10);
        ShowInTaskbar = false;

        var icon = new PictureBox { Image = Brand.Emblem(256), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(20, 20, 56, 56) };
        var header = new Label { Text = title, Font = Brand.Display(14), ForeColor = Brand.Gold2, AutoSize = false, Bounds = new Rectangle(92, 18, 410, 30) };
        var body = new Label { Text = message, AutoSize = true, MaximumSize = new Size(410, 0), ForeColor = Color.FromArgb(201, 213, 232), Location = new Point(92, 54) };
        Controls.AddRange(new Control[] { icon, header, body });

        // Buttons sit 22 px below the measured message but never above y=92, so a short message
        // still clears the emblem, which ends at y=76.
        int buttonY = Math.Max(92, 54 + body.PreferredSize.Height + 22);
        ok = new GhostButton(okText) { ForeColor = Color.White, BackColor = Brand.Blue2, DialogResult = DialogResult.OK, MinimumSize = new Size(120, 34) };
        ok.FlatAppearance.BorderColor = Brand.Cyan;
        ok.FlatAppearance.MouseOverBackColor = Brand.Blue;
        Controls.Add(ok);
        AcceptButton = ok;

        // Buttons are placed right to left from x=502; a cancel button moves this edge to 10 px
        // left of itself.
        int rightEdge = 502;
        if (cancelText != null)
        {
            var cancel = new GhostButton(cancelText) { DialogResult = DialogResult.Cancel, MinimumSize = new Size(100, 34) };
            Controls.Add(cancel);
            CancelButton = cancel;
            cancel.Location = new Point(rightEdge - cancel.PreferredSize.Width, buttonY);
            rightEdge = cancel.Left - 10;
        }
        // OK is its preferred width plus 40, but at least 160: preferred 90 gives 160, preferred
        // 150 gives 190.
        ok.Location = new Point(rightEdge - Math.Max(ok.PreferredSize.Width + 40, 160), buttonY);
        ok.Width = Math.Max(ok.PreferredSize.Width + 40, 160);

        ClientSize = new Size(520, buttonY + 34 + 20);

        remaining = countdownSeconds;
        if (remaining > 0)
        {
            ok.Text = $"{okText} ({remaining})";
            timer.Tick += (_, _) =>
            {
                // Decrementing before checking means a countdown of 3 shows (3), (2), (1) and
                // closes on the third tick.
                remaining--;
                if (remaining <= 0)
                {
                    timer.Stop();
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else ok.Text = $"{okText} ({remaining})";
            };
            Shown += (_, _) => timer.Start();
        }
        FormClosed += (_, _) => timer.Dispose();
    }

    internal static bool Ask(IWin32Window owner, string title, string message, string okText, string? cancelText = "Cancel", int countdown = 0)
    {
        using var dialog = new NoticeDialog(title, message, okText, cancelText, countdown);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }
}
