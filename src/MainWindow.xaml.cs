/*
 * Holds the window's shared state and its startup sequence. OnLoaded may hand over to an installed
 * launcher copy and close. Otherwise it starts presence, feed, tray, audio and effects, then
 * awaits in order the old-file cleanup, the shortcut offer, the crash-report offer and the first
 * update. Status keeps the English text and arguments so a language change can translate it again.
 * Before launch, VerifyGameAsync restores changed files and offers to quarantine unknown DLLs, and
 * EnsureRuntimesAsync installs missing runtimes and checks again.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Ellipse = System.Windows.Shapes.Ellipse;
using Forms = System.Windows.Forms;

namespace Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// One client for all requests. A request that exceeds 30 seconds surfaces as
    /// TaskCanceledException.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    readonly LauncherPrefs _prefs = LauncherPrefs.Load();
    /// <summary>
    /// Cancelled in OnClosing. Updates, feed loads, verification and runtime downloads take its
    /// token.
    /// </summary>
    readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// English text and arguments of the current status, kept for re-translation.
    /// </summary>
    string _status = "";
    object[] _statusArgs = [];

    const double MusicVolume = 0.07;
    const double ClickVolume = 0.12;
    const double ParallaxX = 9;
    const double ParallaxY = 5;
    readonly MediaPlayer _music = new();
    readonly MediaPlayer _click = new();
    readonly DispatcherTimer _fade = new() { Interval = TimeSpan.FromMilliseconds(50) };
    readonly DispatcherTimer _parallaxTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    readonly DispatcherTimer _feedTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    bool _audioReady;
    Point _parallaxTarget;
    PatchManifest? _manifest;
    Feed? _feed;
    Forms.NotifyIcon? _tray;
    bool _toldAboutTray;
    bool _busy;
    bool _testerUi;
    /// <summary>
    /// AbsoluteUri of the manifest whose update last succeeded. Null while updating or after a
    /// failure.
    /// </summary>
    string? _readyFor;
    bool _playQueued;
    bool _failed;
    bool _lastVerifyAll;
    /// <summary>
    /// Pause source of the running update, or null when idle.
    /// </summary>
    CancellationTokenSource? _pause;
    bool _downloading;
    bool _paused;
    string? _gameVersion;
    DiscordPresence? _discord;
    /// <summary>
    /// The active progress reporter. Stale reports compare against it.
    /// </summary>
    UiProgress? _progress;

    public MainWindow()
    {
        InitializeComponent();
        _testerUi = _prefs.Tester;
        (_prefs.Tester ? TesterMode : NormalMode).IsChecked = true;
        // Languages and FlagCodes are paired by index.
        LanguagePicker.ItemsSource = GameSettings.Languages.Select((name, i) =>
            new LanguageItem(name, new BitmapImage(new Uri($"pack://application:,,,/talvoLio;component/Assets/Flags/{GameSettings.FlagCodes[i]}.png")))).ToList();
        LanguagePicker.SelectedIndex = Tr.Language;
        // Attached after setting SelectedIndex, so the initial selection neither saves nor
        // re-renders.
        LanguagePicker.SelectionChanged += OnLanguageChanged;
    }

    void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection gives -1 and is ignored.
        if (LanguagePicker.SelectedIndex < 0)
            return;
        GameSettings.SaveLanguage(LanguagePicker.SelectedIndex);
        Tr.Language = LanguagePicker.SelectedIndex;
        // The status is rebuilt from its English form, then news, the mute tooltip and the buttons
        // are re-rendered in the new language.
        StatusText.Text = Tr.Format(_status, _statusArgs);
        ShowNews();
        UpdateMuteButton();
        Refresh();
    }

    void Status(string english, params object[] args)
    {
        _status = english;
        _statusArgs = args;
        StatusText.Text = Tr.Format(english, args);
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (LauncherUpdateService.IsSingleFile)
        {
            // If another launcher copy is installed and Supersede reports true, that copy takes
            // over and this window closes before anything else starts.
            var installed = InstalledCopy();
            if (installed != null &&
                await Task.Run(() => LauncherUpdateService.Supersede(Environment.ProcessPath, installed)))
            {
                SingleInstance.HandOver(new ProcessStartInfo(installed)
                {
                    UseShellExecute = false,
                    WorkingDirectory = _prefs.GameDirectory
                });
                Close();
                return;
            }
        }
        _discord = new DiscordPresence();
        Closed += (_, _) => _discord?.Close();
        Presence("Checking for updates");
        StartFeed();
        StartTray();
        StartAudio();
        StartEffects();
        if (SystemParameters.ClientAreaAnimation)
        {
            ((Storyboard)FindResource("Slides")).Begin(this, true);
            ((Storyboard)FindResource("Drift")).Begin(this, true);
        }
        if (LauncherUpdateService.IsSingleFile)
            await Task.Run(() => LauncherUpdateService.DeleteOld(Environment.ProcessPath));
        // Each step is awaited, so the dialogs appear one after another before the first update
        // starts.
        await OfferLegacyInstallAsync();
        await OfferCrashReportAsync();
        await RunUpdateAsync(ManifestUrl(), verifyAll: false);
    }

    async Task OfferLegacyInstallAsync()
    {
        // Applies only to a single-file build with this executable name and a legacy install
        // found. The flag is saved before asking, so the offer appears once whatever the answer.
        if (_prefs.LegacyInstallOffered || !LauncherUpdateService.IsSingleFile ||
            !string.Equals(Path.GetFileName(Environment.ProcessPath), "talvoLio.exe",
                StringComparison.OrdinalIgnoreCase) || Installer.LegacyInstalledLocation() == null)
            return;
        _prefs.LegacyInstallOffered = true;
        _prefs.Save();

        if (Dialog.Ask(this, "Update your shortcuts",
            Tr.Get("Your shortcuts and the Installed apps entry still use the old evnoTra launcher. Update them to priviTra? Windows asks for permission once."),
            "UPDATE", "NOT NOW"))
            await Task.Run(() => Installer.RunElevated("--migrate-install"));
    }

    async Task OfferCrashReportAsync()
    {
        var gameDir = GameClient.FindGameDirectory(_prefs);
        var dump = CrashReport.UnreportedDump(CrashReport.AppData, gameDir, _prefs.LastCrash, DateTime.UtcNow);
        if (dump == null)
            return;
        // The dump's write time is recorded before asking, so each dump is offered at most once.
        _prefs.LastCrash = dump.LastWriteTimeUtc.Ticks;
        _prefs.Save();

        if (Dialog.Ask(this, "The game closed unexpectedly",
            Tr.Get("Save a report with the crash details, to attach to a support ticket?"),
            "SAVE REPORT", "NOT NOW"))
            await CrashReport.SaveAndShowAsync(this, gameDir, _manifest, _gameVersion);
    }

    /// <summary>
    /// Does nothing while _discord is null.
    /// </summary>
    void Presence(string state) => _discord?.Set("In the launcher", state);

    void StartAudio()
    {
        // MediaPlayer opens a file URI, so the embedded tracks are copied out first.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "priviTra", "Launcher", "Audio");
        string? music = Extract(dir, "music.mp3");
        string? click = Extract(dir, "click.mp3");
        // If either copy fails, _audioReady stays false, so UpdateMusic and Click do nothing.
        if (music == null || click == null)
            return;
        _music.Open(new Uri(music));
        _music.MediaEnded += (_, _) => { _music.Position = TimeSpan.Zero; _music.Play(); };
        _click.Open(new Uri(click));
        _click.Volume = ClickVolume;
        _fade.Tick += (_, _) =>
        {
            // Each 50 ms tick adds 0.07 × 50 / 2000 = 0.00175, reaching full volume after 40
            // ticks, which is 2 seconds.
            _music.Volume = Math.Min(MusicVolume, _music.Volume + MusicVolume * 50 / 2000);
            if (_music.Volume >= MusicVolume)
                _fade.Stop();
        };
        // A class handler fires for every ButtonBase click in the application, not only in this
        // window.
        EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent,
            new RoutedEventHandler((_, _) => Click()));
        StateChanged += (_, _) => UpdateMusic();
        IsVisibleChanged += (_, _) => UpdateMusic();
        Closed += (_, _) => { _music.Close(); _click.Close(); };
        _audioReady = true;
        UpdateMusic();
        UpdateMuteButton();
    }

    static string? Extract(string dir, string name)
    {
        try
        {
            var target = Path.Combine(dir, name);
            using Stream source = Application.GetResourceStream(
                    new Uri($"pack://application:,,,/talvoLio;component/Assets/Audio/{name}")).Stream;
            // The file is copied again when it is missing or its size differs. A same-size file is
            // kept.
            if (!File.Exists(target) || new FileInfo(target).Length != source.Length)
            {
                Directory.CreateDirectory(dir);
                using var file = File.Create(target);
                source.CopyTo(file);
            }
            return target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    void UpdateMusic()
    {
        if (!_audioReady)
            return;
        if (_prefs.Muted || !IsVisible || WindowState == WindowState.Minimized)
        {
            _fade.Stop();
            _music.Pause();
            return;
        }
        // Every time the window is shown or restored, the music starts from volume 0 and fades in
        // again.
        _music.Volume = 0;
        _music.Play();
        _fade.Start();
    }

    void Click()
    {
        if (!_audioReady || _prefs.Muted)
            return;
        // Rewinding lets quick repeated clicks restart the sound.
        _click.Position = TimeSpan.Zero;
        _click.Play();
    }

    void OnMute(object sender, RoutedEventArgs e)
    {
        _prefs.Muted = !_prefs.Muted;
        _prefs.Save();
        UpdateMuteButton();
        UpdateMusic();
    }

    void UpdateMuteButton()
    {
        MuteButton.Content = _prefs.Muted ? "\uE74F" : "\uE767";
        MuteButton.ToolTip = Tr.Get(_prefs.Muted ? "Sound off" : "Sound on");
        System.Windows.Automation.AutomationProperties.SetName(MuteButton, (string)MuteButton.ToolTip);
    }

    void StartEffects()
    {
        bool motion = SystemParameters.ClientAreaAnimation;
        // The seasonal backgrounds apply even without motion. The snow needs motion.
        if (Seasons.IsChristmas(DateTime.Now))
            StartChristmas(motion);
        if (!motion)
            return;
        MouseMove += OnParallaxMove;
        // Leaving the window eases the background back to centre.
        MouseLeave += (_, _) => { _parallaxTarget = default; _parallaxTimer.Start(); };
        _parallaxTimer.Tick += (_, _) =>
        {
            // Eases to the latest position instead of following in a straight pace behind the pointer
            var dx = _parallaxTarget.X - Parallax.X;
            var dy = _parallaxTarget.Y - Parallax.Y;
            // Moves 8% of the remaining distance per 33 ms tick, so from 0 towards 9 the first
            // tick reaches 0.72. The timer stops once both gaps are under 0.05.
            Parallax.X += dx * 0.08;
            Parallax.Y += dy * 0.08;
            if (Math.Abs(dx) < 0.05 && Math.Abs(dy) < 0.05)
                _parallaxTimer.Stop();
        };
    }

    void OnParallaxMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(this);
        // The pointer at the left edge gives +9, the centre 0 and the right edge -9. The vertical
        // range is ±5.
        _parallaxTarget = new Point(
            (ActualWidth / 2 - position.X) / (ActualWidth / 2) * ParallaxX,
            (ActualHeight / 2 - position.Y) / (ActualHeight / 2) * ParallaxY);
        _parallaxTimer.Start();
    }

    void StartChristmas(bool motion)
    {
        Slide1.Source = Scene("bgx1.jpg");
        Slide2.Source = Scene("bg1.jpg");
        Slide3.Source = Scene("bgx2.jpg");
        Slide4.Source = Scene("bg3.jpg");
        if (!motion)
            return;
        // 90 flakes, near ones brighter and faster
        var random = new Random();
        for (int i = 0; i < 90; i++)
        {
            // Depth 0 to 1 sets size 1.5 to 4.5, opacity 0.35 to 0.85 and fall time 22 to 10 s.
            // Above 0.8 the flake is blurred.
            double depth = random.NextDouble();
            var size = 1.5 + depth * 3;
            var flake = new Ellipse { Width = size, Height = size, Fill = Brushes.White, Opacity = 0.35 + depth * 0.5 };
            if (depth > 0.8)
                flake.Effect = new BlurEffect { Radius = 1.5 };
            var sway = random.NextDouble() * 1120;
            Canvas.SetLeft(flake, sway);
            Canvas.SetTop(flake, -10);
            Snow.Children.Add(flake);
            // A negative BeginTime starts each animation part-way through, so flakes are spread
            // out from the first frame.
            var fall = new DoubleAnimation(-10, 640, TimeSpan.FromSeconds(22 - depth * 12))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(-random.NextDouble() * 22)
            };
            var drift = new DoubleAnimation(sway - 12, sway + 12, TimeSpan.FromSeconds(3 + random.NextDouble() * 3))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }, BeginTime = TimeSpan.FromSeconds(-random.NextDouble() * 6) };
            // Capped at 30 frames per second.
            Timeline.SetDesiredFrameRate(fall, 30);
            Timeline.SetDesiredFrameRate(drift, 30);
            flake.BeginAnimation(Canvas.TopProperty, fall);
            flake.BeginAnimation(Canvas.LeftProperty, drift);
        }
    }

    static ImageSource Scene(string file) => new BitmapImage(
        new Uri($"pack://application:,,,/talvoLio;component/Assets/{file}"));

    // Hash check of the files the manifest covers; downloads whatever changed
    async Task<bool> VerifyGameAsync(string gameDir, Uri manifestUrl)
    {
        // Without a manifest from a successful update this run, the check is skipped and the
        // launch goes ahead.
        if (_manifest == null || manifestUrl == null)
            return true;
        Status("Checking game files…");
        // A local copy gives the background task a fixed manifest.
        var manifest = _manifest;
        List<PatchFile> changed;
        try
        {
            changed = await Task.Run(() => Diagnostics.ChangedFiles(gameDir, manifest, _closing.Token));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(ex);
            return false;
        }
        if (changed.Count > 0)
        {
            if (!EnsureWritable(gameDir))
                return false;
            Status("Restoring game files…");
            // _busy disables the buttons, but _downloading stays false, so no PAUSE is offered,
            // and no progress reporter is passed.
            _busy = true;
            Refresh();
            try
            {
                await new PatchService(Http, manifestUrl, new HashCache(HashCache.DefaultFile))
                    .ApplyAsync(manifest, changed, gameDir, null, _closing.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ShowError(ex);
                return false;
            }
            finally
            {
                _busy = false;
                Refresh();
            }
        }
        // Runs even when nothing was restored. Choosing PLAY ANYWAY still returns true.
        var unknown = Diagnostics.UnknownDlls(gameDir, manifest);
        if (unknown.Count > 0 && Dialog.Ask(this, "Unknown files in the game folder",
            Tr.Format("These files are not part of priviTra. Files like these are used to inject cheats, and they can keep the game from working:\n\n{0}\n\nMove them to a quarantine folder?", string.Join("\n", unknown)),
            "QUARANTINE", "PLAY ANYWAY"))
        {
            // Each quarantine goes into its own timestamped folder. Files that can't be moved stay
            // where they are without a message.
            var quarantine = Path.Combine(gameDir, "_backups", "quarantine", DateTime.Now.ToString("yyyy-MM-dd_HHmmss"));
            Directory.CreateDirectory(quarantine);
            foreach (var name in unknown)
            {
                try { File.Move(Path.Combine(gameDir, name), Path.Combine(quarantine, name)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return true;
    }

    // False when the game still references a runtime nothing on the computer provides
    async Task<bool> EnsureRuntimesAsync(string gameDir)
    {
        var exe = Path.Combine(gameDir, "TClient.exe");
        bool is64 = false;
        // Reused for the checks before and after installing. It sets is64 from the executable's
        // imports, and the install loop reads that value. Only runtimes with a known silent
        // installer are counted, so other missing imports don't block the launch.
        var missingRuntimes = () =>
        {
            Diagnostics.ImportsOf(exe, out is64);
            var systemDir = is64 ? Environment.SystemDirectory : Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            return Diagnostics.MissingImports(exe, gameDir, systemDir).Select(Diagnostics.RuntimeOf)
                .Where(r => Diagnostics.SilentInstaller(r, is64) != null).Distinct().ToList();
        };
        var missing = await Task.Run(missingRuntimes);
        if (missing.Count == 0)
            return true;
        _busy = true;
        Refresh();
        // A random temp folder, removed in the finally block.
        var temp = Path.Combine(Path.GetTempPath(), "priviTra-" + Path.GetRandomFileName());
        try
        {
            Directory.CreateDirectory(temp);
            foreach (var runtime in missing)
            {
                // Every runtime in the list has an installer, because the check filtered on that.
                var (url, args) = Diagnostics.SilentInstaller(runtime, is64)!.Value;
                Status("Installing {0}…", runtime == Diagnostics.Runtime.DirectX ? "DirectX" : "Visual C++");
                var setup = Path.Combine(temp, Path.GetFileName(new Uri(url).AbsolutePath));
                using (var body = await Http.GetStreamAsync(url, _closing.Token))
                using (var file = File.Create(setup))
                    await body.CopyToAsync(file, _closing.Token);
                // Requires administrator rights
                var info = new ProcessStartInfo(setup, args) { UseShellExecute = true, Verb = "runas" };
                using var process = Process.Start(info);
                if (process != null)
                    await process.WaitForExitAsync(_closing.Token);
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or HttpRequestException
            or IOException or UnauthorizedAccessException or OperationCanceledException) { }
        finally
        {
            try { Directory.Delete(temp, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            _busy = false;
            Refresh();
        }
        // The first runtime still missing chooses the status message.
        missing = await Task.Run(missingRuntimes);
        if (missing.Count == 0)
            return true;
        Status(missing[0] == Diagnostics.Runtime.DirectX
            ? "DirectX End-User Runtime is missing" : "Microsoft Visual C++ Redistributable is missing");
        return false;
    }
}
