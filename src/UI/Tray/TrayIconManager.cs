/*
 * Puts the application in the system tray and turns user actions there into events. The
 * constructor builds a fixed context menu whose items, and a double-click on the icon, raise
 * events for subscribers to handle. The image is quickmute.ico from the Assets folder beside the
 * executable when it loads, otherwise a speaker drawn in code. Dispose releases the tray icon, the
 * menu and both icons, including the drawn icon's native handle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuickMute.Core.Audio;
using QuickMute.Core.Native;

namespace QuickMute.UI.Tray
{
    /// <summary>
    /// Manages the system tray icon and context menu.
    /// </summary>
    public class TrayIconManager : IDisposable
    {
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _contextMenu;
        /// <summary>
        /// Stays null if the icon file is missing or fails to load; the constructor then falls back
        /// to _defaultIcon.
        /// </summary>
        private Icon? _appIcon;
        private readonly Icon _defaultIcon;
        
        /// <summary>
        /// Each event is raised with the null-conditional operator, so a click with no subscriber
        /// does nothing.
        /// </summary>
        public event Action? OpenSettingsRequested;
        public event Action? ResetAudioRequested;
        public event Action? CheckUpdatesRequested;
        public event Action? ExitRequested;

        public TrayIconManager()
        {
            // Build context menu
            _contextMenu = new ContextMenuStrip();
            
            // Disabled so it serves as a bold heading and cannot be clicked.
            var titleItem = new ToolStripMenuItem("QuickMute") { Enabled = false, Font = new Font(SystemFonts.DefaultFont, System.Drawing.FontStyle.Bold) };
            var settingsItem = new ToolStripMenuItem("Settings...", null, (s, e) => OpenSettingsRequested?.Invoke());
            var resetItem = new ToolStripMenuItem("Reset All Audio", null, (s, e) => ResetAudioRequested?.Invoke());
            var updatesItem = new ToolStripMenuItem("Check for Updates...", null, (s, e) => CheckUpdatesRequested?.Invoke());
            var exitItem = new ToolStripMenuItem("Exit", null, (s, e) => ExitRequested?.Invoke());

            _contextMenu.Items.Add(titleItem);
            _contextMenu.Items.Add(new ToolStripSeparator());
            _contextMenu.Items.Add(settingsItem);
            _contextMenu.Items.Add(resetItem);
            _contextMenu.Items.Add(updatesItem);
            _contextMenu.Items.Add(new ToolStripSeparator());
            _contextMenu.Items.Add(exitItem);

            // Generate a fallback default icon
            _defaultIcon = GenerateDefaultAppIcon();
            // Both icons are prepared before the NotifyIcon is created, because its initializer
            // takes _appIcon when loaded and _defaultIcon otherwise.
            LoadAppTrayIcon();

            _notifyIcon = new NotifyIcon
            {
                Text = "QuickMute - Focused Window Audio Utility",
                ContextMenuStrip = _contextMenu,
                Visible = true,
                Icon = _appIcon ?? _defaultIcon
            };

            _notifyIcon.DoubleClick += (s, e) => OpenSettingsRequested?.Invoke();
        }

        private void LoadAppTrayIcon()
        {
            // Any exception while locating or loading the file is swallowed, leaving _appIcon as
            // it was.
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var icoPath = System.IO.Path.Combine(baseDir, "Assets", "Icons", "app", "quickmute.ico");
                if (System.IO.File.Exists(icoPath))
                {
                    // Any earlier icon is disposed before it is replaced.
                    _appIcon?.Dispose();
                    _appIcon = new Icon(icoPath, SystemInformation.SmallIconSize);
                }
            }
            catch { }
        }

        public void SetState(AudioCycleState state)
        {
            // The tray keeps the application icon; it is only filled in when no icon is set
            if (_notifyIcon.Icon == null && _appIcon != null)
            {
                _notifyIcon.Icon = _appIcon;
            }
        }

        public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
        {
            _notifyIcon.ShowBalloonTip(2000, title, message, icon);
        }

        public void UpdateTooltip(string text)
        {
            // Text longer than 63 characters becomes its first 60 plus "...", 63 in total; a
            // 70-character string keeps 60 characters and the ellipsis. A null text throws on
            // Length.
            _notifyIcon.Text = text.Length > 63 ? text.Substring(0, 60) + "..." : text;
        }

        private static Icon GenerateDefaultAppIcon()
        {
            using var bmp = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(System.Drawing.Color.Transparent);
                
                // Draw background circle
                using var bg = new SolidBrush(System.Drawing.Color.FromArgb(235, 30, 30, 45));
                // Inset by one pixel so the 30-pixel circle sits fully inside the 32-pixel bitmap.
                g.FillEllipse(bg, 1, 1, 30, 30);

                // Draw speaker body
                using var fgLight = new SolidBrush(System.Drawing.Color.FromArgb(255, 145, 132, 217));
                // The six points trace a rectangle from x 8 to 13 and a cone that widens to span y
                // 7 to 25 at x 19.
                PointF[] body = {
                    new PointF(8, 12), new PointF(13, 12), new PointF(19, 7),
                    new PointF(19, 25), new PointF(13, 20), new PointF(8, 20)
                };
                g.FillPolygon(fgLight, body);

                // Sound waves
                using var wavePen = new Pen(System.Drawing.Color.FromArgb(255, 233, 233, 237), 2.2f);
                wavePen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                wavePen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                // Each arc starts at -45 degrees and sweeps 90, so it opens to the right of the
                // speaker; the second, larger box draws the outer wave.
                g.DrawArc(wavePen, 16, 10, 8, 12, -45, 90);
                g.DrawArc(wavePen, 18, 7, 10, 18, -45, 90);
            }

            // The icon comes from a handle, so it stays usable after the bitmap is disposed on
            // return. The icon does not own that handle: Dispose destroys it.
            return Icon.FromHandle(bmp.GetHicon());
        }

        public void Dispose()
        {
            // Hiding the icon before Dispose removes it from the tray at once.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _contextMenu.Dispose();
            _appIcon?.Dispose();
            // The handle is read while the icon is still undisposed, so it can be passed to
            // DestroyIcon afterwards.
            IntPtr defaultIconHandle = _defaultIcon.Handle;
            _defaultIcon.Dispose();
            NativeMethods.DestroyIcon(defaultIconHandle);
        }
    }
}
