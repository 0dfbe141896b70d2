/*
 * Routes startup by the first command-line argument: a console mode that builds a patch manifest,
 * three installer steps, or the normal windowed launcher. Each non-interactive mode ends the
 * process with the step's return value as the exit code. Otherwise startup runs in a fixed order.
 * It first hands off to another launcher copy if one is prepared, then claims the single instance
 * and loads the language. It then hooks every window's Loaded event for corner styling, makes the
 * player accept the current rules, and finally shows the main window.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Launcher;

public partial class App : Application
{
    const string Usage = "talvoLio.exe --make-manifest <gameDir> <outDir> <version|auto> [--launcher <exe>] [--exclude <pattern>]...";
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    const int DWMWA_BORDER_COLOR = 34;
    const int DWMWCP_ROUND = 2;
    const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        // Explicit shutdown keeps the rules dialog from ending the application when it closes; the
        // mode switches to OnMainWindowClose only once the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        switch (args.FirstOrDefault())
        {
            case "--make-manifest":
                // Attaching to the parent console lets the Console writes in MakeManifest reach
                // the terminal that started the program; the call's result is not checked.
                AttachConsole(ATTACH_PARENT_PROCESS);
                Shutdown(MakeManifest(args));
                return;
            // Without a second argument, --install matches no case and falls through to normal
            // startup.
            case "--install" when args.Length > 1:
                Shutdown(RunInstallStep(() => Installer.Install(args[1])));
                return;
            case "--migrate-install":
                Shutdown(RunInstallStep(Installer.MigrateInstall));
                return;
            case "--uninstall":
                Shutdown(RunInstallStep(Installer.Uninstall));
                return;
        }
        // A launcher started under the legacy name starts the canonical copy instead.
        if (LegacyBridge.Prepare(LauncherUpdateService.IsSingleFile, Environment.ProcessPath!) is { } target)
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) })?.Dispose();
            Shutdown();
            return;
        }
        // A false result ends this copy before any window is shown.
        if (!SingleInstance.Claim(BringForward))
        {
            Shutdown();
            return;
        }
        Tr.Language = GameSettings.Load().Language;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
        var prefs = LauncherPrefs.Load();
        // Declining or closing the dialog (ShowDialog not true) exits; each acceptance stores the
        // current Version before the check repeats.
        while (!RulesWindow.IsAccepted(prefs.RulesVersion))
        {
            if (new RulesWindow().ShowDialog() != true)
            {
                Shutdown();
                return;
            }
            prefs.RulesVersion = RulesWindow.Version;
            prefs.Save();
        }
        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    void BringForward()
    {
        // Before the main window has loaded, the last visible window, such as the rules dialog, is
        // activated instead.
        if (MainWindow is MainWindow { IsLoaded: true } w) w.Restore();
        else Windows.Cast<Window>().LastOrDefault(w => w.IsVisible)?.Activate();
    }

    static int MakeManifest(string[] args)
    {
        // The game folder, output folder and version are required; fewer arguments print the usage
        // and give exit code 2.
        if (args.Length < 4) { Console.Error.WriteLine(Usage); return 2; }
        string? launcher = null;
        var excludes = new List<string>();
        // Options after the three positional values come in pairs: --launcher keeps the last value
        // given, while --exclude accumulates, so "--exclude *.log --exclude cache" yields two
        // patterns. An unknown option, or a flag missing its value, also gives exit code 2.
        for (var i = 4; i < args.Length; i++)
            if (args[i] == "--launcher" && i + 1 < args.Length) launcher = args[++i];
            else if (args[i] == "--exclude" && i + 1 < args.Length) excludes.Add(args[++i]);
            else { Console.Error.WriteLine(Usage); return 2; }
        try
        {
            // "auto" passes a null version to the builder.
            var version = args[3] == "auto" ? null : args[3];
            // Task.Run moves the async build off the UI thread, so blocking on GetResult cannot
            // deadlock on the dispatcher's synchronization context.
            var manifest = Task.Run(() => ManifestBuilder.BuildAsync(args[1], args[2], version, launcher, excludes, CancellationToken.None)).GetAwaiter().GetResult();
            Console.WriteLine($"patch_manifest.json {manifest.Version}: {manifest.Files.Count} files, {manifest.Delete?.Count ?? 0} deletes, launcher {manifest.Launcher?.Version ?? "none"}");
            return 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only I/O, permission and invalid-data errors become exit code 1 with their message;
            // other exceptions are not caught here.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    // A failing install step is shown as a message instead of an unhandled exception.
    static int RunInstallStep(Func<int> step)
    {
        try { return step(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or InvalidOperationException or COMException or System.Security.SecurityException)
        {
            // No window exists yet, so the dialog has no owner.
            Dialog.Inform(null, "priviTra", e.Message);
            return 1;
        }
    }

    /// <summary>
    /// DragMove throws unless the left mouse button is down, so this suits only a left-button-down
    /// handler on a Window.
    /// </summary>
    void OnDialogDrag(object sender, MouseButtonEventArgs e) => ((Window)sender).DragMove();

    // Asks Windows to round the window and draw its outline in the border colour.
    static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        var window = (Window)sender;
        // The handle exists at this point because Loaded fires after the window's native window
        // has been created.
        var hwnd = new WindowInteropHelper(window).Handle;
        var round = DWMWCP_ROUND;
        // Both values go by reference as 4-byte ints, matching the size argument.
        var border = 0x304A5A;
        // Win10 refuses both attributes and keeps its border.
        if (DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4) == 0 &&
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref border, 4) == 0)
            window.BorderThickness = new Thickness(0);
    }
}
