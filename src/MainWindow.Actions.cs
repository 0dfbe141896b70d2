/*
 * Runs the launcher window's commands: Play, Repair, Pause/Resume/Retry, the hidden tester switch
 * and the side buttons. UpdateGameAsync does one update run. It fetches the manifest, may replace
 * the launcher itself, finds or picks the game folder, checks files and downloads the outdated
 * ones. Its finally block resets the shared flags (_busy, _downloading, _paused, _failed, _pause,
 * _progress), and Refresh turns those flags into labels, visibility and taskbar state.
 * RunUpdateAsync wraps it and starts the game afterwards if Play was pressed meanwhile. OnPlay
 * updates when _readyFor doesn't match the current manifest, then verifies files and runtimes,
 * starts the game and closes the window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;

namespace Launcher;

public partial class MainWindow : Window
{
    const string AllNewsUrl = "https://privitra.example/news";
    const string WebUrl = "https://privitra.example/";
    const string DiscordUrl = "https://discord.gg/INVITE_CODE";
    /// <summary>
    /// FlashWindowEx flags: flash the taskbar button, and keep flashing until the window comes to
    /// the foreground.
    /// </summary>
    const int FLASHW_TRAY = 2;
    const int FLASHW_TIMERNOFG = 12;

    [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
    static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>
    /// Cancelling _closing also cancels the pause token linked to it in UpdateGameAsync, and the
    /// feed, verify and runtime work that takes _closing.Token.
    /// </summary>
    void OnClosing(object sender, CancelEventArgs e) => _closing.Cancel();

    void OnDrag(object sender, MouseButtonEventArgs e) => DragMove();

    // Ctrl+Shift+T shows or hides the server choice
    void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Ignored while _busy, so the tester card can't be hidden and the mode reset in the middle
        // of an update.
        if (e.Key != Key.T || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift) || _busy)
            return;
        _testerUi = !_testerUi;
        // Hiding the card also switches back to the normal server, so a tester choice that is no
        // longer visible can't stay in effect.
        if (!_testerUi)
            NormalMode.IsChecked = true;
        Refresh();
        e.Handled = true;
    }

    async void OnModeChanged(object sender, RoutedEventArgs e)
    {
        bool tester = TesterMode.IsChecked == true;
        // The constructor checks the saved mode before the window is loaded, and re-selecting the
        // saved mode changes nothing, so both cases only refresh the UI without starting an
        // update.
        if (!IsLoaded || tester == _prefs.Tester)
        {
            Refresh();
            return;
        }
        _prefs.Tester = tester;
        _prefs.Save();
        // Everything learned about the previous server is dropped, so Play can't launch with the
        // old manifest and the version text stays empty until the new update succeeds.
        _readyFor = null;
        _manifest = null;
        _gameVersion = null;
        _failed = _paused = _playQueued = false;
        await RunUpdateAsync(ManifestUrl(), verifyAll: false);
    }

    (string Host, int Port) Target() => (GameClient.Host(_prefs.Tester), GameClient.LoginPort);

    /// <summary>
    /// Tester and normal mode use different manifests, and _readyFor is compared against this URL's
    /// AbsoluteUri.
    /// </summary>
    Uri ManifestUrl() => GameClient.Manifest(_prefs.Tester);

    /// <summary>
    /// Rebuilds the mode, play, repair, action, progress and version controls from the shared
    /// flags, so it must be called after any of them change.
    /// </summary>
    void Refresh()
    {
        TesterCard.Visibility = _testerUi ? Visibility.Visible : Visibility.Collapsed;
        NormalMode.IsEnabled = TesterMode.IsEnabled = !_busy;
        PlayButton.Content = Tr.Get(_playQueued ? "QUEUED" : "PLAY");
        PlayButton.ToolTip = _busy ? Tr.Get("Start the game as soon as the update finishes") : null;
        // Play counts as ready only when idle and the last successful update was for the server
        // now selected. Both Tag values are set only while system client area animation is on.
        bool ready = !_busy && _readyFor == ManifestUrl().AbsoluteUri;
        PlayButton.Tag = ready && SystemParameters.ClientAreaAnimation ? "Ready" : null;
        RepatchButton.IsEnabled = !_busy;
        Bar.Tag = _busy && SystemParameters.ClientAreaAnimation ? "Busy" : null;
        // While busy, the action button shows PAUSE and only appears during downloading, not
        // during checking. When idle it shows RESUME after a pause or RETRY after a failure, and
        // is hidden otherwise.
        ActionButton.Content = Tr.Get(_busy ? "PAUSE" : _paused ? "RESUME" : "RETRY");
        ActionButton.Visibility = (_busy ? _downloading : _paused || _failed) ? Visibility.Visible : Visibility.Collapsed;
        // Priority order for the taskbar: busy, then paused, then failed.
        TaskbarItemInfo.ProgressState = _busy ? TaskbarItemProgressState.Normal
            : _paused ? TaskbarItemProgressState.Paused
            : _failed ? TaskbarItemProgressState.Error
            : TaskbarItemProgressState.None;
        // ToString(3) keeps major.minor.build of the launcher version.
        VersionText.Text = Tr.Format("Launcher {0}", LauncherUpdateService.CurrentVersion.ToString(3))
            + (_gameVersion == null ? "" : "  ·  " + Tr.Format("Game {0}", _gameVersion));
    }

    async void OnPlay(object sender, RoutedEventArgs e)
    {
        // During an update, Play only toggles a queued start, which RunUpdateAsync acts on after a
        // successful update.
        if (_busy)
        {
            _playQueued = !_playQueued;
            Refresh();
            return;
        }
        // The host and port are read before any await, while the mode buttons still reflect the
        // choice at click time.
        var (host, port) = Target();
        var manifestUrl = ManifestUrl();
        // _readyFor is cleared at the start of every update and set only on success, so a failed
        // or interrupted update forces a new one here.
        if (_readyFor != manifestUrl.AbsoluteUri)
        {
            bool updated = await UpdateGameAsync(manifestUrl, verifyAll: false);
            // This path awaits the update itself and then launches, so a queue toggled by pressing
            // Play again meanwhile is cleared instead of starting the game a second time.
            _playQueued = false;
            Refresh();
            if (!updated)
                return;
        }
        // Looked up again after the update, which may have set a newly chosen folder.
        var gameDir = GameClient.FindGameDirectory(_prefs);
        if (gameDir == null || !File.Exists(Path.Combine(gameDir, "TClient.exe")))
        {
            Status("The game is not installed yet.");
            return;
        }
        // Either step can download files or install runtimes. When one fails, it has already shown
        // its own status and the launch stops.
        if (!await VerifyGameAsync(gameDir, manifestUrl) || !await EnsureRuntimesAsync(gameDir))
            return;
        // _discord is closed before starting the game and recreated only if the start fails,
        // because a successful start closes the window.
        _discord?.Close();
        try
        {
            // The process handle is released at once, so the launcher doesn't track the game after
            // starting it.
            Process.Start(GameClient.BuildStartInfo(gameDir, host, port))?.Dispose();
        }
        catch (Win32Exception ex)
        {
            _discord = new DiscordPresence();
            Presence("Ready to play");
            // A start refused in a way that looks like antivirus interference gets the help dialog
            // instead of a plain status.
            if (Diagnostics.LooksLikeAntivirus(ex))
                ShowAntivirusHelp();
            else
                Status("Could not start the game: {0}", ex.Message);
            return;
        }
        Close();
    }

    async void OnRepatch(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        // verifyAll: true also makes the final status a count of repaired files.
        if (Dialog.Ask(this, "Repair",
            Tr.Get("Check every game file and download again the missing or damaged ones?"),
            "REPAIR", "CANCEL"))
            await RunUpdateAsync(ManifestUrl(), verifyAll: true);
    }

    async void OnAction(object sender, RoutedEventArgs e)
    {
        // While busy, the button only pauses during downloading and does nothing during checking.
        // When idle it repeats the last run with the same verifyAll.
        if (_busy)
        {
            if (_downloading)
            {
                // _paused is set before cancelling, so the finally block of UpdateGameAsync keeps
                // it and shows Paused instead of a failure.
                _paused = true;
                _pause?.Cancel();
            }
            return;
        }
        await RunUpdateAsync(ManifestUrl(), _lastVerifyAll);
    }

    async Task RunUpdateAsync(Uri manifestUrl, bool verifyAll)
    {
        // Guards against overlapping runs, for example a timer check arriving during a manual
        // update.
        if (_busy)
            return;
        // The queued start is honoured only when the update succeeded, and the queue is cleared
        // either way.
        bool play = await UpdateGameAsync(manifestUrl, verifyAll) && _playQueued;
        _playQueued = false;
        // Once the window is closing (a launcher self-update or elevated hand-over calls Close),
        // nothing more is drawn or started.
        if (!IsLoaded)
            return;
        Refresh();
        // _busy is false again here, so OnPlay takes the launch path, and _readyFor now matches,
        // so no second update runs.
        if (play)
            OnPlay(this, new RoutedEventArgs());
    }

    async Task<bool> UpdateGameAsync(Uri manifestUrl, bool verifyAll)
    {
        // Remembered so RETRY and RESUME repeat the same kind of run.
        _lastVerifyAll = verifyAll;
        _busy = true;
        _failed = _paused = false;
        _readyFor = null;
        Refresh();
        SetProgress(0);
        DetailText.Text = SpeedText.Text = "";
        // Linking to _closing means both PAUSE and closing the window cancel ct. The finally block
        // tells them apart through _closing.IsCancellationRequested.
        using var pause = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _pause = pause;
        var ct = pause.Token;
        bool ok = false;
        bool downloaded = false;
        try
        {
            var patch = new PatchService(Http, manifestUrl, new HashCache(HashCache.DefaultFile));
            Status("Checking for updates…");
            var manifest = await patch.GetManifestAsync(ct);
            var launcher = new LauncherUpdateService(patch, manifestUrl, Environment.ProcessPath);
            // Only a single-file build updates itself. The launcher's folder is checked for write
            // access first, because EnsureWritable may hand over to an elevated copy and close
            // this window.
            if (LauncherUpdateService.IsSingleFile && launcher.IsUpdateAvailable(manifest))
            {
                if (!EnsureWritable(Path.GetDirectoryName(Environment.ProcessPath)!))
                    return false;
                Status("Updating the launcher to {0}…", manifest.Launcher.Version);
                await launcher.UpdateAndRestartAsync(manifest.Launcher, ct);
                Close();
                return false;
            }
            // An existing game folder is reused. Otherwise the user picks one, given the sum of
            // manifest file sizes as the download size. A null result ends the run, and
            // ChooseInstallDirectory has already set the status.
            var gameDir = GameClient.FindGameDirectory(_prefs)
                ?? ChooseInstallDirectory(manifest.Files.Sum(f => f.Size));
            if (gameDir == null)
                return false;

            // Creating a UiProgress registers it as _progress, so reports still queued from any
            // earlier reporter are dropped.
            var checking = new UiProgress(this, p =>
            {
                SetProgress(Fraction(p));
                // The percentage is read back from Bar.Value after SetProgress and formatted with
                // P0, so 0.42 shows as 42 percent in the current culture's format.
                Status("Checking files {0}", Bar.Value.ToString("P0"));
                DetailText.Text = p.File;
            });
            var outdated = await patch.FindOutdatedAsync(manifest, gameDir, verifyAll, checking, ct);
            SetProgress(1);
            DetailText.Text = "";
            // A null Delete list counts as empty. Otherwise it counts as work only if at least one
            // listed path still exists in the game folder.
            bool deletes = (manifest.Delete ?? Array.Empty<string>())
                .Any(p => File.Exists(PatchJson.Resolve(gameDir, p)));
            if (outdated.Count > 0 || deletes)
            {
                // Files can't be replaced while a game process from this folder is running.
                if (IsGameRunning(gameDir))
                {
                    Status("Close {0} to update.", "TClient.exe");
                    return false;
                }
                if (!EnsureWritable(gameDir))
                    return false;
                // A folder without the game executable is a first install, which changes the
                // status wording.
                bool installing = !File.Exists(Path.Combine(gameDir, "TClient.exe"));
                SetProgress(0);
                // Speed is measured from the first download report: startTick and startBytes are
                // captured there, so bytes counted before it are left out.
                long startTick = 0;
                long startBytes = 0;
                var downloading = new UiProgress(this, p =>
                {
                    long now = Environment.TickCount64;
                    if (startTick == 0)
                    {
                        startTick = now;
                        startBytes = p.DoneBytes;
                    }
                    SetProgress(Fraction(p));
                    if (installing)
                        Status("Installing {0} {1}", "priviTra", Bar.Value.ToString("P0"));
                    else
                        Status("Downloading {0}", Bar.Value.ToString("P0"));
                    // The percentage is truncated, so 0.429 reads as 42 %.
                    Presence($"{(installing ? "Installing" : "Updating")} the game {(int)(Fraction(p) * 100)} %");
                    DetailText.Text = Tr.Format("{0} of {1}", Megabytes(p.DoneBytes), Megabytes(p.TotalBytes))
                        + "  ·  " + Tr.Format("{0} files", outdated.Count)
                        + "  ·  " + Path.GetFileName(p.File);
                    double seconds = (now - startTick) / 1000.0;
                    // No speed is shown in the first 2 seconds or before any bytes arrive after
                    // the first report, which also keeps a zero rate out of Speed. For example, 50
                    // MB in 10 s is 5 MB/s.
                    SpeedText.Text = seconds < 2 || p.DoneBytes <= startBytes
                        ? ""
                        : Speed((p.DoneBytes - startBytes) / seconds, p.TotalBytes - p.DoneBytes);
                });
                // downloaded lets the finally block flash and notify. _downloading makes PAUSE
                // available.
                downloaded = _downloading = true;
                Refresh();
                await patch.ApplyAsync(manifest, outdated, gameDir, downloading, ct);
            }
            SetProgress(1);
            DetailText.Text = SpeedText.Text = "";
            if (verifyAll)
                Status("Repair done: {0} of {1} files repaired.", outdated.Count, manifest.Files.Count);
            else
                Status("Ready to play");
            _gameVersion = manifest.Version;
            _manifest = manifest;
            // Set last, so Play sees the update as ready only after the manifest and version are
            // stored.
            _readyFor = manifestUrl.AbsoluteUri;
            Presence("Ready to play");
            ok = true;
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            ShowError(ex);
            SpeedText.Text = "";
            return false;
        }
        finally
        {
            // Clearing _progress discards reporter callbacks still queued on the dispatcher.
            _progress = null;
            _pause = null;
            _busy = _downloading = false;
            // A pause survives only if the run didn't succeed and the window isn't closing.
            // Cancellation is never counted as a failure.
            _paused &= !ok && !_closing.IsCancellationRequested;
            _failed = !ok && !ct.IsCancellationRequested;
            if (_paused)
            {
                Status("Paused");
                SpeedText.Text = "";
            }
            if (!ok)
                Presence(_paused ? "Update paused" : "Idle");
            if (IsLoaded)
            {
                Refresh();
                // Flashes and notifies only when files were actually downloaded, the run wasn't
                // paused and the window isn't active. The balloon appears only on success.
                if (downloaded && !_paused && !IsActive)
                {
                    FlashTaskbar();
                    if (ok)
                        Notify("Update finished", "Ready to play");
                }
            }
        }
    }

    void FlashTaskbar()
    {
        // cbSize must hold the struct size for the call. uCount and dwTimeout stay 0, and
        // FLASHW_TIMERNOFG keeps the flashing going until the window is in front.
        var info = new FLASHWINFO
        {
            cbSize = Marshal.SizeOf<FLASHWINFO>(),
            hwnd = new WindowInteropHelper(this).Handle,
            dwFlags = FLASHW_TRAY | FLASHW_TIMERNOFG
        };
        FlashWindowEx(ref info);
    }

    void ShowError(Exception ex)
    {
        // The antivirus check comes first. An HttpRequestException with a status code shows it,
        // for example 503 (ServiceUnavailable). One without a code, such as a connection failure,
        // falls through to the next case together with timeouts.
        if (Diagnostics.LooksLikeAntivirus(ex))
        {
            ShowAntivirusHelp();
            return;
        }
        switch (ex)
        {
            case HttpRequestException { StatusCode: { } code }:
                Status("The update server answered {0} ({1}). Try again in a moment.", (int)code, code);
                break;
            case HttpRequestException or TaskCanceledException:
                Status("Cannot reach the update server. Check your connection and try again.");
                break;
            case IOException or UnauthorizedAccessException:
                Status("Could not write the game files: {0}", ex.Message);
                break;
            default:
                Status("Update failed: {0}", ex.Message);
                break;
        }
    }

    void ShowAntivirusHelp()
    {
        Status("Your antivirus may be blocking the game files.");
        if (!Dialog.Ask(this, "Blocked by your antivirus?",
            Tr.Get("Windows or your antivirus refused or removed a game file. Add the game folder to the antivirus exclusions, then press RETRY.\n\nWINDOWS SECURITY copies the folder path, ready to paste."),
            "WINDOWS SECURITY", "CLOSE"))
            return;
        // Clipboard.SetText can throw COMException while another process holds the clipboard. The
        // security settings still open in that case.
        try
        {
            var gameDir = GameClient.FindGameDirectory(_prefs);
            if (gameDir != null)
                Clipboard.SetText(gameDir);
        }
        catch (COMException) { }
        OpenUrl("windowsdefender://threatsettings");
    }

    void SetProgress(double value)
    {
        Bar.Value = value;
        TaskbarItemInfo.ProgressValue = value;
    }

    /// <summary>
    /// Time left is bytes left divided by the rate, shown in seconds under a minute, whole minutes
    /// under an hour, and otherwise hours with one decimal. For example, 5 MB/s with 300 MB left
    /// gives 60 s, which shows as "5.0 MB/s · 1 min left".
    /// </summary>
    static string Speed(double bytesPerSecond, long bytesLeft)
    {
        double seconds = bytesLeft / bytesPerSecond;
        string left = seconds < 60 ? Tr.Format("{0} s left", Math.Ceiling(seconds))
            : seconds < 3600 ? Tr.Format("{0} min left", Math.Ceiling(seconds / 60))
            : Tr.Format("{0} h left", (seconds / 3600).ToString("0.0"));
        return Megabytes((long)bytesPerSecond) + "/s  ·  " + left;
    }

    /// <summary>
    /// The chosen folder is saved to preferences first. A normal build resolves it again through
    /// FindGameDirectory. A single-file build runs Installer.RunElevated with --install and the
    /// folder, hands over to the launcher executable there and closes, returning null so the caller
    /// stops.
    /// </summary>
    string? ChooseInstallDirectory(long downloadBytes)
    {
        var dialog = new InstallWindow(Installer.DefaultDirectory, downloadBytes) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            Status("Choose a folder to install {0}.", "priviTra");
            return null;
        }
        var folder = dialog.Folder;
        _prefs.GameDirectory = folder;
        _prefs.Save();
        if (!LauncherUpdateService.IsSingleFile)
            return GameClient.FindGameDirectory(_prefs);
        if (!Installer.RunElevated("--install \"" + folder + "\""))
        {
            Status("Installing needs administrator rights.");
            return null;
        }
        SingleInstance.HandOver(new ProcessStartInfo(Path.Combine(folder, "talvoLio.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = folder
        });
        Close();
        return null;
    }

    /// <summary>
    /// Checks the two launcher names in order in the saved game folder. It returns null when none
    /// exists, or when the first one found is this process itself (full paths compared
    /// case-insensitively), so the launcher never hands over to itself.
    /// </summary>
    string? InstalledCopy()
    {
        if (_prefs.GameDirectory.Length == 0)
            return null;
        foreach (var name in new[] { "talvoLio.exe", "evnoTraLauncher.exe" })
        {
            var path = Path.Combine(_prefs.GameDirectory, name);
            if (File.Exists(path))
                return string.Equals(Path.GetFullPath(path), Path.GetFullPath(Environment.ProcessPath!),
                    StringComparison.OrdinalIgnoreCase) ? null : path;
        }
        return null;
    }

    bool EnsureWritable(string dir)
    {
        // Write access is probed by creating and deleting an empty file.
        var probe = Path.Combine(dir, ".privitra_write_test");
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (UnauthorizedAccessException) { }
        try
        {
            // The launcher restarts itself with the runas verb and closes. A Win32Exception from
            // the hand-over, such as a declined elevation prompt, leaves a status message instead.
            // False is returned either way, so the caller stops.
            SingleInstance.HandOver(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
            Close();
        }
        catch (Win32Exception)
        {
            Status("Updating the game folder needs administrator rights.");
        }
        return false;
    }

    static bool IsGameRunning(string gameDir)
    {
        // The Process objects are only counted, so each is disposed right away.
        var running = GameClient.RunningIn(gameDir);
        foreach (var process in running)
            process.Dispose();
        return running.Length != 0;
    }

    /// <summary>
    /// A zero total counts as complete, which avoids a division by zero. For example, 30 of 120
    /// bytes gives 0.25.
    /// </summary>
    static double Fraction(PatchProgress p) =>
        p.TotalBytes <= 0 ? 1 : (double)p.DoneBytes / p.TotalBytes;

    /// <summary>
    /// Divides by 2^20 and uses the current culture's separator, so 157286400 bytes shows as 150.0
    /// MB.
    /// </summary>
    static string Megabytes(long bytes) => $"{bytes / 1048576.0:0.0} MB";

    void OnSettings(object sender, RoutedEventArgs e) =>
        new SettingsWindow(_prefs) { Owner = this }.ShowDialog();

    void OnWeb(object sender, RoutedEventArgs e) => OpenUrl(WebUrl);

    void OnGallery(object sender, RoutedEventArgs e)
    {
        var gameDir = GameClient.FindGameDirectory(_prefs);
        if (gameDir != null)
        {
            new GalleryWindow(gameDir) { Owner = this }.ShowDialog();
            return;
        }
        Status("The game is not installed yet.");
    }

    void OnTroubleshoot(object sender, RoutedEventArgs e)
    {
        // _manifest may be null if no update has succeeded yet. The callback starts a full repair
        // only when no update is running.
        new TroubleshootWindow(GameClient.FindGameDirectory(_prefs), _manifest, _prefs, Http, async () =>
        {
            if (!_busy)
                await RunUpdateAsync(ManifestUrl(), verifyAll: true);
        }) { Owner = this }.ShowDialog();
    }

    void OnDiscord(object sender, RoutedEventArgs e) => OpenUrl(DiscordUrl);

    void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    void OnExit(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only while an update is running.
        if (_busy && !Dialog.Ask(this, "Exit",
            Tr.Get("An update is in progress. Exit anyway?\n\nWhat was already downloaded is kept: the update resumes next time."),
            "EXIT", "CANCEL"))
            return;
        Close();
    }

    /// <summary>
    /// UseShellExecute is needed to open a URL or URI scheme with its registered handler.
    /// </summary>
    static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    // Reports from the patch threads, at most every 100 ms until done, shown on the UI thread
    sealed class UiProgress : IProgress<PatchProgress>
    {
        readonly MainWindow _owner;
        readonly Action<PatchProgress> _show;
        /// <summary>
        /// Tick of the last forwarded report, shared between patch threads through Interlocked.
        /// </summary>
        long _last;

        public UiProgress(MainWindow owner, Action<PatchProgress> show)
        {
            _owner = owner;
            _show = show;
            // Replacing owner._progress makes older reporters stale, and their queued callbacks
            // check this and drop out.
            owner._progress = this;
        }

        public void Report(PatchProgress value)
        {
            long now = Environment.TickCount64;
            long last = Interlocked.Read(ref _last);
            // The final report (DoneBytes reaching TotalBytes) always passes. Any other report
            // passes only after 100 ms and only if this thread wins the compare-exchange. For
            // example, reports at 0, 40 and 130 ms forward the first and third.
            if (value.DoneBytes < value.TotalBytes &&
                (now - last < 100 || Interlocked.CompareExchange(ref _last, now, last) != last))
                return;
            // BeginInvoke queues the display without blocking the patch thread.
            _owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_owner._progress == this)
                    _show(value);
            }));
        }
    }

    /// <summary>
    /// Field order and sizes follow the Win32 FLASHWINFO layout that FlashWindowEx reads.
    /// </summary>
    struct FLASHWINFO
    {
        public int cbSize;
        public nint hwnd;
        public int dwFlags;
        public int uCount;
        public int dwTimeout;
    }
}
