/*
 * Sets up the notification-area icon and the launcher's background behaviour. Clicking the icon or
 * a balloon restores the window. Minimising hides it when the preference asks. A server coming
 * back online raises a balloon, and a ten-minute timer starts an update when the manifest version
 * changes. Notify shows balloons only while the window isn't visible and in front, unless forced.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Launcher;

public partial class MainWindow : Window
{
    void StartTray()
    {
        using (var icon = Application.GetResourceStream(
            new Uri("pack://application:,,,/talvoLio;component/Assets/priviTra.ico")).Stream)
        {
            _tray = new Forms.NotifyIcon
            {
                Icon = new Icon(icon, Forms.SystemInformation.SmallIconSize),
                Text = "priviTra",
                Visible = true
            };
        }
        _tray.MouseClick += (_, args) =>
        {
            if (args.Button == Forms.MouseButtons.Left)
                Restore();
        };
        _tray.BalloonTipClicked += (_, _) => Restore();
        var menu = new Forms.ContextMenuStrip();
        menu.Opening += (_, _) =>
        {
            // Rebuilt on every opening, so the labels follow the current language.
            menu.Items.Clear();
            menu.Items.Add(Tr.Get("Open"), null, (_, _) => Restore());
            // The window is restored first so progress and dialogs are visible.
            menu.Items.Add(Tr.Get("PLAY"), null, (_, _) => { Restore(); OnPlay(this, new RoutedEventArgs()); });
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(Tr.Get("Exit"), null, (_, _) => OnExit(this, new RoutedEventArgs()));
        };
        _tray.ContextMenuStrip = menu;
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && _prefs.MinimizeToTray)
            {
                Hide();
                // Told once per run only, since _toldAboutTray is never saved.
                if (!_toldAboutTray)
                {
                    _toldAboutTray = true;
                    Notify("priviTra", "priviTra keeps running in the system tray.", force: true);
                }
            }
        };
        ServerStateChanged += (before, now) =>
        {
            // Only a change from Offline or Maintenance counts. The first load, coming from
            // Unknown, stays silent.
            if (now == ServerState.Online && before is ServerState.Offline or ServerState.Maintenance)
                Notify("The server is online", "You can play now.");
        };
        _updateTimer.Tick += async (_, _) => await CheckForUpdateAsync();
        _updateTimer.Start();
        // Hidden before disposal so no stale icon remains after the window closes.
        Closed += (_, _) => { _tray.Visible = false; _tray.Dispose(); };
    }

    internal void Restore()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    void Notify(string title, string text, bool force = false)
    {
        if (_tray == null || (IsActive && IsVisible && !force))
            return;
        _tray.ShowBalloonTip(6000, Tr.Get(title), Tr.Get(text), Forms.ToolTipIcon.None);
    }

    // Background check while the launcher stays open
    async Task CheckForUpdateAsync()
    {
        // Runs only after a successful update has set _gameVersion, and only while idle.
        if (_busy || _gameVersion == null || ManifestUrl() is not { } url)
            return;
        try
        {
            var manifest = await new PatchService(Http, url, new HashCache(HashCache.DefaultFile))
                .GetManifestAsync(_closing.Token);
            // Skipped when the version is unchanged, an update started during the fetch, or the
            // server mode changed meanwhile.
            if (manifest.Version == _gameVersion || _busy || url != ManifestUrl())
                return;
            Notify("A new update is available", "It is downloading now.");
            await RunUpdateAsync(url, verifyAll: false);
        }
        catch (Exception) { }
    }
}
