using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace Launcher;

/// <summary>
/// The game's display and graphics settings and the launcher's own. Saving writes only what
/// changed since the window opened.
/// </summary>
public partial class SettingsWindow : Window
{
    private static readonly (int X, int Y)[] CommonSizes =
        [(1024, 768), (1280, 720), (1280, 1024), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160)];

    private readonly LauncherPrefs _prefs;
    private readonly GameSettings _game = GameSettings.Load();
    private readonly List<(int X, int Y)> _sizes;
    private readonly int _quality = GraphicsPresets.Detect(GraphicsPresets.Read);
    private readonly bool _shadows = IsOn(GraphicsPresets.Shadows);
    private readonly bool _weather = IsOn(GraphicsPresets.Weather);
    private readonly bool _vsync = GraphicsPresets.ReadVSync(GraphicsPresets.Read);
    private readonly int _fps = GraphicsPresets.ReadFpsLimit(GraphicsPresets.Read);

    public SettingsWindow(LauncherPrefs prefs)
    {
        InitializeComponent();
        _prefs = prefs;

        var screen = Forms.Screen.PrimaryScreen!.Bounds;
        _sizes = CommonSizes.Where(s => s.X <= screen.Width && s.Y <= screen.Height)
            .Append((X: screen.Width, Y: screen.Height)).Append((X: _game.ScreenX, Y: _game.ScreenY))
            .Distinct().OrderBy(s => s.X).ThenBy(s => s.Y).ToList();
        ResolutionBox.ItemsSource = _sizes.Select(s => $"{s.X} × {s.Y}");
        ResolutionBox.SelectedIndex = _sizes.IndexOf((_game.ScreenX, _game.ScreenY));
        WindowedBox.IsChecked = _game.Windowed;

        // Custom is offered only for settings no preset matches, so it cannot be picked otherwise.
        if (_quality < 0) CustomItem.Visibility = Visibility.Visible;
        QualityBox.SelectedIndex = _quality < 0 ? GraphicsPresets.Values.Length : _quality;
        ShadowsBox.IsChecked = _shadows;
        WeatherBox.IsChecked = _weather;
        FpsBox.ItemsSource = GraphicsPresets.FpsLimits;
        FpsBox.SelectedItem = _fps;
        VSyncBox.IsChecked = _vsync;
        TrayBox.IsChecked = prefs.MinimizeToTray;
    }

    private static bool IsOn(string name) => (GraphicsPresets.Read(name) ?? 0) != 0;

    /// <summary>The shadows a preset writes, since Shadows is one of its values.</summary>
    private static bool PresetShadows(int preset) =>
        GraphicsPresets.Values[preset][Array.IndexOf(GraphicsPresets.Names, GraphicsPresets.Shadows)] != 0;

    /// <summary>A new preset overwrites Shadows, so the box shows what saving it would give.</summary>
    private void OnQuality(object sender, SelectionChangedEventArgs e)
    {
        if (QualityBox.SelectedIndex < GraphicsPresets.Values.Length)
            ShadowsBox.IsChecked = PresetShadows(QualityBox.SelectedIndex);
    }

    /// <summary>The FPS limit applies only without VSync.</summary>
    private void OnVSync(object sender, RoutedEventArgs e) => FpsBox.IsEnabled = VSyncBox.IsChecked != true;

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var size = _sizes[ResolutionBox.SelectedIndex];
        bool windowed = WindowedBox.IsChecked == true;
        if (windowed != _game.Windowed || size != (_game.ScreenX, _game.ScreenY))
        {
            _game.Windowed = windowed;
            (_game.ScreenX, _game.ScreenY) = size;
            _game.Save();
        }

        int quality = QualityBox.SelectedIndex;
        bool shadowsWas = _shadows;
        if (quality < GraphicsPresets.Values.Length && quality != _quality)
        {
            GraphicsPresets.Apply(quality);
            shadowsWas = PresetShadows(quality);
        }
        if ((ShadowsBox.IsChecked == true) != shadowsWas)
            GraphicsPresets.Write(GraphicsPresets.Shadows, ShadowsBox.IsChecked == true ? 1 : 0);
        if ((WeatherBox.IsChecked == true) != _weather)
            GraphicsPresets.Write(GraphicsPresets.Weather, WeatherBox.IsChecked == true ? 1 : 0);
        foreach (var (name, value) in GraphicsPresets.FrameWrites(_vsync, _fps, VSyncBox.IsChecked == true, (int)FpsBox.SelectedItem))
            GraphicsPresets.Write(name, value);

        if ((TrayBox.IsChecked == true) != _prefs.MinimizeToTray)
        {
            _prefs.MinimizeToTray = TrayBox.IsChecked == true;
            _prefs.Save();
        }
        DialogResult = true;
    }

    /// <summary>Created first, so explorer has a folder to open before anything was logged.</summary>
    private void OnLogs(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(CrashReport.AppData);
        Process.Start(new ProcessStartInfo(CrashReport.AppData) { UseShellExecute = true })?.Dispose();
    }

    private async void OnReport(object sender, RoutedEventArgs e)
    {
        ReportButton.IsEnabled = false; // the file takes a moment to gather
        await CrashReport.SaveAndShowAsync(this, GameClient.FindGameDirectory(_prefs), null, null);
        ReportButton.IsEnabled = true;
    }

    /// <summary>The elevated launcher asks for confirmation and removes the folder this one runs from.</summary>
    private void OnUninstall(object sender, RoutedEventArgs e)
    {
        if (Installer.RunElevated("--uninstall")) Application.Current.Shutdown();
    }
}
