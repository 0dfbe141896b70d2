/*
 * Runs a sequence of checks on the PC, the game folder and the network when the window loads, and
 * shows each finding as a row with an icon, a title, a detail and action buttons. RunAsync owns
 * each pass: it cancels the previous pass, links a new token source to the window's closing token,
 * clears the rows and awaits CheckAllAsync, which adds rows through Row in a fixed order. The
 * CLOSE IT and FIX actions change something and then call RunAsync again, so the list is rebuilt
 * from scratch. REPAIR closes the window before it hands over to the repair callback. Closing the
 * window cancels any pass still running.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Launcher;

/// <summary>
/// The check of everything that can keep the game from opening: the graphics card first of all, then the
/// files, the Windows components, the servers and the security software.
/// </summary>
public partial class TroubleshootWindow : Window
{
    private const string LauncherGuide = "https://privitra.eu/news/17";
    private const string BlackScreenGuide = "https://privitra.eu/news/19";
    private const string SupportUrl = "https://privitra.eu/panel/tickets";

    private readonly string _gameDir;
    private readonly LauncherPrefs _prefs;
    private readonly Action _repair;
    private readonly HttpClient _http;
    private readonly PatchManifest _manifest;
    /// <summary>
    /// Cancelled by the Closed handler; every pass's token is linked to it, so closing the window
    /// stops the checks.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Replaced on each RunAsync; only the newest pass's source is kept here, and it is what the
    /// next pass cancels.
    /// </summary>
    private CancellationTokenSource _run = new();

    /// <summary>
    /// gameDir and manifest may be null, and CheckAllAsync checks for both; repair is only invoked
    /// after this window has closed.
    /// </summary>
    public TroubleshootWindow(string gameDir, PatchManifest manifest, LauncherPrefs prefs,
        HttpClient http, Action repair)
    {
        InitializeComponent();
        _gameDir = gameDir;
        _manifest = manifest;
        _prefs = prefs;
        _http = http;
        _repair = repair;

        Heading.Text = Tr.Upper(Tr.Get("Troubleshooting"));
        // The first pass starts once the window is shown; later passes come from the Again button
        // and from actions in the rows.
        Loaded += async (_, _) => await RunAsync();
        Closed += (_, _) => _closing.Cancel();
    }

    private async Task RunAsync()
    {
        // A run still in progress (CLOSE IT or FIX can start this one) is cancelled, so it cannot
        // add rows under this one or turn the button back on early.
        _run.Cancel();
        // The local copy keeps this pass's token even after a later call replaces _run, so an
        // older pass still sees its own cancellation.
        var run = _run = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        AgainButton.IsEnabled = false;
        Rows.Children.Clear();
        try
        {
            await CheckAllAsync(run.Token);
        }
        catch (OperationCanceledException)
        {
            // The button stays disabled on purpose: the window is gone, or a newer run turns it on.
            return;
        }

        AgainButton.IsEnabled = true;
    }

    private async Task CheckAllAsync(CancellationToken ct)
    {
        // reading the graphics card may take a moment.
        int level = await Task.Run(Diagnostics.Direct3DFeatureLevel, ct);
        string card = string.Join(", ", Diagnostics.GraphicsCards());
        // SystemProblem returns null when the system is fine, otherwise a message key for Tr.Get;
        // the card names go on a new line for an error and after a colon for success, and nothing
        // is added when no card was found.
        string gpuProblem = InstallWindow.SystemProblem(Environment.Is64BitOperatingSystem, level);
        if (gpuProblem != null)
            Row(Level.Error, Tr.Get("This PC"), Tr.Get(gpuProblem) + (card.Length > 0 ? "\n" + card : ""));
        else
            Row(Level.Ok, Tr.Get("This PC"), Tr.Format("DirectX 11 graphics (feature level {0})", Diagnostics.FeatureLevelName(level)) + (card.Length > 0 ? ": " + card : ""));

        // With no game folder known there is no exe path, which leads to the not-installed row.
        string exe = _gameDir == null ? null : Path.Combine(_gameDir, "TClient.exe");
        if (exe == null || !File.Exists(exe))
        {
            // the game is missing: either it was never installed, or the antivirus removed it
            if (_gameDir != null && _manifest != null)
                AntivirusRow(Tr.Format("{0} is missing: your antivirus may have removed it.", "TClient.exe"));
            else
                Row(Level.Error, Tr.Get("The game is not installed yet."), Tr.Get("Press PLAY to install it."));
            // The pass ends here, so the folder, runtime, server, disk and settings rows never
            // appear while the game exe is missing.
            return;
        }

        // FolderProblem also gets the temp path; it returns a message key or null, and a problem
        // is only a warning.
        string folderProblem = Diagnostics.FolderProblem(_gameDir, Path.GetTempPath());
        if (folderProblem != null) Row(Level.Warning, Tr.Get("Game folder"), Tr.Get(folderProblem));

        if (_manifest != null)
        {
            try
            {
                // Hashing or comparing files runs off the UI thread; IO and access errors become
                // an antivirus row showing the exception message, so the pass goes on.
                var changed = await Task.Run(() => Diagnostics.ChangedFiles(_gameDir, _manifest, ct), ct);
                if (changed.Count > 0)
                    AntivirusRow(Tr.Format("Missing or changed: {0}. Your antivirus may have removed or blocked them.",
                        string.Join(", ", changed.Select(f => f.Path))));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AntivirusRow(ex.Message);
            }
        }

        // the game needs its Windows components: each missing one tells which runtime to install
        bool is64 = false;
        // is64 is set inside the lambda through the out parameter and read after the await to pick
        // the installer. A 64-bit exe is checked against System32 and a 32-bit one against the
        // SystemX86 folder.
        var missing = await Task.Run(() =>
        {
            Diagnostics.ImportsOf(exe, out is64);
            string systemDir = is64 ? Environment.SystemDirectory
                                    : Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            return Diagnostics.MissingImports(exe, _gameDir, systemDir);
        }, ct);
        // The success row appears only when no import is missing at all.
        if (missing.Count == 0) Row(Level.Ok, Tr.Get("Windows components"), Tr.Get("DirectX and Visual C++ have everything the game needs."));
        // Grouping by runtime gives one row per runtime, listing all of its missing files, such as
        // two Visual C++ DLLs in one row.
        foreach (var group in missing.GroupBy(Diagnostics.RuntimeOf))
        {
            string file = string.Join(", ", group);
            switch (group.Key)
            {
                // The exe's bitness chooses between the x64 and x86 redistributable download.
                case Diagnostics.Runtime.VisualCpp:
                    Row(Level.Error, Tr.Get("Microsoft Visual C++ Redistributable is missing"), file,
                        ("DOWNLOAD", () => Open(is64
                            ? "https://aka.ms/vs/17/release/vc_redist.x64.exe"
                            : "https://aka.ms/vs/17/release/vc_redist.x86.exe")),
                        ("GUIDE", () => Open(LauncherGuide)));
                    break;
                case Diagnostics.Runtime.VisualCpp2013:
                    Row(Level.Error, Tr.Get("Microsoft Visual C++ 2013 Redistributable is missing"), file,
                        ("DOWNLOAD", () => Open("https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist")),
                        ("GUIDE", () => Open(LauncherGuide)));
                    break;
                case Diagnostics.Runtime.DirectX:
                    Row(Level.Error, Tr.Get("DirectX End-User Runtime is missing"), file,
                        ("DOWNLOAD", () => Open("https://www.microsoft.com/download/details.aspx?id=35")),
                        ("GUIDE", () => Open(LauncherGuide)));
                    break;
                // Imports that belong to no known runtime are treated as missing game files, so
                // only REPAIR is offered.
                default:
                    Row(Level.Error, Tr.Get("Game files are missing"), file, ("REPAIR", RepairAndClose));
                    break;
            }
        }

        // Only the count matters here, so the processes are disposed at once; CloseGame looks them
        // up again.
        var running = GameClient.RunningIn(_gameDir);
        foreach (var p in running) p.Dispose();
        if (running.Length > 0)
            Row(Level.Warning, Tr.Get("The game is already running"),
                Tr.Get("Close it if it does not respond."), ("CLOSE IT", CloseGame));

        // The tester preference chooses which server host is pinged on the login port.
        var ping = await PingAsync(GameClient.Host(_prefs.Tester), port: GameClient.LoginPort, ct);
        Row(ping == null ? Level.Error : Level.Ok, Tr.Get("Game server"),
            ping == null ? Tr.Get("Cannot be reached: check your connection or your firewall.")
                : Tr.Format("Reachable ({0} ms)", ping.Value));

        // A HEAD request to the manifest address counts as reachable only when it returns a
        // success status.
        bool updates = await ReachesAsync(GameClient.Manifest(_prefs.Tester), ct);
        Row(updates ? Level.Ok : Level.Error, Tr.Get("Update server"),
            updates ? Tr.Get("Reachable") : Tr.Get("Cannot be reached: check your connection or your firewall."));

        string root = Path.GetPathRoot(_gameDir);
        long free = new DriveInfo(root).AvailableFreeSpace;
        // 2L << 30 is 2 GiB; for example 1,610,612,736 free bytes gives the text "1.5 GB".
        if (free < 2L << 30)
            Row(Level.Warning, Tr.Get("Little free space"),
                Tr.Format("{0} free on {1}", $"{free / (double)(1 << 30):0.0} GB", root));

        // the game folder was moved: the shortcuts still point to the old one.
        string installedAt = Installer.InstalledLocation();
        // Both paths are made full, have trailing backslashes trimmed and are compared ignoring
        // case, so C:\Game\ matches c:\game; the row only appears when
        // LauncherUpdateService.IsSingleFile is true.
        if (installedAt != null && !string.Equals(Path.GetFullPath(installedAt).TrimEnd('\\'),
                Path.GetFullPath(InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            && LauncherUpdateService.IsSingleFile)
            Row(Level.Warning, Tr.Get("The game folder was moved"),
                Tr.Format("Shortcuts and Installed apps still point to {0}.", installedAt),
                ("FIX", FixLocation));

        // These two info rows are shown on every pass that gets this far, whatever was found
        // above.
        Row(Level.Info, Tr.Get("Black screen or long loading?"),
            Tr.Get("Add the game folder, TClient.exe and the launcher to your antivirus exclusions."),
            ("WINDOWS SECURITY", () => Open("windowsdefender://threatsettings")),
            ("COPY FOLDER", () => Clipboard.SetText(_gameDir)),
            ("GUIDE", () => Open(BlackScreenGuide)));

        Row(Level.Info, Tr.Get("Game settings"), Tr.Get("Back to the defaults if the game opens wrong or not at all. Your language is kept."),
            ("RESET", ResetSettings));
    }

    /// <summary>
    /// Shares its title with the unknown-import row but adds the Windows Security and folder-copy
    /// actions, for files an antivirus may have removed.
    /// </summary>
    private void AntivirusRow(string detail) => Row(Level.Error,
        Tr.Get("Game files are missing"), detail,
        ("REPAIR", RepairAndClose),
        ("WINDOWS SECURITY", () => Open("windowsdefender://threatsettings")),
        ("COPY FOLDER", () => Clipboard.SetText(_gameDir)));

    /// <summary>
    /// Time to open a connection to the server, or null when it cannot be reached at all.
    /// </summary>
    private static async Task<long?> PingAsync(string host, int port, CancellationToken ct)
    {
        // The stopwatch starts before ConnectAsync, so the time includes resolving the host name.
        // A five-second limit is linked to ct: if only the limit fires, the result is null, and if
        // ct itself is cancelled the filter fails and the cancellation reaches RunAsync.
        using var client = new TcpClient();
        var watch = Stopwatch.StartNew();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(host, port, timeout.Token);
            return watch.ElapsedMilliseconds;
        }
        catch (Exception ex) when ((ex is SocketException or OperationCanceledException)
                                   && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Follows the same rule as PingAsync: an HttpClient timeout shows up as TaskCanceledException
    /// and gives false unless the pass itself was cancelled.
    /// </summary>
    private async Task<bool> ReachesAsync(Uri url, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await _http.SendAsync(request, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException)
                                   && !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>One finding, coloured by its severity, with the actions that fix it.</summary>
    private void Row(Level level, string title, string detail,
                     params (string Label, Action Action)[] actions)
    {
        // Any level not listed, which is Info, uses the last pair.
        var (icon, colour) = level switch
        {
            Level.Ok => ("\uE73E", Color.FromRgb(0x8B, 0xD6, 0xA5)),
            Level.Warning => ("\uE7BA", Color.FromRgb(0xE2, 0xB6, 0x5C)),
            Level.Error => ("\uE711", Color.FromRgb(0xE0, 0x70, 0x5A)),
            _ => ("\uE946", Color.FromRgb(0xB8, 0xB0, 0xA2)),
        };

        var line = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        line.Children.Add(new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, Width = 28, Margin = new Thickness(0, 2, 0, 0), Foreground = new SolidColorBrush(colour) });

        var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        // Labels are passed untranslated and translated here, so callers give the English key such
        // as REPAIR.
        foreach (var (label, action) in actions)
        {
            var button = new Button { Content = Tr.Get(label), Style = (Style)FindResource("GhostButton"), MinWidth = 0, Height = 28, Padding = new Thickness(10, 0, 10, 0), FontSize = 11, Margin = new Thickness(6, 0, 0, 0) };
            button.Click += (_, _) => action();
            actionsPanel.Children.Add(button);
        }
        DockPanel.SetDock(actionsPanel, Dock.Right);
        line.Children.Add(actionsPanel);

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = detail, Style = (Style)FindResource("Hint"), FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
        // The text panel is added last so that the DockPanel fills the remaining width with it,
        // after the icon and the right-docked buttons.
        line.Children.Add(text);

        Rows.Children.Add(line);
    }

    /// <summary>
    /// Shell execute lets web addresses and the Windows Security scheme open in their registered
    /// handler; Start may return no process, hence the null check.
    /// </summary>
    private static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();

    /// <summary>Hands over to the updater, which replaces the game files from the server.</summary>
    private void RepairAndClose()
    {
        // Closing first cancels the running pass through Closed before repair takes over.
        Close();
        _repair();
    }

    /// <summary>Shuts the running game down so the launcher can use its files.</summary>
    private async void CloseGame()
    {
        if (!Dialog.Ask(this, "The game is already running", Tr.Get("Close the game? Anything not saved in it is lost."), "CLOSE IT", "CANCEL")) return;
        foreach (var p in GameClient.RunningIn(_gameDir))
        {
            // A process that already exited or cannot be ended is skipped, so one failure does not
            // stop the others from being closed.
            using (p) try { p.Kill(); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        // The pass is rebuilt so the running-game row disappears once the game is gone.
        await RunAsync();
    }

    /// <summary>Where the game is installed: the tester client lives in a folder inside it.</summary>
    private string InstallDir => _prefs.Tester ? Path.GetDirectoryName(_gameDir) : _gameDir;

    /// <summary>
    /// Registers the install again at the current folder, so the shortcuts point here.
    /// </summary>
    private async void FixLocation()
    {
        // When the elevated install does not succeed, the preference is left unchanged; the path
        // is quoted so folders with spaces stay one argument.
        if (!Installer.RunElevated($"--install \"{InstallDir}\"")) return;
        // The new folder is saved only after registration succeeded, then a new pass confirms the
        // warning is gone.
        _prefs.GameDirectory = InstallDir;
        _prefs.Save();
        await RunAsync();
    }

    private void ResetSettings()
    {
        if (!Dialog.Ask(this, "Game settings", Tr.Get("Reset every game setting to its default? Your language is kept."),
                "RESET", "CANCEL")) return;
        GameSettings.ResetKeepingLanguage();
        Dialog.Inform(this, "Game settings", Tr.Get("Done: the game starts with its default settings."));
    }

    /// <summary>
    /// The task is discarded because RunAsync handles its own cancellation.
    /// </summary>
    private void OnAgain(object sender, RoutedEventArgs e) => _ = RunAsync();
    private void OnSupport(object sender, RoutedEventArgs e) => Open(SupportUrl);

    private async void OnReport(object sender, RoutedEventArgs e)
    {
        // Disabled while the report is gathered so a second click cannot start another one.
        ReportButton.IsEnabled = false; // the file takes a moment to gather
        await CrashReport.SaveAndShowAsync(this, _gameDir, _manifest, _manifest?.Version);
        ReportButton.IsEnabled = true;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>What one line of the result says about the game.</summary>
    private enum Level { Ok, Warning, Error, Info }
}
