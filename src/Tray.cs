/*
 * Shows a notification-area icon whose Open, Play and Quit menu items invoke the supplied
 * callbacks, and pops balloon messages. Double-clicking the icon or clicking a balloon also calls
 * open.
 */
namespace ValsaLor
{
    internal sealed class Tray : IDisposable
    {
        private readonly NotifyIcon icon;

        internal Tray(Action open, Action play, Action quit)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open ValsaLor", null, (_, _) => open());
            menu.Items.Add("Play", null, (_, _) => play());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit", null, (_, _) => quit());
            Icon appIcon;
            try
            {
                // If the embedded resource is missing or unreadable, the catch falls back to the
                // generic application icon.
                using var stream = Brand.Resource("Zensazo.Icon.ico");
                appIcon = new Icon(stream, SystemInformation.SmallIconSize);
            }
            catch (Exception) { appIcon = SystemIcons.Application; }
            icon = new NotifyIcon
            {
                Icon = appIcon,
                Text = "ValsaLor",
                ContextMenuStrip = menu,
                Visible = true,
            };
            icon.DoubleClick += (_, _) => open();
            icon.BalloonTipClicked += (_, _) => open();
        }

        internal void Notify(string title, string text)
        {
            // Text longer than 200 characters is cut to its first 200 plus an ellipsis. Display
            // errors are ignored.
            try { icon.ShowBalloonTip(4000, title, text.Length > 200 ? text[..200] + "…" : text, ToolTipIcon.None); }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Hiding the icon before disposing removes it from the notification area straight
            // away.
            icon.Visible = false;
            icon.Dispose();
        }
    }
}
